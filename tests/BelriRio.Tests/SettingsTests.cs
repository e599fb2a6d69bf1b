namespace BelriRio.Tests;

public class SettingsTests
{
    [Fact]
    public void LoadTakesTheServerFileAndSaveKeepsTheGearSettings()
    {
        // launcher.json lives under the local application data folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", StandIns.TempDir());

        // With no launcher.json saved yet, the host comes from the server file and points at this
        // machine.
        LauncherSettings settings = LauncherSettings.Load();
        Assert.Equal("127.0.0.1", settings.ServerHost);
        Assert.True(settings.IsLocalServer());

        settings.ServerHost = "play.example.org";
        settings.AccountPort = 13001;
        settings.Resolution = "1920x1080";
        settings.Save();
        LauncherSettings again = LauncherSettings.Load();

        // The second Load must read back what Save wrote, not the server file.
        Assert.Equal(("play.example.org", 13001, "1920x1080"), (again.ResolvedHost(), again.ResolvedAccountPort(), again.Resolution));
        Assert.False(again.IsLocalServer());
    }
}
