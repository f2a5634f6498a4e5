/*
 * Describes a render pipeline as a value and round-trips it through one '|'-separated line of
 * text. ToString writes eleven fields in a fixed order, turning each flag and enum into a word.
 * Parse reads them back by position, also accepting a ten-field line without the class, and throws
 * FormatException on any word it does not know. As a record struct, two keys compare equal field
 * by field. Identity clears Class so that keys differing only in class compare equal, and
 * ShaderKind cuts the shader name at its first colon.
 */
using System;
using System.Globalization;

namespace Pelbenia.Core.Scene;

// The description of a render pipeline, written out as one line of text by `ToString`
// and read back by `Parse`.
public readonly record struct PipelineKey(
    string Shader,
    ulong Format,
    int Primitive,
    bool Skinned,
    bool MultiMesh,
    string View,
    int Samples,
    PipelineDraw Draw,
    bool Transparent,
    PipelineShadow Shadow,
    bool MotionVectors = false,
    // Left out of the identity — see `Identity`.
    PipelineClass Class = PipelineClass.Dynamic)
{
    public const ulong FormatMask = 0x7_FFFF_FFFFUL;

    // `skinned` and `multimesh` are spelled out as the instancing they choose; the fields
    // are separated by '|'.
    public override string ToString()
    {
        // The two flags fold into one of four words, and Parse maps them back, so the strings here
        // and in Parse must stay in step.
        var instancing = Skinned
            ? (MultiMesh ? "multimesh+skinned" : "skinned")
            : (MultiMesh ? "multimesh" : "mesh");
        var invariant = CultureInfo.InvariantCulture;
        // The field order here defines the positions Parse reads from. Any Draw other than
        // NextPass or Overlay is written as "surface", and any Shadow other than Casts or Only as
        // "none", so those values come back from Parse as Surface and None.
        return string.Join('|',
            Shader,
            "0x" + Format.ToString("x", invariant),
            Primitive.ToString(invariant),
            instancing,
            View,
            Samples.ToString(invariant),
            (Draw switch
            {
                PipelineDraw.NextPass => "next",
                PipelineDraw.Overlay => "overlay",
                _ => "surface",
            }),
            Transparent ? "faded" : "opaque",
            Shadow switch
            {
                PipelineShadow.Casts => "casts",
                PipelineShadow.Only => "only",
                _ => "none",
            },
            MotionVectors ? "motion" : "still",
            Class == PipelineClass.Static ? "static" : "dynamic");
    }

    public static PipelineKey Parse(string line)
    {
        var fields = line.Split('|');
        // Ten fields, then the pipeline's class — eleven. A line without a class
        // means the dynamic pipeline.
        if (fields.Length is not (10 or 11))
            throw new FormatException($"Not a pipeline key (10 or 11 fields): '{line}'");
        if (fields[0].Length == 0) throw new FormatException($"A pipeline key without a shader: '{line}'");
        // The prefix must be a lowercase "0x", compared ordinally, while the hex digits after it
        // may be either case. So "0x1F" gives 31, but "0X1f", a missing prefix, or more digits
        // than fit a ulong all fail.
        if (!fields[1].StartsWith("0x", StringComparison.Ordinal)
            || !ulong.TryParse(fields[1].AsSpan(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var format))
            throw new FormatException($"Bad vertex format '{fields[1]}' in '{line}'");
        // NumberStyles.Integer allows surrounding whitespace and a leading sign. Unlike the other
        // fields, a bad number here surfaces as int.Parse's own exception rather than one that
        // names the line.
        var primitive = int.Parse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture);
        var (skinned, multiMesh) = fields[3] switch
        {
            "mesh" => (false, false),
            "skinned" => (true, false),
            "multimesh" => (false, true),
            "multimesh+skinned" => (true, true),
            _ => throw new FormatException($"Bad instancing '{fields[3]}' in '{line}'"),
        };
        // The view is taken as written, so an empty view is accepted.
        var view = fields[4];
        var samples = int.Parse(fields[5], NumberStyles.Integer, CultureInfo.InvariantCulture);
        var draw = fields[6] switch
        {
            "surface" => PipelineDraw.Surface,
            "next" => PipelineDraw.NextPass,
            "overlay" => PipelineDraw.Overlay,
            _ => throw new FormatException($"Bad draw '{fields[6]}' in '{line}'"),
        };
        var transparent = fields[7] switch
        {
            "opaque" => false,
            "faded" => true,
            _ => throw new FormatException($"Bad pass '{fields[7]}' in '{line}'"),
        };
        var shadow = fields[8] switch
        {
            "none" => PipelineShadow.None,
            "casts" => PipelineShadow.Casts,
            "only" => PipelineShadow.Only,
            _ => throw new FormatException($"Bad shadow '{fields[8]}' in '{line}'"),
        };
        var motionVectors = fields[9] switch
        {
            "still" => false,
            "motion" => true,
            _ => throw new FormatException($"Bad motion vectors '{fields[9]}' in '{line}'"),
        };
        var pipelineClass = fields.Length == 10
            ? PipelineClass.Dynamic
            : fields[10] switch
            {
                "dynamic" => PipelineClass.Dynamic,
                "static" => PipelineClass.Static,
                _ => throw new FormatException($"Bad class '{fields[10]}' in '{line}'"),
            };
        return new PipelineKey(fields[0], format, primitive, skinned, multiMesh, view, samples,
            draw, transparent, shadow, motionVectors, pipelineClass);
    }

    // The pipeline itself, without its class: the same key, always dynamic.
    public PipelineKey Identity => this with { Class = PipelineClass.Dynamic };

    // Everything before the shader's first colon; a shader without one is the name in full.
    public string ShaderKind
    {
        get
        {
            var colon = Shader.IndexOf(':');
            // For "lit:skin" this gives "lit", and a shader starting with ':' gives an empty kind.
            return colon < 0 ? Shader : Shader[..colon];
        }
    }
}
