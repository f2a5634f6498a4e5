namespace Pelbenia.Core.Lighting;


/// <summary>
/// The rippling distortion drawn over a stealthed creature: a square texture whose red channel is a cosine
/// wave running outward from its centre and moving on with time.
/// </summary>
public sealed class StealthDistortion
{
	/// <summary>
	/// The texture is Size by Size texels, and the cosine table has Size entries, one per step of a
	/// full wave.
	/// </summary>
	public const int Size = 32;
	public const float Radial = 60f;
	public const float Temporal = 25f;
	public const float PhaseRate = 1f;
	public const float Amplitude = 0.03f;
	public const float OffsetScale = 0.1f;
	private const float TwoPi = 2f * MathF.PI;

	private static readonly float[] CosTable = BuildCosTable();
	private static readonly float[] Radius = BuildRadius();

	public float Phase { get; private set; }

	/// <summary>Fills the texture at the current phase, then moves the phase on by a frame.</summary>
	public void Update(Span<byte> red, float frameSeconds)
	{
		Fill(red, Phase);
		Advance(frameSeconds);
	}

	public void Advance(float frameSeconds)
	{
		float phase = Phase + frameSeconds * PhaseRate;
		// Keeps the phase within (0, 2π] so it never grows unbounded; a negative frame time is not
		// wrapped.
		while (phase > TwoPi)
		{
			phase -= TwoPi;
		}
		Phase = phase;
	}

	public static void Fill(Span<byte> red, float phase)
	{
		// Only the first Size*Size bytes are written; a longer span keeps its tail.
		if (red.Length < Size * Size)
		{
			throw new ArgumentException($"needs {Size * Size} bytes", nameof(red));
		}
		for (int index = 0; index < Size * Size; index++)
		{
			red[index] = Texel(Radius[index], phase);
		}
	}

	public static byte Texel(int column, int row, float phase)
		=> Texel(Radius[row * Size + column], phase);

	private static byte Texel(float radius, float phase)
	{
		// The argument is turned into one of Size steps per 2π; the double modulo keeps a negative
		// result in 0..Size-1.
		int step = (int)(((long)Math.Round((Radial * radius + Temporal * phase) * (Size / (2 * Math.PI))) % Size + Size) % Size);
		// Amplitude 0.03 around 0.5 keeps texels near mid-grey: a cosine of 1 gives (int)(255 *
		// 0.53) = 135.
		return (byte)Math.Clamp((int)(255f * (0.5f + Amplitude * CosTable[step])), 0, 255);
	}

	private static float[] BuildCosTable()
	{
		var table = new float[Size];
		for (int index = 0; index < Size; index++)
		{
			table[index] = (float)Math.Cos(2 * Math.PI * index / Size);
		}
		return table;
	}

	/// <summary>Each texel's distance from the texture's centre, in texture widths.</summary>
	private static float[] BuildRadius()
	{
		var radius = new float[Size * Size];
		for (int row = 0; row < Size; row++)
		{
			for (int column = 0; column < Size; column++)
			{
				// The +1 offsets the sampling so the centre falls between texels; column 15 gives
				// x = 0.
				float x = (column + 1) / (float)Size - 0.5f;
				float y = (row + 1) / (float)Size - 0.5f;
				radius[row * Size + column] = MathF.Sqrt(x * x + y * y);
			}
		}
		return radius;
	}
}
