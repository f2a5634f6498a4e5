using System;
using Pelbenia.Game.World;
using Godot;

namespace Pelbenia.Game.Audio;

/// <summary>
/// Where the game listens from. Godot hears from the current camera (<c>listener</c>); the game's ear sits on the
/// chase camera's line to its focus, no farther from the focus than <see cref="MicRange"/>, and pans by the chase
/// camera's axes (<c>view</c>). While a dialogue feed is up, the feed's saved chase view and ear
/// (<see cref="AfterFeed"/>) stand in for them.
/// </summary>
public static class AudioListener
{
    /// <summary>The area's chase camera; null before an area is loaded.</summary>
    public static OrbitCamera? Chase { get; set; }

    /// <summary>Whether the free camera is leaning now, when the ear stays with the chase camera.</summary>
    public static Func<bool>? FreeCameraLeans { get; set; }

    /// <summary>How far from the focus the ear may sit; null (or no function) leaves it at the eye.</summary>
    public static Func<float?>? MicRange { get; set; }

    /// <summary>The chase view and ear kept from before a dialogue feed, used after it went down.</summary>
    public static (Transform3D Transform, Vector3 Listener)? AfterFeed { get; set; }

    /// <summary>The ear for an eye looking at <paramref name="target"/>: the eye, drawn in towards the target to
    /// within the mic range.</summary>
    public static Vector3 Lean(Vector3 eye, Vector3 target)
    {
        if (MicRange?.Invoke() is not { } range) return eye;
        var away = eye - target;
        var length = away.Length();
        return length > range && length > 0f ? target + away / length * Math.Max(0f, range) : eye;
    }

    public static bool TryGet(Node node, out Transform3D listener, out Vector3 ear) =>
        TryGet(node, out listener, out ear, out _);

    /// <summary>Godot's listener, the game's ear and the axes sounds pan by; false when no camera is current.</summary>
    public static bool TryGet(Node node, out Transform3D listener, out Vector3 ear, out Transform3D view)
    {
        listener = view = Transform3D.Identity;
        ear = default;
        if (!GodotObject.IsInstanceValid(node) || !node.IsInsideTree() || node.GetViewport()?.GetCamera3D() is not { } camera)
            return false;
        listener = camera.GlobalTransform;
        if (AfterFeed is { } feed)
        {
            view = feed.Transform;
            ear = feed.Listener;
            return true;
        }
        if (Chase is { } chase && GodotObject.IsInstanceValid(chase) && chase.IsInsideTree()
            && (chase == camera || FreeCameraLeans?.Invoke() == true))
        {
            view = chase.GlobalTransform;
            ear = Lean(chase.GlobalPosition, chase.Target);
            return true;
        }
        view = listener;
        ear = listener.Origin;
        return true;
    }
}
