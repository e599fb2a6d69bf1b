using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;

namespace BelriRio;

public sealed class LauncherSettings
{
    public const string OfficialClientRoot = @"C:\ProgramData\KingsIsle Entertainment\Wizard101(EN)";
    public const int DefaultLoginPort = 12000;
    public const int DefaultAccountPort = 12001;

    private const string ClientRelativeExe = @"Bin\WizardGraphicalClient.exe";

    public static string DefaultClientRoot => ClientInstaller.DefaultRoot;

    // Empty means "ask server.json".
    public string ServerHost { get; set; } = "";
    public int LoginPort { get; set; } = DefaultLoginPort;
    public int AccountPort { get; set; } = DefaultAccountPort;
    public string ClientRoot { get; set; } = DefaultClientRoot;
    public string Username { get; set; } = "";
    public bool RememberUsername { get; set; } = true;

    public string SessionUser { get; set; } = "";
    public string SessionSecret { get; set; } = "";
    public bool AutoLogin { get; set; } = true;
    public string Resolution { get; set; } = "1280x720";
    public string Language { get; set; } = "en-US";
    public bool SoundOn { get; set; } = true;
    public int MusicVolume { get; set; } = 75;
    public int SfxVolume { get; set; } = 75;
    public int VoiceVolume { get; set; } = 75;
    public bool Fullscreen { get; set; }

    public bool ApplyWadPatch { get; set; } = true;

    public bool RebuildServer { get; set; }

    public bool SetupComplete { get; set; }

    public static LauncherSettings Load()
    {
        LauncherSettings settings;
        try
        {
            settings =
                !File.Exists(FilePath)
                    ? new LauncherSettings()
                    : JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(FilePath)) ?? new LauncherSettings();
        }
        catch
        {
            settings = new LauncherSettings();
        }

        ApplyServerFile(settings);
        // ClientRoot may have been edited by hand to an invalid path.
        if (!HasClient(settings.ClientRoot))
        {
            var found = FindClientRoot();
            if (found != null)
            {
                settings.ClientRoot = found;
            }
        }

        return settings;
    }

    // A folder qualifies when it holds the graphical client executable.
    public static bool HasClient(string root) =>
        !string.IsNullOrWhiteSpace(root)
        && File.Exists(Path.Combine(root, ClientRelativeExe));

    // Nobody knows where the operator unpacked the release, so search every
    // convention that exists instead of asking.
    public static string? FindClientRoot()
    {
        var launcherDir = AppContext.BaseDirectory;
        var appData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Ixvabex");

        return new List<string>
            {
                Path.Combine(launcherDir, "Client"),
                Path.GetFullPath(Path.Combine(launcherDir, "..")),
                Path.GetFullPath(Path.Combine(launcherDir, "..", "Client")),
                appData,
                Path.Combine(appData, "Client"),
                DefaultClientRoot,
                OfficialClientRoot,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    "KingsIsle Entertainment", "Wizard101"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    "KingsIsle Entertainment", "Wizard101"),
            }.FirstOrDefault(HasClient);
    }

    // Address the client is pointed at: explicit setting wins, otherwise the
    // server file supplies the host.
    public string ResolvedHost()
    {
        if (!string.IsNullOrWhiteSpace(ServerHost))
        {
            return ServerHost.Trim();
        }

        return ReadServerFile()?.Host is { Length: > 0 } h ? h : "127.0.0.1";
    }

    public int ResolvedLoginPort() =>
        LoginPort > 0 ? LoginPort : DefaultLoginPort;

    public int ResolvedAccountPort() =>
        AccountPort > 0 ? AccountPort : DefaultAccountPort;

    public bool IsLocalServer()
    {
        var host = ResolvedHost();
        return host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
               || (IPAddress.TryParse(host, out var ip) && IPAddress.IsLoopback(ip));
    }

    private static void ApplyServerFile(LauncherSettings settings)
    {
        var server = ReadServerFile();
        if (server == null)
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(settings.ServerHost) && !string.IsNullOrWhiteSpace(server.Host))
        {
            settings.ServerHost = server.Host;
        }
        if (settings.LoginPort == DefaultLoginPort && server.LoginPort > 0)
        {
            settings.LoginPort = server.LoginPort;
        }
        if (settings.AccountPort == DefaultAccountPort && server.AccountPort > 0)
        {
            settings.AccountPort = server.AccountPort;
        }
    }

    private static ServerFile? ReadServerFile()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "server.json");
            return File.Exists(path)
                ? JsonSerializer.Deserialize<ServerFile>(
                    File.ReadAllText(path),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                : null;
        }
        catch
        {
            return null;
        }
    }

    // The source root lives in server.json.
    public static string? ReadRepoRoot()
    {
        var root = ReadServerFile()?.RepoRoot;
        return root is { Length: > 0 } && Directory.Exists(root) ? root : null;
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, s_json));
        }
        catch
        {
        }
    }

    private static readonly JsonSerializerOptions s_json = new() { WriteIndented = true };

    private static string FilePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Ixvabex",
            "launcher.json");

    // Read best effort from the launcher's directory.
    private sealed class ServerFile
    {
        public string RepoRoot { get; set; } = "";
        public string Host { get; set; } = "";
        public int LoginPort { get; set; }
        public int AccountPort { get; set; }
    }
}
