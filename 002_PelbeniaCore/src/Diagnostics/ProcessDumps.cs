using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Pelbenia.Core.Diagnostics;

// Evidence of a crash, kept somewhere other than the log: the log is what the process is writing while it
// is refusing to work, so this must not go through it.
public static class ProcessDumps
{
    public const int Kept = 3;

    public static string NewFile(string folder, string prefix)
    {
        // Keep the most recent few and nothing else.
        foreach (var file in new DirectoryInfo(folder).GetFiles(prefix + "-*.dmp").OrderByDescending(f => f.Name).Skip(Kept - 1))
            file.Delete();
        return Path.Combine(folder, $"{prefix}-{DateTime.Now:yyyyMMdd-HHmmss}.dmp");
    }

    [DllImport("dbghelp.dll", SetLastError = true)]
    private static extern bool MiniDumpWriteDump(nint process, uint processId, nint file, uint type, nint exception, nint userStream, nint callback);

    // MiniDumpWithThreadInfo | WithFullMemoryInfo | WithProcessThreadData | WithIndirectlyReferencedMemory
    // | WithUnloadedModules.
    public static int MiniDump(Process process, string file)
    {
        if (!OperatingSystem.IsWindows()) return -1;
        using var output = new FileStream(file, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
        var ok = MiniDumpWriteDump(process.Handle, (uint)process.Id, output.SafeFileHandle.DangerousGetHandle(), 0x1000 | 0x800 | 0x100 | 0x40 | 0x20, 0, 0, 0);
        var error = ok ? 0 : Marshal.GetLastWin32Error();
        // A failed call can leave a partial file; it is removed so the caller's File.Exists means
        // success. The stream is disposed first because it holds the file with FileShare.None.
        if (!ok)
        {
            output.Dispose();
            File.Delete(file);
        }
        return error;
    }

    // Asks the runtime, through the diagnostic port it opens for the process, to write a dump of this
    // process; null when the file was written, otherwise the reason it was not.
    public static string? RuntimeDump(string file)
    {
        if (!OperatingSystem.IsWindows()) return "the diagnostic port is only asked on Windows";
        if (!System.Runtime.CompilerServices.RuntimeFeature.IsDynamicCodeCompiled) return "Native AOT has no diagnostic port";
        using var pipe = new System.IO.Pipes.NamedPipeClientStream(".", $"dotnet-diagnostic-{Environment.ProcessId}", System.IO.Pipes.PipeDirection.InOut);
        // Throws TimeoutException after 5 s; the caller logs that as the reason for no runtime
        // dump.
        pipe.Connect(5000);
        using var payload = new MemoryStream();
        using (var writer = new BinaryWriter(payload, System.Text.Encoding.Unicode, leaveOpen: true))
        {
            // The count is in UTF-16 characters including the NUL: a 40-character path writes 41.
            writer.Write((uint)(file.Length + 1));
            writer.Write(System.Text.Encoding.Unicode.GetBytes(file + "\0"));
            writer.Write(3u);
            writer.Write(0u);
        }
        using var message = new MemoryStream();
        using (var writer = new BinaryWriter(message))
        {
            writer.Write(System.Text.Encoding.ASCII.GetBytes("DOTNET_IPC_V1\0"));
            // 14 bytes of magic, 2 of size, two command bytes and 2 reserved make 20.
            writer.Write((ushort)(20 + payload.Length)); // the header counts itself
            writer.Write((byte)1); // dump command set
            writer.Write((byte)1);
            writer.Write((ushort)0);
            writer.Write(payload.ToArray());
        }
        pipe.Write(message.ToArray());
        pipe.Flush();
        var reply = new byte[24];
        var length = 0;
        while (length < reply.Length)
        {
            var read = pipe.Read(reply, length, reply.Length - length);
            if (read <= 0) break;
            length += read;
        }
        // The reply has the same 20-byte header, so offset 16 is its command-set byte and 17 its
        // command id, followed by a 32-bit result.
        if (length < 20 || reply[16] != 0xFF) return "the diagnostic port answered " + length + " bytes";
        var result = length >= 24 ? BitConverter.ToUInt32(reply, 20) : 0;
        if (reply[17] != 0 || result != 0) return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"the runtime refused (0x{result:X8})");
        return File.Exists(file) ? null : "the runtime answered but wrote no file";
    }
}
