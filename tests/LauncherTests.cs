using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The engine's state is one per process, as in a player: the tests run one at a time, each on a scene of its own.
public class LauncherTests
{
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
