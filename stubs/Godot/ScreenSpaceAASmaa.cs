// Stand-in for Godot 4.5's Viewport.ScreenSpaceAAEnum.Smaa, which the Godot 4.4.1 C# API this game builds
// against lacks (4.4.1 offers FXAA as its only screen-space anti-aliasing). The stand-in names FXAA, so a
// viewport asked for SMAA on 4.4.1 is still smoothed after the resolve, by the filter the engine has.
// Drop this file when the game builds against Godot 4.5.
namespace Godot;

public static class ScreenSpaceAASmaa
{
    extension(Viewport.ScreenSpaceAAEnum)
    {
        /// <summary>SMAA 1x; FXAA on Godot 4.4.1.</summary>
        public static Viewport.ScreenSpaceAAEnum Smaa => Viewport.ScreenSpaceAAEnum.Fxaa;
    }
}
