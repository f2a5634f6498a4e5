using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Pelbenia.Game.Gui.Options;

/// <summary>
/// The display modes the video driver reports for the primary display, for the resolution list.
/// Godot lists none, so they are read from Windows; elsewhere there are none, and the list falls back
/// to its common sizes.
/// </summary>
public static class DisplayModes
{
    public static IEnumerable<(int Width, int Height)> List()
    {
        var modes = new List<(int Width, int Height)>();
        if (!OperatingSystem.IsWindows())
            return modes;
        var mode = new DevMode { Size = (short)Marshal.SizeOf<DevMode>() };
        for (var i = 0; EnumDisplaySettings(null, i, ref mode); i++)
        {
            if (!modes.Contains((mode.PelsWidth, mode.PelsHeight)))
                modes.Add((mode.PelsWidth, mode.PelsHeight));
        }
        return modes;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public short SpecVersion, DriverVersion, Size, DriverExtra;
        public int Fields, PositionX, PositionY, DisplayOrientation, DisplayFixedOutput;
        public short Color, Duplex, YResolution, TTOption, Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
        public short LogPixels;
        public int BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency;
        public int IcmMethod, IcmIntent, MediaType, DitherType, Reserved1, Reserved2, PanningWidth, PanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string? device, int mode, ref DevMode devMode);
}
