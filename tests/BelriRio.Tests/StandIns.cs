using System.Diagnostics;

namespace BelriRio.Tests;

/// <summary>The stand-ins in stubs/, as the tests start and end them.</summary>
internal static class StandIns
{
    /// <summary>stubs/, the repo root that server.json beside the tests names.</summary>
    public static string Root => LauncherSettings.ReadRepoRoot()!;

    public static string CdnFiles => Path.Combine(Root, "patch-cdn", "files");

    public static string TempDir()
    {
        // A fresh GUID folder per call keeps tests from sharing or overwriting each other's files.
        string dir = Path.Combine(Path.GetTempPath(), "ixvabex-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A copy of the stand-in game client; File.Copy keeps its run bits.</summary>
    public static string ClientCopy()
    {
        string to = TempDir();
        foreach (string file in Directory.GetFiles(CdnFiles, "*", SearchOption.AllDirectories))
        {
            // Keeps each file's path below files/, so the copy has the same layout.
            string target = Path.Combine(to, Path.GetRelativePath(CdnFiles, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        return to;
    }

    /// <summary>A copy of the stand-in client made ready to play, as a download ends.</summary>
    public static string InstalledClient()
    {
        string root = ClientCopy();
        ClientInstaller.FinishInstall(root);
        return root;
    }

    /// <summary>Starts a stand-in program built beside the tests and waits for its port.</summary>
    public static Running Start(string dll, int port, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (string arg in args)
            psi.ArgumentList.Add(arg);
        var process = Process.Start(psi)!;
        // Polls at most 200 times, 50 ms apart (about 10 seconds), and returns even if the port
        // never opens.
        for (int i = 0; i < 200 && !StackService.PortOpen(port); i++)
            Thread.Sleep(50);
        return new Running(process);
    }

    /// <summary>Ends every process started from stubs/: on Linux they carry their file
    /// names, which StopAll's Windows names do not find.</summary>
    public static void StopStubs()
    {
        // Every stub's command line holds the repo root path, so matching on it finds them all.
        foreach (int pid in ProcessIds(Root))
        {
            try
            {
                using var process = Process.GetProcessById(pid);
                process.Kill();
                process.WaitForExit(5000);
            }
            catch
            {
                // Gone already.
            }
        }
    }

    /// <summary>The processes whose command line holds the given text.</summary>
    public static IEnumerable<int> ProcessIds(string commandLinePart)
    {
        // This reads /proc, so it finds processes only on Linux.
        foreach (string dir in Directory.GetDirectories("/proc"))
        {
            string commandLine;
            try
            {
                commandLine = File.ReadAllText(Path.Combine(dir, "cmdline"));
            }
            catch
            {
                continue;   // Gone already, or not a process.
            }
            // cmdline holds the arguments separated by NUL bytes, and Contains still matches a
            // path within one argument.
            if (int.TryParse(Path.GetFileName(dir), out int pid) && commandLine.Contains(commandLinePart))
                yield return pid;
        }
    }

    public sealed class Running(Process process) : IDisposable
    {
        public void Dispose()
        {
            // Waiting for exit means the process has ended before its handle is disposed.
            process.Kill();
            process.WaitForExit();
            process.Dispose();
        }
    }
}

/// <summary>Keeps every progress report, in order, as it is made.</summary>
internal sealed class Reports : IProgress<ClientInstaller.Progress>
{
    public readonly List<ClientInstaller.Progress> All = new();

    public void Report(ClientInstaller.Progress value)
    {
        // Reports may arrive from several threads, so only one add runs at a time.
        lock (All)
            All.Add(value);
    }
}
