using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

using Godot;

using Pelbenia.Core.World;

namespace Pelbenia.Game;

public partial class Main
{
        /// <summary>Writes the GPU and CPU save pictures side by side and logs how far they differ; a GPU picture that takes over two seconds counts as missing.</summary>
        private static async Task FinishSaveShotCheck(Task<byte[]> gpuTask, byte[] cpu, string dir)
        {
            var first = await Task.WhenAny(gpuTask, Task.Delay(2000));
            byte[] gpu = first == gpuTask ? gpuTask.Result : null;
            if (gpu == null || cpu == null)
            {
                ConsoleLog.Print($"save shot check: no picture (gpu {(gpu == null ? "none" : "ok")}, cpu {(cpu == null ? "none" : "ok")})");
                return;
            }
            Directory.CreateDirectory(dir);
            foreach (var (name, data) in new[] { ("shot-gpu.png", gpu), ("shot-cpu.png", cpu) })
            {
                // Rgb8 at 256x256 takes exactly 196608 bytes, and the loop below indexes cpu by
                // gpu's length.
                using var img = Image.CreateFromData(256, 256, false, Image.Format.Rgb8, data);
                img.SavePng(Path.Combine(dir, name));
            }
            long diff = 0; int worst = 0, off = 0;
            for (int i = 0; i < gpu.Length; i++)
            {
                int d = Math.Abs(gpu[i] - cpu[i]);
                // This counts channels, not pixels, so one pixel can add up to 3.
                diff += d; worst = Math.Max(worst, d); if (d > 2) ++off;
            }
            ConsoleLog.Print(string.Create(CultureInfo.InvariantCulture,
                $"save shot check: mean {(double)diff / gpu.Length:0.000}, max {worst}, channels over 2: {off} of {gpu.Length}"));
        }

        /// <summary>Autosaves behind the saving screen, then releases the arrival if the world is still the current one.</summary>
        private async Task RunScriptAutosave(GameWorld world)
        {
            var picture = RequestSaveShot();
            // Read before the await, so the release uses the setting the save started with.
            bool spinner = SavesWithSpinner;
            await SaveBehindSavingScreen(world, _area.ModuleName, "AUTOSAVE", false, picture, 1, true);
            // The save spans frames, so if the area was replaced or cleared meanwhile, the arrival
            // belongs to an older world and is left alone.
            if (_area?.World == world)
            {
                _arrival?.ReleaseAfterAutosave(spinner,
                    spinner && (world.DialogState || world.Conversation is { Ended: false }));
            }
        }
}
