namespace Pelbenia.Game.Rendering;

using Pelbenia.Core.Lighting;
using Godot;

// The root viewport's 3D, switched off while no area draws 3D; the scale, antialiasing and shadow atlas in force are
// kept and restored on the return.
public sealed class RootView3D
{
	const float ReleasedScale = 0.25f;

	readonly Viewport _root;
	readonly ScenePipeline _scene;
	AntiAliasing _settings;
	float _scale;
	int _shadowAtlas;

	public bool InUse { get; private set; }

	public RootView3D(Viewport root, ScenePipeline scene)
	{
		_root = root;
		_scene = scene;
		_settings = ViewportAntiAliasing.Current;
		_scale = 1f;
		InUse = true;
	}

	// Always kept; applied now only while the 3D is in use, else on reacquire.
	public void Apply(AntiAliasing settings)
	{
		// Kept even while released, so Use applies the latest settings rather than those in force
		// at the release.
		_settings = settings;
		if (InUse)
			ViewportAntiAliasing.Apply(_root, settings);
	}

	public void Use()
	{
		if (InUse)
			return;

		InUse = true;
		// Settings go back before Disable3D is cleared, so the first 3D frame already draws with
		// them.
		_root.Scaling3DScale = _scale;
		ViewportAntiAliasing.Apply(_root, _settings);
		_root.PositionalShadowAtlasSize = _shadowAtlas;
		_root.Disable3D = false;
		ConsoleLog.Print("root view: 3D on");
	}

	public void Release()
	{
		if (!InUse)
			return;

		// The scale and shadow atlas are read after Disable3D but before they are overwritten, so
		// the values kept are the ones in force, not the released ones.
		InUse = false;
		_root.Disable3D = true;
		// Kept only here, so a Use before any Release restores 1 and an atlas of 0; the
		// constructor starts InUse, so Use returns early until a Release has stored them.
		_scale = _root.Scaling3DScale;
		_shadowAtlas = _root.PositionalShadowAtlasSize;
		_root.Scaling3DScale = ReleasedScale;
		_root.Msaa3D = Viewport.Msaa.Disabled;
		_root.ScreenSpaceAA = Viewport.ScreenSpaceAAEnum.Disabled;
		_root.PositionalShadowAtlasSize = 0;
		_scene.ReleaseViewBuffers();
		ConsoleLog.Print("root view: 3D off (no area)");
	}

	public string Describe()
		=> $"root_3d in_use={(InUse ? 1 : 0)} kept_msaa={_settings.Msaa} kept_smaa={(_settings.Smaa ? 1 : 0)} " +
			$"kept_scale3d={_scale} kept_posatlas={_shadowAtlas}";
}
