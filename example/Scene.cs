// The launcher's scene, built as the engine would load it: its objects, their components and LauncherUI's
// fields, with Application's paths laid out under one folder as a Windows player (default) or a Mac player has them.
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

public class Scene
{
    public readonly LauncherUI launcher;
    public readonly Text totalPercent;
    public readonly Text filePercent;
    /// <summary>Where the game is installed: Application.dataPath + "/../..".</summary>
    public readonly string gameRoot;

    public Scene(string folder, bool mac, string databaseURL)
    {
        // GameObject's constructor registers each object with the loop, so objects left from an
        // earlier scene would keep running.
        PlayerLoop.Reset();
        folder = Path.GetFullPath(folder);
        gameRoot = Path.Combine(folder, mac ? "Applications" : "Warhall");
        SystemInfo.operatingSystem = mac ? "Mac OS X 14.5.0" : "Windows 11 (10.0.22631) 64bit";
        Application.platform = mac ? RuntimePlatform.OSXPlayer : RuntimePlatform.WindowsPlayer;
        // With folder "player" on Windows this is player/Warhall/Launcher/WarhallLauncher_Data, so
        // "/../.." leads back to gameRoot. On a Mac,
        // player/Applications/WarhallLauncher.app/Contents does the same.
        Application.dataPath = gameRoot + (mac ? "/WarhallLauncher.app/Contents" : "/Launcher/WarhallLauncher_Data");
        Application.persistentDataPath = folder + (mac ? "/Library/Application Support" : "/AppData/LocalLow") + "/Lorsalix/WarhallLauncher";
        Application.consoleLogPath = (mac ? folder + "/Library/Logs/Lorsalix/WarhallLauncher" : Application.persistentDataPath) + "/Player.log";
        Directory.CreateDirectory(Application.dataPath);
        Directory.CreateDirectory(Application.persistentDataPath);
        Directory.CreateDirectory(Path.GetDirectoryName(Application.consoleLogPath));
        // The launcher's own version file ships with it, where StartControl reads it.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Assets/launcher_version.json"), Application.dataPath + (mac ? "/../" : "/") + "launcher_version.json", true);

        var ui = new GameObject("LauncherUI");
        // Kept inactive while its fields are set. AddComponent on an active object runs Awake at
        // once, before the fields are filled.
        ui.SetActive(false);
        launcher = ui.AddComponent<LauncherUI>();
        launcher._databaseURL = databaseURL;
        launcher._feedbackText = Add<Text>("Feedback");
        launcher._versionLabel = Add<Text>("Version");
        launcher._bugReportText = Add<Text>("BugReport");
        launcher._play = Add<Button>("Play", false);
        launcher._retry = Add<Button>("Retry", false);
        launcher._seeMoreButton = Add<Button>("SeeMore", false).gameObject;
        var panel = new GameObject("AnnouncementPanel");
        // This is only the starting size. The tests expect the launcher to change it, to 600×300
        // or 600×337.
        panel.GetComponent<RectTransform>().sizeDelta = new Vector2(600, 600);
        launcher._announcementImage = Add<Image>("AnnouncementImage", false, panel);
        var video = Add<VideoPlayer>("AnnouncementVideo", false, panel);
        // 600 × 720 / 1280 = 337.5, which matches the 600×337 panel the tests expect when the
        // video shows.
        video.targetTexture = new RenderTexture(1280, 720, 24);
        launcher._announcmentVideo = video.gameObject;
        launcher._downloadUI = new GameObject("DownloadUI");
        launcher._downloadUI.SetActive(false);
        // Active, but under the hidden DownloadUI, so the loop skips these until the download UI
        // shows.
        launcher._totalProgressBar = Add<Slider>("TotalProgress", true, launcher._downloadUI);
        launcher._fileProgressBar = Add<Slider>("FileProgress", true, launcher._downloadUI);
        totalPercent = Percent(launcher._totalProgressBar);
        filePercent = Percent(launcher._fileProgressBar);
        // The scene is loaded: LauncherUI's Awake runs.
        ui.SetActive(true);
    }

    /// <summary>
    /// The parent is set before AddComponent, so a component under an inactive parent is not woken
    /// here.
    /// </summary>
    private static T Add<T>(string name, bool active = true, GameObject parent = null) where T : Component
    {
        var gameObject = new GameObject(name);
        gameObject.SetActive(active);
        gameObject.transform.parent = parent?.transform;
        return gameObject.AddComponent<T>();
    }

    private static Text Percent(Slider slider)
    {
        var percent = Add<SliderValueToText>(slider.gameObject.name + "Percent", true, slider.gameObject);
        percent._slider = slider;
        return percent.GetComponent<Text>();
    }

    /// <summary>A typed line clicks a button: play, retry, clean, more, or report with the text of the report box.
    /// A button that is not shown does nothing.</summary>
    public void Click(string line)
    {
        // Split into at most two parts, so a report keeps its spaces. An empty line matches no
        // case.
        var words = line.Trim().Split(' ', 2);
        switch (words[0])
        {
            case "play": if (launcher._play.gameObject.activeSelf) launcher.LaunchGame(); break;
            case "retry": if (launcher._retry.gameObject.activeSelf) launcher.RetryDownload(); break;
            case "more": if (launcher._seeMoreButton.activeSelf) launcher.ClickedButtonSeeMore(); break;
            case "clean": launcher.CleanInstall(); break;
            case "report":
                launcher._bugReportText.text = words.Length > 1 ? words[1] : "";
                launcher.ClickedBugReport();
                break;
        }
    }
}
