namespace Pelbenia.Core.Movies;

/// <summary>What a credits-menu row stands for.</summary>
public enum MovieMenuRowKind
{
    /// <summary>A .bik file in the movies folder that plays.</summary>
    Movie,

    /// <summary>The credits row.</summary>
    Credits,
}

/// <summary>One row of the credits menu.</summary>
public sealed record MovieMenuRow(MovieMenuRowKind Kind, string Movie, string Label, int Order);
