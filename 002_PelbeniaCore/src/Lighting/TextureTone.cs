namespace Pelbenia.Core.Lighting;

/// <summary>
/// A texture's tone statistics, the measurement the legacy model fade's consumer reads,
/// tracked in DataModels/SceneRenderingAndVisibility.md `The legacy model fade's texture
/// statistics readback`.
/// </summary>
public readonly record struct TextureTone(
	float Median,
	float Mean,
	float GlowShare,
	float DarkShare,
	int Texels);
