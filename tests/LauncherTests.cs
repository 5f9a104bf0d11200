using Microsoft.AspNetCore.Builder;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The engine's state is one per process, as in a player: the tests run one at a time, each on a scene of its own,
// against the server stand-in serving a copy of the sample release.
public class LauncherTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("warhall").FullName;
    private readonly string _served;
    private readonly WebApplication _server;

    public LauncherTests()
    {
        _served = Path.Combine(_folder, "server");
        // Found by climbing four folders up from the test binary, so this path depends on the
        // build output layout.
        var release = Path.Combine(AppContext.BaseDirectory, "../../../../stubs/LauncherServer/release");
        // Files are copied one by one so that a test can edit or delete served files without
        // touching the release itself.
        foreach (var file in Directory.GetFiles(release, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Served(Path.GetRelativePath(release, file))));
            File.Copy(file, Served(Path.GetRelativePath(release, file)));
        }
        // The port matches Start's default database URL. The served config also points at it,
        // which test 772 relies on.
        _server = LauncherServer.Start(_served, 8106);
    }

    public void Dispose()
    {
        _server.StopAsync().Wait();
        // Cleared before the folder goes, so that Debug calls in a later test that builds no Scene
        // write only to the console, not into a deleted folder.
        Application.consoleLogPath = null;
        Directory.Delete(_folder, true);
    }

    private string Served(string path) => Path.Combine(_served, path);

    /// <summary>
    /// Every scene uses the same player folder, so a second Start within one test finds whatever
    /// the first one installed.
    /// </summary>
    private Scene Start(bool mac = false, string databaseURL = "http://127.0.0.1:8106/") => new Scene(Path.Combine(_folder, "player"), mac, databaseURL);

    /// <summary>
    /// Checks done before each frame. The 5 ms sleep gives thread-pool requests time to finish and
    /// post their completion. After 20 seconds the test fails with "timed out".
    /// </summary>
    private static void RunUntil(Func<bool> done)
    {
        for (var end = DateTime.UtcNow.AddSeconds(20); !done(); Thread.Sleep(5))
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            PlayerLoop.Frame();
        }
    }

    private string Uploaded(string pattern)
    {
        string text = null;
        // The uploads folder exists only after a first upload. The Length check rejects both a
        // missing match (null) and a file read before its bytes were written.
        RunUntil(() => Directory.Exists(Served("uploads")) && (text = Directory.GetFiles(Served("uploads"), pattern).Select(File.ReadAllText).FirstOrDefault()) is { Length: > 0 });
        return text;
    }

    /// <summary>
    /// Checks activeSelf, not activeInHierarchy, so a button counts as shown even under an inactive
    /// parent.
    /// </summary>
    private static bool Shown(Component component) => component.gameObject.activeSelf;

    [Fact]
    public void StartUp_FallsBackToDefaultConfig_AndShowsTheLauncherVersion()
    {
        File.Delete(Served("WARHALLLAUNCHER/106.json"));
        var scene = Start();
        RunUntil(() => Shown(scene.launcher._play));
        // The label comes from the launcher_version.json that Scene copied, not from the server.
        Assert.Equal("1.06", scene.launcher._versionLabel.text);
        Assert.Contains("1.00", File.ReadAllText(scene.gameRoot + "/Warhall_Data/version.json"));
    }

    [Fact]
    public void StartUp_NullConfigFallsBack_AndNoLauncherVersionFileShows100()
    {
        File.WriteAllText(Served("WARHALLLAUNCHER/106.json"), "null");
        var scene = Start();
        // Deleted after the constructor has run Awake but before any frame. The launcher's later
        // read finds no file, so the label must fall back to 1.00.
        File.Delete(Application.dataPath + "/launcher_version.json");
        RunUntil(() => Shown(scene.launcher._play));
        Assert.Equal("1.00", scene.launcher._versionLabel.text);
    }

    [Fact]
    public void StartUp_ShowsServerUnreachable_WhenTheDatabaseIsOffline_OrItsConfigIsUnreadable()
    {
        // Nothing listens on port 1, so the connection is refused and the stub's error text
        // reaches the log.
        var scene = Start(databaseURL: "http://127.0.0.1:1/");
        RunUntil(() => scene.launcher._feedbackText.text == "Server unreachable");
        Assert.Contains("Error While Sending: Cannot connect", File.ReadAllText(Application.consoleLogPath));

        // A config that is not JSON gives the same message as an offline database.
        File.WriteAllText(Served("WARHALLLAUNCHER/106.json"), "not a configuration");
        scene = Start();
        RunUntil(() => scene.launcher._feedbackText.text == "Server unreachable");
    }

    [Fact]
    public void UpdateDownloadsMissingAndChangedFiles_ThenASecondStartShowsPlayAtOnce()
    {
        var scene = Start();
        Directory.CreateDirectory(scene.gameRoot + "/Warhall_Data");
        // Differs from the served file, so it must be replaced.
        File.WriteAllText(scene.gameRoot + "/Warhall.exe", "an older build");
        File.Copy(Served("Windows/game/Warhall_Data/level0.txt"), scene.gameRoot + "/Warhall_Data/level0.txt");
        var unchanged = new DateTime(2020, 1, 1);
        // The served copy with an old timestamp: if the timestamp survives, the file was judged
        // current and not rewritten.
        File.SetLastWriteTime(scene.gameRoot + "/Warhall_Data/level0.txt", unchanged);
        RunUntil(() => Shown(scene.launcher._play));
        Assert.Equal(File.ReadAllText(Served("Windows/game/Warhall.exe")), File.ReadAllText(scene.gameRoot + "/Warhall.exe"));
        Assert.Equal(unchanged, File.GetLastWriteTime(scene.gameRoot + "/Warhall_Data/level0.txt"));
        Assert.Equal(0.5f, scene.launcher._totalProgressBar.value);
        Assert.Contains("1.01", File.ReadAllText(scene.gameRoot + "/Warhall_Data/version.json"));

        scene = Start();
        RunUntil(() => Shown(scene.launcher._play));
        // On the second start everything is current, so no download moves the bar off 0.
        Assert.Equal(0f, scene.launcher._totalProgressBar.value);
    }

    [Fact]
    public void UpdateCheck_StopsUnderMaintenance_AndWhenTheServerIsUnreachable()
    {
        File.WriteAllText(Served("WARHALLLAUNCHER/106/version.json"), "{\"Version\":\"U\"}");
        var scene = Start();
        RunUntil(() => scene.launcher._feedbackText.text == "Under maintenance. We will be back soon.");
        // No game folder is created, showing the update stops before any download.
        Assert.False(Directory.Exists(scene.gameRoot + "/Warhall_Data"));

        File.WriteAllText(Served("WARHALLLAUNCHER/106/version.json"), "{\"Version\":\"1.01\"}");
        // Replace matches exact text, so it depends on the served config spelling the DatURL key
        // and spacing as written here. The database stays reachable while the file host does not.
        File.WriteAllText(Served("WARHALLLAUNCHER/106.json"), File.ReadAllText(Served("WARHALLLAUNCHER/106.json")).Replace("\"DatURL\": \"http://127.0.0.1:8106", "\"DatURL\": \"http://127.0.0.1:1"));
        scene = Start();
        RunUntil(() => scene.launcher._feedbackText.text == "Server unreachable");
        Assert.False(Shown(scene.launcher._play));
    }

    [Fact]
    public void AWrongFileShowsRetry_AndRetryAfterTheServerIsMendedShowsPlay()
    {
        var good = File.ReadAllText(Served("Windows/game/Warhall.exe"));
        // Changing the served bytes makes the downloaded file count as wrong, so Retry is shown
        // instead of Play.
        File.WriteAllText(Served("Windows/game/Warhall.exe"), "a broken upload");
        var scene = Start();
        RunUntil(() => Shown(scene.launcher._retry));
        Assert.False(Shown(scene.launcher._play));

        File.WriteAllText(Served("Windows/game/Warhall.exe"), good);
        // Click acts only because Retry is shown. It calls RetryDownload at once on this thread.
        scene.Click("retry");
        RunUntil(() => Shown(scene.launcher._play));
        Assert.Equal(good, File.ReadAllText(scene.gameRoot + "/Warhall.exe"));
    }

    [Fact]
    public void Download_ClearsAFolderWhereAFileGoes_AndAFileWhereAFolderGoes()
    {
        var scene = Start();
        Directory.CreateDirectory(scene.gameRoot + "/Warhall.exe");
        File.WriteAllText(scene.gameRoot + "/Warhall_Data", "in the way");
        RunUntil(() => Shown(scene.launcher._play));
        Assert.Equal(File.ReadAllText(Served("Windows/game/Warhall.exe")), File.ReadAllText(scene.gameRoot + "/Warhall.exe"));
        Assert.True(File.Exists(scene.gameRoot + "/Warhall_Data/level0.txt"));

        // A game file held open by the running game can't be replaced: the download fails and nothing else is lost.
        File.Delete(scene.gameRoot + "/Warhall_Data/version.json");
        File.WriteAllText(scene.gameRoot + "/Warhall.exe", "the running build");
        // Opened for reading only. It is disposed before the checks, so the folder can be deleted
        // in Dispose.
        using (new FileStream(scene.gameRoot + "/Warhall.exe", FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            scene = Start();
            RunUntil(() => Shown(scene.launcher._retry));
        }
        Assert.True(File.Exists(scene.gameRoot + "/Warhall_Data/level0.txt"));
        Assert.True(File.Exists(Application.dataPath + "/launcher_version.json"));
    }

    [Fact]
    public void PlayStartsTheInstalledGameAndQuits_OnAMacPlayer()
    {
        var scene = Start(mac: true);
        var game = scene.gameRoot + "/Warhall.app/Contents/MacOS/Warhall";
        // Also waits for the executable bit set on the Mac binary. File.GetUnixFileMode is not
        // supported on Windows, so this test needs a Unix host.
        RunUntil(() => Shown(scene.launcher._play) && File.GetUnixFileMode(game).HasFlag(UnixFileMode.UserExecute));
        scene.Click("play");
        // Click runs LaunchGame synchronously, not through PlayerLoop.Post, so the text and the
        // quitting flag can be checked at once.
        Assert.Equal("Starting...", scene.launcher._feedbackText.text);
        Assert.True(PlayerLoop.quitting);
        // Frames keep running after quitting is set; only the appearance of this log ends the
        // wait.
        RunUntil(() => File.Exists(_folder + "/player/Library/Logs/Lorsalix/Warhall/Player.log"));
    }

    [Fact]
    public void CleanInstallClearsSavedDataAndCache_AndDownloadsEveryFileAgain()
    {
        var scene = Start();
        RunUntil(() => Shown(scene.launcher._play));
        // Siblings of the launcher's own data folder: the game's saved data and its Unity cache.
        var saved = Application.persistentDataPath + "/../Warhall";
        var cache = Application.persistentDataPath + "/../../Unity/Lorsalix_Warhall";
        Directory.CreateDirectory(saved + "/Screenshots");
        File.WriteAllText(saved + "/gamesave.save", "level 3");
        File.WriteAllText(saved + "/settings.ini", "");
        Directory.CreateDirectory(cache + "/Shaders");
        var installed = new DateTime(2020, 1, 1);
        // An old timestamp that a reinstall must overwrite.
        File.SetLastWriteTime(scene.gameRoot + "/Warhall.exe", installed);
        scene.Click("clean");
        RunUntil(() => Shown(scene.launcher._play));
        // Screenshots and settings.ini are removed, gamesave.save is kept, and cleaninstall.conf
        // is added.
        Assert.Equal(new[] { "cleaninstall.conf", "gamesave.save" }, Directory.GetFileSystemEntries(saved).Select(Path.GetFileName).Order());
        Assert.Empty(Directory.GetFileSystemEntries(cache));
        Assert.NotEqual(installed, File.GetLastWriteTime(scene.gameRoot + "/Warhall.exe"));
    }

    [Fact]
    public void CleanInstall_WithoutSavedData_LogsItAndReinstalls_AndClearsTheMacCache()
    {
        var scene = Start(mac: true);
        RunUntil(() => Shown(scene.launcher._play));
        var cache = _folder + "/player/Library/Caches/com.Lorsalix.Warhall";
        File.WriteAllText(Directory.CreateDirectory(cache).FullName + "/shaders.bin", "");
        scene.Click("clean");
        RunUntil(() => Shown(scene.launcher._play));
        // On this Mac player no saved-data folder exists, so the deletion error is logged and the
        // reinstall still goes on.
        Assert.Contains("Error deleting " + Application.persistentDataPath + "/../Warhall", File.ReadAllText(Application.consoleLogPath));
        Assert.Empty(Directory.GetFileSystemEntries(cache));
    }

    [Fact]
    public void TheAnnouncementImageFitsItsPanel_AndALinkShowsSeeMore()
    {
        var launcher = Start().launcher;
        RunUntil(() => launcher._seeMoreButton.activeSelf);
        Assert.True(Shown(launcher._announcementImage));
        // The width comes from the PNG header, which is all the WWW stub reads.
        Assert.Equal(400, launcher._announcementImage.sprite.texture.width);
        // The panel starts at 600 by 600 in Scene. Its width stays and its height follows the
        // image's proportions.
        Assert.Equal(new Vector2(600, 300), launcher._announcementImage.transform.parent.GetComponent<RectTransform>().sizeDelta);
    }

    [Fact]
    public void Announcement_WithoutTheImageShowsTheVideo_AndWithoutALinkNoSeeMore()
    {
        File.Delete(Served("media/announcement.png"));
        // Removes the link text, leaving the announcement with an empty link.
        File.WriteAllText(Served("WARHALLLAUNCHER/106.json"), File.ReadAllText(Served("WARHALLLAUNCHER/106.json")).Replace("https://warhall.example/news", ""));
        var launcher = Start().launcher;
        RunUntil(() => launcher._announcmentVideo.activeSelf);
        Assert.Equal("http://127.0.0.1:8106/media/announcement.mp4", launcher._announcmentVideo.GetComponent<VideoPlayer>().url);
        // From the 1280 by 720 RenderTexture set in Scene: 600 × 720 / 1280 = 337.5, stored as
        // 337.
        Assert.Equal(new Vector2(600, 337), launcher._announcementImage.transform.parent.GetComponent<RectTransform>().sizeDelta);
        Assert.False(launcher._seeMoreButton.activeSelf);
    }

    [Fact]
    public void SeeMoreOpensTheLink()
    {
        var scene = Start();
        RunUntil(() => scene.launcher._seeMoreButton.activeSelf);
        scene.Click("more");
        // The OpenURL stub logs the URL instead of opening a browser.
        Assert.Contains("OpenURL: https://warhall.example/news", File.ReadAllText(Application.consoleLogPath));
    }

    [Fact]
    public void TheBugReportUploadsTextPlatformAndLogs_SkippingAMissingGameLog()
    {
        var scene = Start();
        RunUntil(() => Shown(scene.launcher._play));
        scene.Click("report The map does not load");
        var report = Uploaded("*_LAUNCHER.txt");
        // The report text, two newlines, then the platform name.
        Assert.StartsWith("The map does not load" + Environment.NewLine + Environment.NewLine + "WindowsPlayer", report);
        Assert.Contains("Could not get filestream for Player.log", report);
        // No game log exists yet, so no game-log upload is made.
        Assert.Empty(Directory.GetFiles(Served("uploads"), "*_WH.txt"));

        // Where the game's log sits on the Windows layout, next to the launcher's own data folder.
        File.WriteAllText(Directory.CreateDirectory(_folder + "/player/AppData/LocalLow/Lorsalix/Warhall").FullName + "/Player.log", "the game's log");
        scene.Click("report Again");
        // The platform name is followed directly by the log's contents.
        Assert.EndsWith("WindowsPlayerthe game's log", Uploaded("*_WH.txt"));
    }

    [Fact]
    public void SliderValueShownAsPercent()
    {
        // No Scene is built here, so the loop is emptied by hand.
        PlayerLoop.Reset();
        var slider = new GameObject("Slider").AddComponent<Slider>();
        var percent = new GameObject("Percent").AddComponent<SliderValueToText>();
        // Assigned after AddComponent has already run Awake, so the text can only be written by
        // Start or Update during the frame.
        percent._slider = slider;
        slider.value = 0.42f;
        PlayerLoop.Frame();
        Assert.Equal("42%", percent.GetComponent<Text>().text);
    }
}
