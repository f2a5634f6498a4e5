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

        /// <summary>Saves <paramref name="world"/> behind the saving screen, or under the saving spinner alone when the save screen has one: the quicksave to slot 0, an autosave to the
        /// campaign's autosave folder, any other save to its slot or the next free one. The save is built at once; its
        /// picture is awaited and its folder written on a worker, and the screen goes down once the write is done.</summary>
        private async Task SaveBehindSavingScreen(GameWorld world, string module, string name, bool quick,
            Task<byte[]?> picture, int? slot, bool autosave)
        {
            var folders = CurrentSaveFolders();
            var game = world.Data.Install.Game;
            var key = SaveCampaign.ForWorld(world);
            string shown = quick ? "QUICKSAVE" : name;
            if ((quick ? 0 : autosave ? 1 : slot ?? SaveList.NewSlot(SaveList.SlotsIn(folders.Write))) is not { } number)
            {
                ConsoleLog.Print($"save: '{shown}' not written: every save slot is taken");
                return;
            }
            _saving = true;
            var screen = SavesWithSpinner ? null : EnsureLoadingScreen();
            screen?.Show(LoadScreenTexture(module), null, null, _mixer, null, saving: true);
            Ui.Components.SaveIndicator.Begin();
            try
            {
                // The folder is chosen when the write commits, so an autosave makes room for itself then.
                var prepared = SaveGameWriter.Prepare(world, module, shown, () => autosave
                    ? SaveSlotFolders.ForAutosave(folders.Write, key, world.Data.Tlk, game)
                    : SaveSlotFolders.ForWrite(folders.Write, number, key, world.Data.Tlk, game), number);
                var write = WriteInBackground(prepared, picture);
                _saveWrite = write;
                ConsoleLog.Print($"save: '{shown}' written to {await write}");
                _autosave.SaveWritten(number, key);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                ConsoleLog.Print($"save: '{shown}' not written: {e.Message}");
            }
            finally
            {
                _saving = false;
                screen?.Hide();
                Ui.Components.SaveIndicator.End();
            }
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
