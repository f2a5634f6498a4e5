namespace Pelbenia.Core.Lighting;

/// <summary>What a bake did and what it cost.</summary>
public sealed record LightFieldStats
{
    /// <summary>Samples taken.</summary>
    public int Samples { get; init; }

    /// <summary>Probes in the layout.</summary>
    public int Probes { get; init; }

    /// <summary>Probes with at least one sample before filling.</summary>
    public int ProbesWithData { get; init; }

    /// <summary>Faces filled.</summary>
    public int FilledFaces { get; init; }

    /// <summary>Probes given data by dilation.</summary>
    public int GrownProbes { get; init; }

    /// <summary>Probes with no data at all after dilation.</summary>
    public int AmbientProbes { get; init; }

    /// <summary>Milliseconds spent sampling.</summary>
    public double SampleMs { get; init; }

    /// <summary>Grid construction.</summary>
    public double GridMs { get; init; }

    /// <summary>Binning samples into probes.</summary>
    public double SplatMs { get; init; }

    /// <summary>Hole filling and dilation.</summary>
    public double FillMs { get; init; }

    /// <summary>Background subtraction.</summary>
    public double SubtractMs { get; init; }

    /// <summary>Every stage of the bake.</summary>
    public double TotalMs => SampleMs + GridMs + SplatMs + FillMs + SubtractMs;
}
