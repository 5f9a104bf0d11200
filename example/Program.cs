// The start: builds the launcher's scene, runs the player loop until Application.Quit, prints what a person
// would see whenever it changes, and turns typed lines into clicks.
// Usage: Example <folder> [--mac] [database URL, default http://127.0.0.1:8106/]
using UnityEngine;

var mac = args.Contains("--mac");
// "--mac" may stand anywhere. The folder is the first other argument, and without one rest[0]
// throws.
var rest = args.Where(a => a != "--mac").ToArray();
var scene = new Scene(rest[0], mac, rest.Length > 1 ? rest[1] : "http://127.0.0.1:8106/");
Console.WriteLine("Type: play, retry, clean, more, report <text>");
new Thread(() =>
{
    for (string line; (line = Console.ReadLine()) != null;)
    {
        // The for loop declares line once for every turn, so each posted click needs its own copy.
        var typed = line;
        // Posted, so that the click runs on the loop's thread like all other script code.
        PlayerLoop.Post(() => scene.Click(typed));
    }
}) { IsBackground = true }.Start();

string seen = null;
while (!PlayerLoop.quitting)
{
    PlayerLoop.Frame();
    var now = Seen();
    if (now != seen) Console.WriteLine("> " + (seen = now));
    Thread.Sleep(16);
}

string Seen()
{
    var launcher = scene.launcher;
    var parts = new List<string>();
    if (launcher._feedbackText.gameObject.activeSelf && launcher._feedbackText.text != "") parts.Add(launcher._feedbackText.text);
    parts.Add("version " + launcher._versionLabel.text);
    if (launcher._downloadUI.activeSelf) parts.Add("total " + scene.totalPercent.text + ", file " + scene.filePercent.text);
    foreach (var (label, shown) in new[] { ("[Play]", launcher._play.gameObject), ("[Retry]", launcher._retry.gameObject),
        ("[See more]", launcher._seeMoreButton), ("image", launcher._announcementImage.gameObject), ("video", launcher._announcmentVideo) })
        if (shown.activeSelf) parts.Add(label);
    return string.Join(" | ", parts);
}
