/*
 * Chooses at startup between running the app as a headless client installer and opening the normal
 * window. It first hooks unhandled dispatcher exceptions so they show in a message box and are
 * marked handled. It then writes the full command line to a text file under local app data. If the
 * install flag is followed by a root path, it runs the installer synchronously, logs to
 * install.log in that root and ends with exit code 0 or 1. Otherwise it shows MainWindow.
 */
using System.IO;
using System.Windows;

namespace BelriRio;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        DispatcherUnhandledException += (_, args) =>
        {
            MessageBox.Show(args.Exception.Message, "Ixvabex", MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
        };
        string[] all = Environment.GetCommandLineArgs();
        try
        {
            string marker = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Ixvabex", "install-args.txt");
            // The folder is not created here, so a missing folder or any other write failure is
            // swallowed and startup carries on.
            File.WriteAllText(marker, string.Join("\n", all));
        }
        catch
        {
        }
        int i = Array.IndexOf(all, "--install-client");
        // The flag counts only when a value follows it; for example, arguments ending in a bare
        // "--install-client" fall through to the normal window.
        if (i >= 0 && i + 1 < all.Length)
        {
            base.OnStartup(e);
            InstallClient(all[i + 1]);
            return;
        }
        base.OnStartup(e);
        new MainWindow().Show();
    }

    private void InstallClient(string root)
    {
        Directory.CreateDirectory(root);
        string logPath = Path.Combine(root, "install.log");
        // Each call opens and appends, so lines already written stay in the log if the install
        // stops partway; each line gets a local time-of-day prefix.
        void Log(string line) =>
            File.AppendAllText(logPath, DateTime.Now.ToString("HH:mm:ss ") + line + Environment.NewLine);
        try
        {
            Log("install start " + root);
            var progress = new Progress<ClientInstaller.Progress>(p =>
            {
                // Filters progress so the log stays small: phase markers, every file count
                // divisible by 100 (including 0) and each .wad file.
                if (p.File == "done" || p.File == "Checking files..." || p.File == "Applying client edits..."
                    || p.FilesDone % 100 == 0
                    || p.File.EndsWith(".wad", StringComparison.OrdinalIgnoreCase))
                {
                    Log($"{p.FilesDone}/{p.FilesTotal} {p.Done}/{p.Total} {p.File}");
                }
            });
            // Waits synchronously so the exit code below reflects whether the install threw.
            ClientInstaller.RunAsync(root, progress).GetAwaiter().GetResult();
            Log("install done");
            Shutdown(0);
        }
        catch (Exception e)
        {
            Log(e.ToString());
            Shutdown(1);
        }
    }
}
