/*
 * Shows a picture on a black, click-blocking layer above the scene and sets its alpha from elapsed
 * time, then raises Finished and frees itself after 2.5 seconds. Initialize builds the nodes and
 * must run before processing starts, since _Process writes to the picture it creates.
 */
using System;
using Godot;
using Pelbenia.Core.Movies;

namespace Pelbenia.Game.Movies;

/// <summary>The legal still shown before the game's own logos: a black backdrop with the picture fitted
/// at a fixed aspect, faded in and out, freed once it has run its time.</summary>
public partial class StartupStill : CanvasLayer
{
    public const float PictureAspect = 1.3333334f;

    TextureRect _picture = null!;
    double _time;
    bool _done;

    public event Action? Finished;

    public void Initialize(Texture2D? texture)
    {
        Layer = 120;
        // Always keeps _Process running while the scene tree is paused, so the still can end.
        ProcessMode = ProcessModeEnum.Always;
        var backdrop = new ColorRect { Color = Colors.Black, MouseFilter = Control.MouseFilterEnum.Stop };
        backdrop.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        AddChild(backdrop);

        _picture = new TextureRect
        {
            Texture = texture,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Modulate = new Color(1f, 1f, 1f, 0f),
        };

        var plate = new AspectRatioContainer
        {
            Ratio = PictureAspect,
            StretchMode = AspectRatioContainer.StretchModeEnum.Fit,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        plate.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        plate.AddChild(_picture);
        AddChild(plate);

        ConsoleLog.Print(texture == null ? "startup: legal still missing" : "startup: legal still");
        // Finished fires inside this call when the texture is missing, so handlers must be
        // attached before Initialize.
        if (texture == null)
            Finish();
    }

    public override void _Process(double delta)
    {
        if (_done)
            return;
        // Dividing by the time scale counts unscaled seconds: at TimeScale 0.5, a 0.008 delta adds
        // 0.016. The floor avoids dividing by zero.
        _time += delta / Math.Max(Engine.TimeScale, 0.000001);
        _picture.Modulate = new Color(1f, 1f, 1f, (float)MovieQueue.TslStillAlpha(_time));
        if (_time >= 2.5)
            Finish();
    }

    void Finish()
    {
        // The flag lets Finished and QueueFree run only once.
        if (_done)
            return;
        _done = true;
        ConsoleLog.Print("startup: legal still done");
        Finished?.Invoke();
        QueueFree();
    }
}
