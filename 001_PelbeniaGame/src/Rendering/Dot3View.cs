using Godot;

namespace Pelbenia.Game.Rendering;

/// <summary>The global shader switch for dot3 bump mapping.</summary>
public static class Dot3View
{
    public static readonly StringName OnParam = "pelbenia_dot3_on";

    public static bool On { get; private set; } = true;

    private static bool _globalAdded;

    /// <summary>The shader global has to exist before a material declaring it compiles.</summary>
    public static void EnsureGlobals()
    {
        if (_globalAdded)
            return;
        // Set before the call, so the parameter is added only once even if Set calls back into
        // this.
        _globalAdded = true;
        RenderingServer.GlobalShaderParameterAdd(OnParam,
            RenderingServer.GlobalShaderParameterType.Float, On ? 1f : 0f);
    }

    public static void Set(bool on)
    {
        On = on;
        EnsureGlobals();
        // Sent as a float, 1 or 0, to match the type the global was registered with.
        RenderingServer.GlobalShaderParameterSet(OnParam, on ? 1f : 0f);
    }
}
