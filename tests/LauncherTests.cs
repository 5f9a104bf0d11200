using Microsoft.AspNetCore.Builder;
using UnityEngine;
using UnityEngine.UI;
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
        var release = Path.Combine(AppContext.BaseDirectory, "../../../../stubs/LauncherServer/release");
        foreach (var file in Directory.GetFiles(release, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Served(Path.GetRelativePath(release, file))));
            File.Copy(file, Served(Path.GetRelativePath(release, file)));
        }
        _server = LauncherServer.Start(_served, 8106);
    }

    public void Dispose()
    {
        _server.StopAsync().Wait();
        Application.consoleLogPath = null;
        Directory.Delete(_folder, true);
    }

    private string Served(string path) => Path.Combine(_served, path);

    private Scene Start(bool mac = false) => new Scene(Path.Combine(_folder, "player"), mac, "http://127.0.0.1:8106/");

    private static void RunUntil(Func<bool> done)
    {
        for (var end = DateTime.UtcNow.AddSeconds(20); !done(); Thread.Sleep(5))
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            PlayerLoop.Frame();
        }
    }

    private static bool Shown(Component component) => component.gameObject.activeSelf;

    [Fact]
    public void J1_StartUp_FallsBackToDefaultConfig_AndShowsTheLauncherVersion()
    {
        File.Delete(Served("WARHALLLAUNCHER/106.json"));
        var scene = Start();
        RunUntil(() => Shown(scene.launcher._play));
        Assert.Equal("1.06", scene.launcher._versionLabel.text);
        Assert.Contains("1.00", File.ReadAllText(scene.gameRoot + "/Warhall_Data/version.json"));
    }

    [Fact]
    public void StartUp_NullConfigFallsBack_AndNoLauncherVersionFileShows100()
    {
        File.WriteAllText(Served("WARHALLLAUNCHER/106.json"), "null");
        var scene = Start();
        File.Delete(Application.dataPath + "/launcher_version.json");
        RunUntil(() => Shown(scene.launcher._play));
        Assert.Equal("1.00", scene.launcher._versionLabel.text);
    }

    [Fact]
    public void J9_SliderValueShownAsPercent()
    {
        PlayerLoop.Reset();
        var slider = new GameObject("Slider").AddComponent<Slider>();
        var percent = new GameObject("Percent").AddComponent<SliderValueToText>();
        percent._slider = slider;
        slider.value = 0.42f;
        PlayerLoop.Frame();
        Assert.Equal("42%", percent.GetComponent<Text>().text);
    }
}
