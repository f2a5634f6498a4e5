using System;
using System.Collections.Generic;
using Pelbenia.Core.Scene;
using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>
/// Names the game's authored shaders, so pipeline logs name what was compiled instead of a
/// hash of its code. Registration also converts a shader's instance uniforms.
/// </summary>
public static class PipelineShaders
{
    private static readonly Dictionary<Shader, string> Names = new();
    private static readonly HashSet<string> Unnamed = new(StringComparer.Ordinal);

    /// <summary>
    /// Registers and returns the shader, so the authored specs read as one line each.
    /// </summary>
    public static Shader Register(Shader shader, string name)
    {
        // The conversion runs on every registration, including a repeat for the same shader; the
        // name is simply overwritten.
        InstanceUniforms.Convert(shader);
        Names[shader] = name;

        return shader;
    }

    public static int Count => Names.Count;

    /// <summary>
    /// The authored shader a registered name stands for, built (or found) so a pipeline can be made for it ahead of
    /// its first draw; null for a name no authored shader answers to.
    /// </summary>
    public static Shader? Make(string name)
    {
        int colon = name.IndexOf(':');
        string kind = colon < 0 ? name : name[..colon];
        string body = colon < 0 ? "" : name[(colon + 1)..];
        return kind switch
        {
            "model" => MaterialFactory.ShaderNamed(body),
            "emitter" => EmitterNode.ShaderFor(CompactRecord.Read<EmitterShaderVariant>(body)),
            "grass" => GrassView.ShaderNamed(body),
            "weather" => WeatherDrawing.ShaderNamed(body),
            "saber-round" => RoundSaberShader.Get(body == "fog"),
            "shadow-proxy" => ShadowCasterMesh.Shader,
            "effect" when body == "fire" => FireVolume.Shader,
            "hologram" => HologramDrawing.Shader,
            _ => null,
        };
    }

    /// <summary>
    /// The name registered for a shader, else a stable hash of its code - and every hash
    /// seen is announced exactly once, with the first line of its source, so a shader that
    /// was never registered shows up in the log.
    /// </summary>
    public static string NameOf(Shader shader)
    {
        if (Names.TryGetValue(shader, out var name))
            return name;

        var code = shader.Code ?? "";

        // A fixed FNV-1a hash gives the same name for the same code across runs, unlike
        // string.GetHashCode.
        const ulong Offset = 14695981039346656037; // FNV-1a, 64-bit
        const ulong Prime = 1099511628211;

        var hash = Offset;

        // Hashes UTF-16 chars, not bytes, so the value is stable here but differs from a byte-wise
        // FNV-1a of the same text.
        foreach (var c in code)
            hash = (hash ^ c) * Prime;

        name = $"code:{hash:x16}";

        // Each hash is logged only on first sight, so repeated lookups of the same unnamed code
        // add no log lines.
        if (Unnamed.Add(name))
        {
            var head = code.IndexOf('\n');

            ConsoleLog.Print($"pipeline shaders: an unregistered shader ({name}): " +
                $"{(head < 0 ? code : code[..head]).Trim()} ...");
        }

        // The hash is cached against the shader so later lookups skip rehashing; a shader whose
        // code changes afterwards keeps the old name.
        Names[shader] = name;

        return name;
    }
}
