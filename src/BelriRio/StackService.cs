/*
 * Starts, watches and stops a local game stack from one source tree: a database server, the
 * Imlight Director login server, and the game client. The constructor fixes RepoRoot once, and
 * every other path is built from it or from a client root the caller passes in. The helpers are
 * started hidden and counted as ready only when their TCP port is listening. OpenClient runs a
 * fixed sequence under a named mutex: checks, binary edits, preparing the launch exe, preferences,
 * then process start. The file also checks that hosts resolve to loopback, rebuilds the server,
 * repairs and uninstalls the client, and retitles client windows through user32 calls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace BelriRio;

/// <summary>
/// The local game stack: RavenDB, the Imlight Director server, and the
/// game client.
/// </summary>
public sealed class StackService
{
    /// <summary>
    /// Sink for every progress and error message; the methods report through it and return only a
    /// bool or a short result.
    /// </summary>
    private readonly Action<string> _log;

    public StackService(Action<string> log)
    {
        _log = log;
        // Fixed for the lifetime of the instance, so a change to the recorded root only takes
        // effect in a new StackService.
        RepoRoot = FindRepoRoot();
    }

    public string RepoRoot { get; }
    private string RavenDir => Path.Combine(RepoRoot, "Game", "RavenDB", "Server");
    /// <summary>
    /// Output folder of a Release build of the Director project, where BuildDirectorAsync writes
    /// and EnsureDirectorAsync starts from.
    /// </summary>
    private string DirectorDir => Path.Combine(RepoRoot, "Game", "Imlight", "src", "Imlight.Director", "bin", "Release", "net10.0");
    /// <summary>
    /// FindRepoRoot can fall back to the current directory, so this reports whether the chosen root
    /// really holds the expected folders.
    /// </summary>
    public bool RepoFound => Directory.Exists(Path.Combine(RepoRoot, "Game", "Imlight")) && Directory.Exists(Path.Combine(RepoRoot, "Launcher"));
    public bool DirectorBuilt => File.Exists(Path.Combine(DirectorDir, "Imlight.Director.exe"));

    /// <summary>
    /// RavenPort and LoginPort are what EnsureRavenAsync and EnsureDirectorAsync treat as proof
    /// that each server is up.
    /// </summary>
    public const int RavenPort = 8080;
    public const int LoginPort = 12000;
    public const int GamePort = 12333;

    /// <summary>Official game hosts that must resolve to 127.0.0.1.</summary>
    private static readonly string[] s_officialHosts =
    [
        "patch-en.eu.wizard101.com",
        "login-en.eu.wizard101.com",
        "www.wizard101.com",
    ];

    /// <summary>Hosts that must point at 127.0.0.1 so the client does not connect to the live servers.</summary>
    public Task<List<string>> MissingHostsRedirectsAsync()
        => Task.Run(() =>
        {
            // An empty result means every listed host already resolves to a loopback address.
            var missing = new List<string>();
            foreach (string host in s_officialHosts)
            {
                try
                {
                    // Resolved through the normal system resolver, so entries in the hosts file
                    // are reflected here.
                    var addresses = Dns.GetHostAddresses(host);
                    // Only the first IPv4 address is judged; IPv6 results are ignored.
                    IPAddress? ipv4 = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                    // A host with no IPv4 address is reported the same way as one pointing
                    // elsewhere, as "host -> unresolved" or "host -> address".
                    if (ipv4 is null || !IPAddress.IsLoopback(ipv4))
                        missing.Add($"{host} -> {ipv4?.ToString() ?? "unresolved"}");
                }
                catch
                {
                    // Any lookup failure, such as an unknown name, is recorded rather than thrown,
                    // so the other hosts are still checked.
                    missing.Add($"{host} -> unresolved");
                }
            }

            return missing;
        });

    /// <summary>Runs the bundled hosts_redirect.ps1 with admin rights, pointing the official hosts at the local server.</summary>
    public async Task<bool> ApplyHostsRedirectAsync()
    {
        string script = Path.Combine(RepoRoot, "Installer", "hosts_redirect.ps1");
        if (!File.Exists(script))
        {
            _log("Installer\\hosts_redirect.ps1 not found.");
            return false;
        }

        try
        {
            // The script runs in a separate elevated PowerShell; its exit code is not read.
            var psi = new ProcessStartInfo("powershell.exe",
                $"-NoProfile -ExecutionPolicy Bypass -File \"{script}\"")
            {
                Verb = "runas",
                UseShellExecute = true,
            };
            // The runas verb needs UseShellExecute true, and cancelling the elevation prompt
            // surfaces as the Win32Exception caught below.
            using var proc = Process.Start(psi);
            if (proc is not null)
                await proc.WaitForExitAsync();

            // Success is judged by resolving the hosts again, not by the script's result.
            return (await MissingHostsRedirectsAsync()).Count == 0;
        }
        catch (Win32Exception)
        {
            _log("Administrator prompt was cancelled.");
            return false;
        }
    }

    // --- status --------------------------------------------------------------
    public static bool PortOpen(int port)
    {
        // Counts a port as open if any local TCP listener uses it, whatever address it is bound to
        // or whichever process owns it.
        var listeners = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
        return listeners.Any(e => e.Port == port);
    }

    public static bool IsRunning(string processName) => Process.GetProcessesByName(processName).Length > 0;

    /// <summary>The client's main executable inside a client root.</summary>
    public static string ClientExe(string clientRoot) => Path.Combine(clientRoot, "Bin", "WizardGraphicalClient.exe");

    /// <summary>
    /// The program the game is launched from: the client binary under a
    /// different file name; see <c>TryPrepareLaunchExe</c>.
    /// </summary>
    public static string LaunchExe(string clientRoot) => Path.Combine(clientRoot, "Bin", "Ixvabex.exe");

    public async Task<bool> EnsureRavenAsync(CancellationToken ct)
    {
        // Called before the port check so that a server already running from an earlier start also
        // has its window hidden.
        HideProcessWindows("Raven.Server");
        // Another process already listening here is taken as a running database; no new one is
        // started.
        if (PortOpen(RavenPort))
            return true;

        string exe = Path.Combine(RavenDir, "Raven.Server.exe");
        if (!File.Exists(exe))
        {
            _log("RavenDB not found: " + exe);
            return false;
        }

        _log("Starting RavenDB...");
        StartHidden(exe, RavenDir);
        // Run again after the start to catch a window that appeared during launch.
        HideProcessWindows("Raven.Server");
        // Polls about once a second for up to 60 checks; Fail logs and returns false, so the whole
        // line is false on timeout.
        return await WaitPortAsync(RavenPort, 60, ct) || Fail("RavenDB did not start on port 8080.");
    }

    public async Task<bool> EnsureDirectorAsync(CancellationToken ct)
    {
        HideProcessWindows("Imlight.Director");
        if (PortOpen(LoginPort))
            return true;
        // DirectorBuilt only checks that the exe exists, not that it is current.
        if (!DirectorBuilt)
        {
            _log("Director is not built. Run once: dotnet build Game\\Imlight\\src\\Imlight.sln");
            return false;
        }

        _log("Starting Imlight Director (first boot can take a minute)...");
        StartHidden(Path.Combine(DirectorDir, "Imlight.Director.exe"), DirectorDir);
        HideProcessWindows("Imlight.Director");
        // A longer 120-check wait than the database gets, matching the slow first boot noted
        // above.
        return await WaitPortAsync(LoginPort, 120, ct) || Fail("Director did not open port 12000. See logs under " + Path.Combine(DirectorDir, "logs"));
    }

    /// <summary>Rebuilds the login server from source.</summary>
    public Task<bool> BuildDirectorAsync(CancellationToken ct)
        => Task.Run(async () =>
        {
            string project = Path.Combine(RepoRoot, "Game", "Imlight", "src", "Imlight.Director");
            _log("Building Imlight Director...");
            // Quiet build that prints errors only, so lines holds mostly the compiler errors on
            // failure.
            var (code, lines) = await RunAsync("dotnet", ["build", project, "-c", "Release", "--nologo", "-v", "q", "-clp:ErrorsOnly"], RepoRoot, ct);
            if (code == 0)
            {
                _log("Build OK.");
                return true;
            }

            _log("BUILD FAILED, using the previous server binaries:");
            // Repeated lines are dropped and at most eight are logged, each cut to 160 characters;
            // a 200-character error shows its first 160.
            foreach (string l in lines.Distinct().Take(8))
                _log("  " + Truncate(l, 160));
            return false;
        }, ct);

    /// <summary>The binary file edits the game needs before it runs.</summary>
    public Task<bool> ApplyWadPatchAsync(string clientRoot, CancellationToken ct)
        => Task.Run(() =>
        {
            _log("Applying client edits...");
            try
            {
                // The count is the number of edits applied; zero is still success, and only an
                // exception makes this return false.
                int applied = WadPatcher.Apply(clientRoot, line => _log("  " + line));
                _log(applied > 0 ? $"Client edits applied ({applied})." : "No bundled client edits to apply.");
                return true;
            }
            catch (Exception ex)
            {
                _log("WAD patch failed: " + ex.Message);
                return false;
            }
        }, ct);

    /// <summary>
    /// AlreadyOpen carries the running process when one was found, or null when another launch held
    /// the mutex.
    /// </summary>
    public enum ClientLaunch { Started, AlreadyOpen, Failed }

    /// <summary>
    /// Starts the client, but only if it is not already running. A per-user
    /// mutex keeps two presses of Play from both seeing "not running" before
    /// either has finished starting.
    /// </summary>
    public Task<(ClientLaunch Result, Process? Process)> OpenClientAsync(string clientRoot, LauncherSettings user, bool patch, CancellationToken ct, (ulong Ticket, string Account, string Screen)? signIn = null)
        => Task.Run(() => OpenClient(clientRoot, user, patch, signIn, ct), ct);

    /// <summary>
    /// Runs on a thread-pool thread, which is why it may block on the mutex and on the patch task
    /// below.
    /// </summary>
    private (ClientLaunch, Process?) OpenClient(string clientRoot, LauncherSettings user, bool patch, (ulong Ticket, string Account, string Screen)? signIn, CancellationToken ct)
    {
        // The Local\ prefix places the mutex in the current session's namespace, so launches in
        // other sessions do not contend.
        using var single = new Mutex(false, SingleClientMutex);
        bool locked = false;
        try
        {
            try
            {
                // Waits up to 30 seconds for a launch already in progress, so two presses of Play
                // are serialised rather than run side by side.
                locked = single.WaitOne(TimeSpan.FromSeconds(30));
            }
            catch (AbandonedMutexException)
            {
                // The launcher was killed mid-launch; the mutex is ours either way.
                locked = true;
            }

            // The finally block releases only when locked is true, since releasing a mutex this
            // thread does not own would throw.
            if (!locked)
            {
                // Another launch is still starting; launching a second would only race it.
                FocusClient();
                _log("The game is already open.");
                return (ClientLaunch.AlreadyOpen, null);
            }

            Process[] running = ClientProcesses();
            // Without a sign-in, an existing client is reused and brought forward instead of
            // starting another.
            if (running.Length > 0 && signIn is null)
            {
                FocusClient();
                _log("The game is already open.");
                return (ClientLaunch.AlreadyOpen, running[0]);
            }

            // With a sign-in, any running client is closed so a new one can start with the ticket
            // on its command line.
            if (signIn is not null)
            {
                foreach (Process old in running)
                {
                    try
                    {
                        // Ends child processes too, and waits up to five seconds for each to exit.
                        old.Kill(entireProcessTree: true);
                        old.WaitForExit(5000);
                    }
                    catch
                    {
                        // It may have exited on its own between the two reads.
                    }
                    finally
                    {
                        old.Dispose();
                    }
                }
            }

            string exe = ClientExe(clientRoot);
            if (!File.Exists(exe))
            {
                _log("Client not found: " + exe);
                return (ClientLaunch.Failed, null);
            }

            // FilesComplete gates the launch, and Inspect is only used to build the logged reason.
            if (!ClientInstaller.FilesComplete(clientRoot))
            {
                var report = ClientInstaller.Inspect(clientRoot);
                _log("Play blocked: " + report.Summary);
                return (ClientLaunch.Failed, null);
            }

            // Patched before the launch exe is prepared, so a copy made in place of a link carries the patches.
            try
            {
                string clientExe = ClientExe(clientRoot);
                // Both edits target the real client exe; a failure here only logs, and the launch
                // continues without them.
                ClientIconPatch.Apply(clientExe);
                ClientStartupPatch.Apply(clientExe);
            }
            catch (Exception ex)
            {
                _log("Could not skip the startup screens: " + ex.Message);
            }

            // Switches the launch to the second file name; on failure prepareError carries the
            // message to log.
            if (!TryPrepareLaunchExe(clientRoot, out string launchExe, out string prepareError))
            {
                _log(prepareError);
                return (ClientLaunch.Failed, null);
            }

            exe = launchExe;

            // Blocks on the patch task because this method is synchronous; its false result is
            // logged inside and does not stop the launch.
            if (patch)
                ApplyWadPatchAsync(clientRoot, ct).GetAwaiter().GetResult();

            // Re-check after long patch work so a second Play cannot slip in between.
            running = ClientProcesses();
            if (running.Length > 0 && signIn is null)
            {
                FocusClient();
                _log("The game is already open.");
                return (ClientLaunch.AlreadyOpen, running[0]);
            }

            // These run after the re-check, so a launch that returns AlreadyOpen leaves the client
            // tree as it was.
            ClientInstaller.EnsureBugReportStub(clientRoot);
            ClientInstaller.EnsureOodle(clientRoot);

            // Preferences live in the client tree. Written here, after any install,
            // so a fresh download's default values do not overwrite the choice made.
            ApplyClientPreferences(clientRoot, user);

            // UseShellExecute false is required for ArgumentList, and each argument is quoted
            // separately, so a resolution or language with spaces stays one argument.
            var psi = new ProcessStartInfo(exe)
            {
                WorkingDirectory = Path.GetDirectoryName(exe)!,
                UseShellExecute = false,
            };
            // -SkipSplash skips the intro screens.
            string host = user.IsLocalServer() ? "127.0.0.1" : user.ResolvedHost();
            int port = user.ResolvedLoginPort();
            foreach (string a in new[] { "-L", host, port.ToString(), "-P", "0", "-SR", user.Resolution, "-A", user.Language, "-SkipSplash", "1" })
                psi.ArgumentList.Add(a);

            // With a sign-in, the client gets its login ticket on the command line
            // so it signs itself in.
            if (signIn is var (ticket, account, screen))
            {
                psi.ArgumentList.Add("-U");
                // The ticket is passed with two dots in front, so ticket 42 becomes "..42".
                psi.ArgumentList.Add(".." + ticket.ToString());
                psi.ArgumentList.Add(account);
                psi.ArgumentList.Add(screen);
                _log($"Signing the game in as {screen}.");
            }

            _log($"Client options: {user.Resolution}, {(user.Fullscreen ? "fullscreen" : "windowed")}, {user.Language}.");

            // The mutex is still held until this returns, so a waiting launch only proceeds after
            // the process has been started.
            var process = Process.Start(psi);
            return process is null ? (ClientLaunch.Failed, null) : (ClientLaunch.Started, process);
        }
        finally
        {
            if (locked)
                single.ReleaseMutex();
        }
    }

    public const string ClientProcessName = "WizardGraphicalClient";
    public const string LaunchProcessName = "Ixvabex";

    /// <summary>
    /// Renames any running client's window from "Wizard101 ..." to
    /// "Ixvabex ..." and gives it this launcher's icon.
    /// </summary>
    public void RenameClientWindows()
    {
        // Ids are collected first so the handles can be disposed before the window walk, which
        // only compares ids.
        var ids = new HashSet<uint>();
        foreach (Process p in EnumerateClientProcesses())
        {
            try
            {
                if (!p.HasExited)
                    ids.Add((uint)p.Id);
            }
            catch
            {
                // It exited between the two calls.
            }
            finally
            {
                p.Dispose();
            }
        }

        // With no client running, icons are not loaded and windows are not enumerated.
        if (ids.Count == 0)
            return;

        EnsureWindowIcons();
        // EnumWindows visits every top-level window, so all of a client's top-level windows are
        // changed, not only its main one; returning true keeps the walk going.
        EnumWindows((hwnd, _) =>
        {
            GetWindowThreadProcessId(hwnd, out uint pid);
            if (!ids.Contains(pid))
                return true;

            ApplyWindowIcon(hwnd);

            int length = GetWindowTextLength(hwnd);
            if (length <= 0)
                return true;

            // One extra character leaves room for the terminating null GetWindowText writes.
            var text = new StringBuilder(length + 1);
            GetWindowText(hwnd, text, text.Capacity);
            string current = text.ToString();
            // Only the prefix is swapped; the rest of the title is kept, so renaming an already
            // renamed window changes nothing.
            if (current.StartsWith("Wizard101", StringComparison.Ordinal))
                SetWindowText(hwnd, LaunchProcessName + current["Wizard101".Length..]);

            return true;
        }, IntPtr.Zero);
    }

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);
    private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int count);

    [DllImport("user32.dll")]
    private static extern int GetWindowTextLength(IntPtr hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool SetWindowText(IntPtr hwnd, string text);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr hWnd);

    /// <summary>
    /// WM_SETICON with ICON_SMALL and ICON_BIG as its wParam values.
    /// </summary>
    private const int WmSetIcon = 0x80;
    private const int IconSmall = 0;
    private const int IconBig = 1;

    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint hWnd, int msg, int wParam, nint lParam);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint ExtractIconEx(string file, int index, out nint large, out nint small, uint icons);

    /// <summary>
    /// Shared icon handles loaded once and reused for every client window.
    /// </summary>
    private static nint s_bigIcon;
    private static nint s_smallIcon;

    /// <summary>
    /// Loads this launcher's own icon once, for the client windows.
    /// Harmless with no path.
    /// </summary>
    private static void EnsureWindowIcons()
    {
        // A zero handle means not yet loaded, so a failed or skipped load is tried again on the
        // next call.
        if (s_bigIcon != IntPtr.Zero)
            return;

        string? self = Environment.ProcessPath;
        if (string.IsNullOrEmpty(self))
            return;

        // Takes only the first icon in the launcher's exe, one large and one small.
        ExtractIconEx(self, 0, out s_bigIcon, out s_smallIcon, 1);
    }

    /// <summary>
    /// Each size is sent only if it was loaded.
    /// </summary>
    private static void ApplyWindowIcon(nint hwnd)
    {
        if (s_bigIcon != IntPtr.Zero)
            SendMessage(hwnd, WmSetIcon, IconBig, s_bigIcon);
        if (s_smallIcon != IntPtr.Zero)
            SendMessage(hwnd, WmSetIcon, IconSmall, s_smallIcon);
    }

    /// <summary>
    /// Brings a running client's window to the front, restoring it first
    /// when it is minimized.
    /// </summary>
    public void FocusClient()
    {
        // Retitling runs first so the window brought forward already shows the new title and icon.
        RenameClientWindows();
        Process[] running = ClientProcesses();
        foreach (Process p in running)
        {
            try
            {
                // Refresh makes MainWindowHandle read fresh, since a client just started may only
                // now have a window.
                p.Refresh();
                nint hwnd = p.MainWindowHandle;
                if (hwnd == IntPtr.Zero)
                    continue;

                const int SwRestore = 9;
                if (IsIconic(hwnd))
                    ShowWindow(hwnd, SwRestore);
                SetForegroundWindow(hwnd);
            }
            catch
            {
                // A client with no window or that throws is skipped, and the next one is tried.
                continue;
            }
            // Stops after the first client whose window was brought forward.
            break;
        }
        // Every handle is disposed afterwards, including those not used.
        foreach (Process p in running)
            p.Dispose();
    }

    /// <summary>Every game copy, under either process name.</summary>
    private static Process[] ClientProcesses()
        => EnumerateClientProcesses().Where(p => { if (!p.HasExited) return true; p.Dispose(); return false; }).ToArray();

    /// <summary>
    /// Lazily enumerates the game copies under either process name.
    /// The caller must dispose each one.
    /// </summary>
    private static IEnumerable<Process> EnumerateClientProcesses()
    {
        // The launch name comes first, so a client started through the launch exe appears before
        // one started under the original name.
        foreach (string name in new[] { LaunchProcessName, ClientProcessName })
        {
            Process[] found;
            try
            {
                // A failed lookup for one name skips it and still yields the other.
                found = Process.GetProcessesByName(name);
            }
            catch
            {
                continue;
            }

            foreach (Process p in found)
                yield return p;
        }
    }

    /// <summary>
    /// Per-user mutex that lets only one launch start the game at a time.
    /// </summary>
    private const string SingleClientMutex = @"Local\Ixvabex.GameClient";

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLink(string fileName, string existingFileName, nint securityAttributes);

    /// <summary>
    /// Makes <c>Ixvabex.exe</c> a hard link to the client binary, or a copy
    /// with the same timestamp when no link can be made. Nothing is done when
    /// the two already match in size and timestamp.
    /// </summary>
    private static bool TryPrepareLaunchExe(string clientRoot, out string launchExe, out string error)
    {
        // launchExe is set before any check so the caller has the path even when this fails.
        launchExe = LaunchExe(clientRoot);
        error = "";
        string clientExe = ClientExe(clientRoot);
        var source = new FileInfo(clientExe);
        var target = new FileInfo(launchExe);

        // A hard link always matches here; a copy matches until the client exe is patched again
        // and its timestamp changes, which forces a fresh copy.
        if (target.Exists && target.Length == source.Length && target.LastWriteTimeUtc == source.LastWriteTimeUtc)
            return true;

        try
        {
            if (target.Exists)
                target.Delete();

            // Returns false when a link cannot be made, for example across volumes or on a file
            // system without hard links; the copy is the fallback.
            if (!CreateHardLink(launchExe, clientExe, IntPtr.Zero))
            {
                File.Copy(clientExe, launchExe, overwrite: true);
                // The source timestamp is copied so the size-and-timestamp check above can skip
                // the copy next time.
                File.SetLastWriteTimeUtc(launchExe, source.LastWriteTimeUtc);
            }
        }
        catch (Exception ex)
        {
            error = "Could not prepare the game program: " + ex.Message;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Writes the player's display and sound choices into the client's
    /// own preferences.xml.
    /// </summary>
    public void ApplyClientPreferences(string clientRoot, LauncherSettings user)
    {
        string clientExe = ClientExe(clientRoot);
        string dir = Path.GetDirectoryName(clientExe)!;
        string prefs = Path.Combine(dir, "preferences.xml");
        // Nothing is created here, so the player's choices only take effect once the client has
        // written this file.
        if (!File.Exists(prefs))
        {
            _log("preferences.xml not found yet; the game will create it on first run.");
            return;
        }

        try
        {
            string original = File.ReadAllText(prefs);
            string xml = original;
            // Only tags already present are changed; a tag missing from the file is left missing.
            xml = SetPref(xml, "Resolution", user.Resolution);
            xml = SetPref(xml, "IsFullscreen", user.Fullscreen ? "1" : "0");

            xml = SetPref(xml, "EnableSound", user.SoundOn ? "1" : "0");
            // The 0 to 100 setting becomes a fraction with six decimals and a dot separator in
            // every culture; 75 becomes 0.750000.
            xml = SetPref(xml, "MusicVolume", (user.MusicVolume / 100.0).ToString("0.000000", CultureInfo.InvariantCulture));
            xml = SetPref(xml, "SFXVolume", (user.SfxVolume / 100.0).ToString("0.000000", CultureInfo.InvariantCulture));
            xml = SetPref(xml, "DialogVolume", (user.VoiceVolume / 100.0).ToString("0.000000", CultureInfo.InvariantCulture));

            // Always forced to 1, whatever the player chose.
            xml = SetPref(xml, "ClassicMode", "1");

            // The file is rewritten only when something changed, so an unchanged launch leaves its
            // timestamp alone.
            if (xml != original)
            {
                File.WriteAllText(prefs, xml);
                _log("Updated the game's preferences.");
            }
        }
        catch (Exception ex)
        {
            _log("Could not update the game's preferences: " + ex.Message);
        }

        static string SetPref(string xml, string tag, string value) =>
            Regex.Replace(xml, $"(<{tag} TYPE=\"[A-Z]+\">)[^<]*(</{tag}>)", "${1}" + value + "${2}");
    }

    /// <summary>Re-applies the bundled game edits and checks the client is still there.</summary>
    public async Task<(bool Ok, string Message)> RepairAsync(string clientRoot, CancellationToken ct)
    {
        // The data folder check means a client with only its exe present is not repaired.
        if (!File.Exists(ClientExe(clientRoot)))
            return (false, "Ixvabex client not found. Set its folder with the gear button.");
        if (!Directory.Exists(Path.Combine(clientRoot, "Data", "GameData")))
            return (false, "The game data folder is missing, so there is nothing to repair.");

        _log("Repair: closing the game.");
        // The client is closed before its files are rewritten, followed by a short pause.
        KillClient();
        await Task.Delay(400, ct);

        bool ok = await ApplyWadPatchAsync(clientRoot, ct);

        // Confirm the game program is still there before declaring the repair complete.
        if (!File.Exists(ClientExe(clientRoot)))
            return (false, "Repair stopped: the game program is missing.");
        if (!ok)
            return (false, "Repair could not rewrite the game files. Open the logs for details.");

        return (true, "Repair finished. Press Play to start the game.");
    }

    /// <summary>
    /// Deletes the game the launcher downloaded, and nothing else: the path
    /// is refused unless it holds a client this launcher recognises.
    /// </summary>
    public async Task<(bool Ok, string Message)> UninstallGameAsync(string clientRoot)
    {
        string full;
        try
        {
            // Normalising first makes the checks below compare absolute paths, so a relative path
            // cannot slip past them.
            full = Path.GetFullPath(clientRoot);
        }
        catch
        {
            return (false, "That game folder path is not valid.");
        }

        string root = Path.GetPathRoot(full) ?? "";
        // A path equal to its drive root, such as C:\, is refused; both sides are trimmed of
        // trailing backslashes before comparing.
        if (string.IsNullOrEmpty(root) || string.Equals(full.TrimEnd('\\'), root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            return (false, "Refusing to delete a whole drive.");
        // Compared case-insensitively, so the source tree cannot be removed by naming it with
        // other casing.
        if (string.Equals(full.TrimEnd('\\'), Path.GetFullPath(RepoRoot).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            return (false, "That path is the Ixvabex project, not the game.");
        // The folder must hold the client executable under Bin, so an arbitrary folder is refused.
        if (!File.Exists(ClientExe(full)))
            return (false, "That folder is not the game, so nothing was deleted.");

        _log("Uninstall: closing the game.");
        KillClient();
        await Task.Delay(400);

        try
        {
            // Recursive delete on a worker thread; a failure part-way can leave some files removed
            // and is reported as an error.
            await Task.Run(() => Directory.Delete(full, recursive: true));
        }
        catch (Exception ex)
        {
            return (false, "Could not remove the game folder: " + ex.Message);
        }

        _log("Removed " + full);
        return (true, "The game folder was removed.");
    }

    /// <summary>
    /// Both names are killed because the client may be running under either exe.
    /// </summary>
    public void KillClient() { Kill(LaunchProcessName); Kill(ClientProcessName); }
    public void StopDirector() => Kill("Imlight.Director");

    /// <summary>Closes everything this launcher started.</summary>
    public void StopAll()
    {
        // Stops the client, then the login server, then the database.
        KillClient();
        StopDirector();
        Kill("Raven.Server");
    }

    private static void Kill(string processName)
    {
        // Kills every process with that name, not only those this launcher started, waiting up to
        // five seconds for each.
        foreach (Process p in Process.GetProcessesByName(processName))
        {
            try
            {
                p.Kill();
                p.WaitForExit(5000);
            }
            catch
            {
                // Already gone, or owned by another user.
            }
        }
    }

    /// <summary>
    /// Logs and returns false so a failure can be written as "ok || Fail(...)".
    /// </summary>
    private bool Fail(string message) { _log(message); return false; }

    /// <summary>Starts a program with no console window shown.</summary>
    private static void StartHidden(string exe, string workingDirectory)
    {
        var psi = new ProcessStartInfo(exe)
        {
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        // The returned process is not kept; later status comes from ports and process names.
        Process.Start(psi);
    }

    /// <summary>
    /// Hides any visible window owned by an already-running helper process.
    /// </summary>
    private static void HideProcessWindows(string processName)
    {
        // SW_HIDE for ShowWindow.
        const int SwHide = 0;
        foreach (Process p in Process.GetProcessesByName(processName))
        {
            try
            {
                // Refresh is needed for MainWindowHandle to reflect a window created after the
                // process object was obtained.
                p.Refresh();
                if (p.MainWindowHandle != IntPtr.Zero)
                    ShowWindow(p.MainWindowHandle, SwHide);
            }
            catch
            {
                // No window, or already exited.
            }
        }
    }

    private static async Task<bool> WaitPortAsync(int port, int seconds, CancellationToken ct)
    {
        // Checks first, then waits a second, so a port already open returns at once; cancellation
        // throws out of the delay.
        for (int i = 0; i < seconds; i++)
        {
            if (PortOpen(port))
                return true;
            await Task.Delay(1000, ct);
        }
        return false;
    }

    private static async Task<(int Code, List<string> Lines)> RunAsync(string file, string[] args, string workDir, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(file)
        {
            WorkingDirectory = workDir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (string a in args)
            psi.ArgumentList.Add(a);

        // Both streams add to one list under a lock, since the two handlers can run at the same
        // time on different threads.
        var lines = new List<string>();
        using var proc = new Process { StartInfo = psi };
        proc.OutputDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) lock (lines) lines.Add(e.Data!); };
        proc.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) lock (lines) lines.Add(e.Data!); };
        proc.Start();
        // Reading both streams asynchronously keeps the child from stalling on a full pipe.
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();
        try { await proc.WaitForExitAsync(ct); }
        catch (OperationCanceledException) { proc.Kill(entireProcessTree: true); throw; }
        // Lines holds non-blank output from both streams in arrival order; ExitCode is what
        // decides success.
        return (proc.ExitCode, lines);
    }

    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max];

    /// <summary>
    /// Locates the source tree by walking up from the exe, so it works whether
    /// the exe lives in source or is copied somewhere else.
    /// </summary>
    private static string FindRepoRoot()
    {
        // A root recorded in the launcher settings wins over the search.
        string? recorded = LauncherSettings.ReadRepoRoot();
        if (recorded is not null)
            return recorded;

        DirectoryInfo? dir = new(AppContext.BaseDirectory);
        while (dir is not null)
        {
            // The first ancestor holding both Game\Imlight and Launcher is taken, starting from
            // the exe's own folder.
            if (Directory.Exists(Path.Combine(dir.FullName, "Game", "Imlight"))
                && Directory.Exists(Path.Combine(dir.FullName, "Launcher")))
                return dir.FullName;
            dir = dir.Parent;
        }
        // With no match the current directory is returned, which RepoFound then reports as not
        // found.
        return Directory.GetCurrentDirectory();
    }
}
