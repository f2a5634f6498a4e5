namespace Pelbenia.Core.Scene;

/// <summary>A vertical band of a weather column with its density.</summary>
public readonly record struct WeatherSlice(float Bottom, float Top, float Density);

/// <summary>
/// One slice of a weather column, as the shader's layer parameters.
/// </summary>
public readonly record struct WeatherLayer(
    float Half, float Inner, float Share, float SizeScale, float Bottom, float Top, float Ramp, int Count, bool WorldAnchored
    );
