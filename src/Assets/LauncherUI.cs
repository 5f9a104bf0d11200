/*
 * Fetches a launcher configuration record from a database URL, falling back to a DEFAULT record,
 * and keeps it in cachedFireBaseData for every later step. StartControl then works out per-OS
 * install paths and reads the local version files. After that it starts the announcement media
 * load and CheckForUpdates. CheckForUpdates compares the server game version with the local one
 * and walks a server list of hash and file pairs, downloading each file whose SHA-1 is missing or
 * different, before writing the new version file and showing Play or Retry. _error, _coroutine, OS
 * and _warhallPath are shared between these coroutines and the button handlers, so StartControl
 * must run before any button is used.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using UnityEngine.Networking;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.IO;
using System.Collections.Generic;
using FullSerializer;
using System.Security.Cryptography;

/// <summary>
/// Configuration filled by JsonUtility from the fetched record, so field names must match the JSON
/// keys exactly. Its strings are concatenated as-is into URLs and file paths, so slashes must
/// already be part of the values where the code adds none.
/// </summary>
public class WarhallData
{
    public string Game;
    public string ConditionalPathing;
    public string Image;
    public string Video;
    public string MediaUrl;
    public string Link;
    public string Server;
    public string DatURL;
    public string VersionHashesFile;
    public string VersionHashesPath;
    public string VersionLauncherFile;
    public string VersionWarhallFile;
}

/// <summary>
/// Makes a UnityWebRequestAsyncOperation usable with await: the compiler checks IsCompleted,
/// otherwise hands its continuation to OnCompleted, and the completed event resumes it.
/// </summary>
public class UnityWebRequestAwaiter : INotifyCompletion
{
    private UnityWebRequestAsyncOperation asyncOp;
    private Action continuation;

    public UnityWebRequestAwaiter(UnityWebRequestAsyncOperation asyncOp)
    {
        this.asyncOp = asyncOp;
        // Subscribing in the constructor means the continuation stored later is invoked when the
        // operation raises completed.
        asyncOp.completed += OnRequestCompleted;
    }

    public bool IsCompleted { get { return asyncOp.isDone; } }

    /// <summary>
    /// Returns nothing; callers read the result, error and text from the request object itself
    /// after the await.
    /// </summary>
    public void GetResult() { }

    public void OnCompleted(Action continuation)
    {
        this.continuation = continuation;
    }

    private void OnRequestCompleted(AsyncOperation obj)
    {
        continuation();
    }
}

public static class ExtensionMethods
{
    /// <summary>
    /// This extension is what lets `await uwr.SendWebRequest()` compile in the async methods below.
    /// </summary>
    public static UnityWebRequestAwaiter GetAwaiter(this UnityWebRequestAsyncOperation asyncOp)
    {
        return new UnityWebRequestAwaiter(asyncOp);
    }
}

public class LauncherUI : MonoBehaviour
{
    /// <summary>
    /// Overwritten in Awake from _databaseURL, so this initializer only matters if Awake never
    /// runs.
    /// </summary>
    private string Warhall_URL = "https://launcher-db.example/WARHALLLAUNCHER/106";

    private const string WARHALL = "WARHALLLAUNCHER";
    private const string VERSION = "106";

    private string WARHALL_URL_DEFAULT = "https://launcher-db.example/WARHALLLAUNCHER/DEFAULT";

    private const string FIREBASE_DB = "https://launcher-db.example/";

    /// <summary>
    /// Public so it can be set in the Inspector; Awake builds both record URLs from it.
    /// </summary>
    public string _databaseURL = FIREBASE_DB;

    /// <summary>
    /// One SHA1 instance reused by every GetHashSha1 call.
    /// </summary>
    private SHA1 _Sha1 = SHA1.Create();
    private WarhallData cachedFireBaseData;
    /// <summary>
    /// Server version record read in CheckForUpdates; _currentGameData is the local one, or "0.00"
    /// when no local version file exists.
    /// </summary>
    private GameData _latestGameData;
    private GameData _currentGameData;
    private GameData _currentLauncherData;
    public Button _play;
    public Button _retry;
    public Text _feedbackText;
    public Image _announcementImage;
    public GameObject _announcmentVideo;
    public Text _versionLabel;
    /// <summary>
    /// Set when a file download or hash check fails; it ends the CheckDownloadMsg polling and the
    /// download loop, and RetryDownload and CleanInstall reset it.
    /// </summary>
    private bool _error;
    /// <summary>
    /// A float so readyFiles / _allFiles is a float division for the progress bar.
    /// </summary>
    private float _allFiles;
    /// <summary>
    /// Used as a path segment in the hash-list and file URLs; stays null when the OS string matches
    /// none of the four checks.
    /// </summary>
    private string OS;
    private Coroutine _coroutine;
    /// <summary>
    /// Path of the game data folder relative to Application.dataPath, ending in a slash; null on
    /// iOS and Android, where concatenation then treats it as empty.
    /// </summary>
    private string _warhallPath;

    public Slider _totalProgressBar;
    public Slider _fileProgressBar;
    public GameObject _downloadUI;

    public Text _bugReportText;

    public GameObject _seeMoreButton;

    /// <summary>
    /// async void, so any exception must be caught here; the try block turns it into "Server
    /// unreachable".
    /// </summary>
    private async void Awake()
    {
        // For example, a _databaseURL ending in a slash gives _databaseURL +
        // "WARHALLLAUNCHER/106".
        Warhall_URL = _databaseURL + WARHALL + "/" + VERSION;
        WARHALL_URL_DEFAULT = _databaseURL + WARHALL + "/DEFAULT";
        try
        {
            // Appending ".json" asks the database for the record as JSON.
            using (UnityWebRequest uwr = UnityWebRequest.Get(Warhall_URL + ".json"))
            {
                uwr.timeout = 30;
                await uwr.SendWebRequest();
                // A body of "null" means no record exists under this key, and it is handled like a
                // failed request.
                if (uwr.downloadHandler.text == "null" || uwr.result != UnityWebRequest.Result.Success)
                {
                    using (UnityWebRequest uwr_default = UnityWebRequest.Get(WARHALL_URL_DEFAULT + ".json"))
                    {
                        await uwr_default.SendWebRequest();
                        if (uwr_default.downloadHandler.text == "null" || uwr_default.result != UnityWebRequest.Result.Success)
                        {
                            _feedbackText.text = "Server unreachable";
                            UnityEngine.Debug.Log("Error While Sending: " + uwr_default.error);
                        }
                        else
                        {
                            // Switching to the DEFAULT URL makes CheckForUpdates read its version
                            // file from the DEFAULT record too.
                            Warhall_URL = WARHALL_URL_DEFAULT;
                            cachedFireBaseData = JsonUtility.FromJson<WarhallData>(uwr_default.downloadHandler.text);
                            StartControl();
                        }
                    }
                }
                else
                {
                    cachedFireBaseData = JsonUtility.FromJson<WarhallData>(uwr.downloadHandler.text);
                    StartControl();
                }
            }
        }
        catch (System.Exception ex)
        {
            _feedbackText.text = "Server unreachable";
            UnityEngine.Debug.LogError(ex);
        }
    }

    private void StartControl()
    {
        // Shown unless a launcher version file is found below.
        _versionLabel.text = "1.00";

        if (SystemInfo.operatingSystem.Contains("Windows"))
        {
            // On Windows the game folder is two levels above the launcher's data folder, and the
            // launcher version file sits inside the data folder itself.
            _warhallPath = "/../../" + cachedFireBaseData.Game + "_Data/";
            OS = "Windows";
            if (File.Exists(Application.dataPath + "/" + cachedFireBaseData.VersionLauncherFile))
            {
                StreamReader stream = new StreamReader(Application.dataPath + "/" + cachedFireBaseData.VersionLauncherFile);
                string line = stream.ReadToEnd();
                _currentLauncherData = JsonUtility.FromJson<GameData>(line);
                stream.Close();
                _versionLabel.text = _currentLauncherData.Version;
            }
        }
        else if (SystemInfo.operatingSystem.Contains("Mac OS"))
        {
            // On macOS the launcher version file is one level above dataPath, not inside it.
            if (File.Exists(Application.dataPath + "/../" + cachedFireBaseData.VersionLauncherFile))
            {
                StreamReader stream = new StreamReader(Application.dataPath + "/../" + cachedFireBaseData.VersionLauncherFile);
                string line = stream.ReadToEnd();
                _currentLauncherData = JsonUtility.FromJson<GameData>(line);
                stream.Close();
                _versionLabel.text = _currentLauncherData.Version;
            }
            // A leftover Game_Data folder beside the game is deleted recursively, since on macOS
            // the game lives in Game.app instead.
            if (Directory.Exists(Application.dataPath + "/../../" + cachedFireBaseData.Game + "_Data/"))
            {
                Directory.Delete(Application.dataPath + "/../../" + cachedFireBaseData.Game + "_Data/", true);
            }
            _warhallPath = "/../../" + cachedFireBaseData.Game + ".app/";
            OS = "Mac";
        }
        else if (SystemInfo.operatingSystem.Contains("iPhone"))
        {
            OS = "IOS";
        }
        else if (SystemInfo.operatingSystem.Contains("Android"))
        {
            OS = "Android";
        }
        // With no local game version file, the version "0.00" differs from any non-empty server
        // version and so triggers a full hash check.
        if (File.Exists(Application.dataPath + _warhallPath + cachedFireBaseData.VersionWarhallFile))
        {
            using (StreamReader stream = new StreamReader(Application.dataPath + _warhallPath + cachedFireBaseData.VersionWarhallFile))
            {
                string line = stream.ReadToEnd();
                _currentGameData = JsonUtility.FromJson<GameData>(line);
            }
        }
        else
        {
            _currentGameData = new GameData();
            _currentGameData.Version = "0.00";
        }
        StartCoroutine(ImageURLRequest(cachedFireBaseData.DatURL + cachedFireBaseData.MediaUrl + cachedFireBaseData.Image));
        StartCoroutine(CheckForUpdates());
    }

    /// <summary>
    /// Every 0.1 seconds copies the request's 0 to 1 progress into the file bar. It then starts a
    /// fresh copy of itself and stores it in _coroutine so the caller can stop the newest one. The
    /// chain ends only when _error is set or the caller stops it.
    /// </summary>
    IEnumerator CheckDownloadMsg(string file, UnityWebRequest request)
    {

        yield return new WaitForSeconds(0.1f);
        if (_error == false)
        {
            _fileProgressBar.value = request.downloadProgress;

            _coroutine = StartCoroutine(CheckDownloadMsg(file, request));
        }
    }

    /// <summary>
    /// cleanInstall forces the download of every listed file, even when versions match and hashes
    /// are correct.
    /// </summary>
    IEnumerator CheckForUpdates(bool cleanInstall = false)
    {
        // The first request fetches the server's game version record under the chosen record URL.
        UnityWebRequest request = UnityWebRequest.Get(Warhall_URL + "/" + cachedFireBaseData.VersionWarhallFile);
        request.chunkedTransfer = false;
        request.disposeDownloadHandlerOnDispose = true;
        request.timeout = 60;
        yield return request.Send();
        if (request.isDone && request.error == null && request.downloadHandler.text != "null")
        {
            _latestGameData = JsonUtility.FromJson<GameData>(request.downloadHandler.text);
            _feedbackText.text = "Checking for Updates...";
            // A version of "U" marks maintenance, and the method stops without checking files.
            if (!string.IsNullOrEmpty(_latestGameData.Version) && _latestGameData.Version == "U")
            {
                _feedbackText.text = "Under maintenance. We will be back soon.";
            }
            else
            {
                // The hash list is per OS: DatURL + VersionHashesPath + OS + "/" +
                // VersionHashesFile.
                UnityWebRequest uwr = UnityWebRequest.Get(cachedFireBaseData.DatURL + cachedFireBaseData.VersionHashesPath + OS + "/" + cachedFireBaseData.VersionHashesFile);
                uwr.chunkedTransfer = false;
                uwr.disposeDownloadHandlerOnDispose = true;
                uwr.timeout = 60;
                yield return uwr.Send();
                if (uwr.isDone && uwr.error == null)
                {
                    // If the server version is empty and cleanInstall is false, this falls to the
                    // else branch and simply shows Play.
                    if ((!string.IsNullOrEmpty(_latestGameData.Version) && !_currentGameData.Version.Equals(_latestGameData.Version)) || cleanInstall)
                    {
                        // The list is parsed with FullSerializer as a JSON array of two-element
                        // arrays, with the hash at index 0 and the relative file path at index 1.
                        fsData fsdata = fsJsonParser.Parse(uwr.downloadHandler.text);
                        List<fsData> filesAndHashes = fsdata.AsList;
                        float readyFiles = 0;
                        _allFiles = filesAndHashes.Count;
                        _downloadUI.SetActive(true);
                        _feedbackText.gameObject.SetActive(false);
                        for (int i = 0; i < filesAndHashes.Count; i++)
                        {
                            _feedbackText.text = "Checked for Updates " + readyFiles + "/" + _allFiles;
                            // Stops the progress poller left from the previous file before a new
                            // one may be started.
                            if (i != 0)
                            {
                                if (_coroutine != null) StopCoroutine(_coroutine);

                            }
                            // readyFiles is 1-based, so the 3rd of 8 files sets the total bar to 3
                            // / 8 = 0.375; the bar only moves for files that need downloading.
                            readyFiles = i + 1;
                            var fileAndHash = filesAndHashes[i].AsList;
                            var file = fileAndHash[1].AsString;
                            var hash = fileAndHash[0].AsString;
                            // Listed paths are relative to two levels above dataPath, the same
                            // root _warhallPath starts from.
                            string path = Application.dataPath + "/../../" + file;

                            // BytesToString gives lowercase hex, so the listed hashes must be
                            // lowercase to match.
                            if (!File.Exists(path) || hash != BytesToString(GetHashSha1(path)) || cleanInstall)
                            {


                                _totalProgressBar.value = readyFiles / _allFiles;
                                // A directory occupying the file's path would stop the file from
                                // being written, so it is removed first.
                                if (Directory.Exists(path))
                                {
                                    Directory.Delete(path);
                                }

                                try
                                {
                                    uwr = new UnityWebRequest(cachedFireBaseData.DatURL + "/" + OS + cachedFireBaseData.ConditionalPathing + "/" + file, UnityWebRequest.kHttpVerbGET);
                                    // DownloadHandlerFile writes straight to path; an IOException
                                    // here is handed to CleanDownloadDeletingParentRecursive,
                                    // which tries to clear a blocking parent path.
                                    uwr.downloadHandler = new DownloadHandlerFile(path);
                                }
                                catch (IOException ex)
                                {
                                    UnityEngine.Debug.LogError(file + ":"+ ex.ToString());
                                    uwr = CleanDownloadDeletingParentRecursive(path, file, uwr, path);

                                    // null means the path could not be cleared, so readyFiles
                                    // becomes -1, _error is set, and the loop ends.
                                    if(uwr == null)
                                    {
                                        readyFiles = -1;
                                        _error = true;
                                        break;
                                    }
                                }

                                // Started before sending, so the file bar updates while this
                                // coroutine waits on the download.
                                _coroutine = StartCoroutine(CheckDownloadMsg(file, uwr));

                                yield return uwr.SendWebRequest();

                                StopCoroutine(_coroutine);

                                if (!(uwr.isDone) && request.error == null)
                                {
                                    _error = true;
                                    UnityEngine.Debug.LogError("Request error: " + uwr);
                                    break;
                                }
                                else if (!File.Exists(path) || hash != BytesToString(GetHashSha1(path)))
                                {
                                    _error = true;
                                    UnityEngine.Debug.LogError("File or hash error: " + path);
                                    break;
                                }
                            }
                        }
                        if (_error == false)
                        {
                            // Only after every file passes is the server version file saved
                            // locally, so an interrupted run leaves the old or "0.00" version and
                            // is rechecked next time.
                            uwr = new UnityWebRequest(Warhall_URL + "/" + cachedFireBaseData.VersionWarhallFile, UnityWebRequest.kHttpVerbGET);
                            if (OS == "Mac")
                            {
                                var stringPath = Application.dataPath + "/../../" + cachedFireBaseData.Game + ".app";

                                // Recursive mode 755 on the app bundle; any double quote in the
                                // path is backslash-escaped inside the quoted argument.
                                string arg = "-R 755 \"" + stringPath.Replace("\"", "\\\"") + "\"";

                                Process.Start("chmod", arg);

                            }
                            uwr.downloadHandler = new DownloadHandlerFile(Application.dataPath + _warhallPath + cachedFireBaseData.VersionWarhallFile);
                            yield return uwr.SendWebRequest();
                            if (uwr.isDone && uwr.error == null)
                            {
                                _feedbackText.gameObject.SetActive(false);
                                _feedbackText.text = "";
                                _downloadUI.SetActive(false);
                                _play.gameObject.SetActive(true);
                            }
                            else
                            {
                                try
                                {
                                    // If the version file could not be saved, the launcher version
                                    // file is read instead and Play is still shown; if that read
                                    // throws, Retry is shown.
                                    string pathBar = "/";
                                    if (OS == "Mac")
                                    {
                                        pathBar = "/../";
                                    }
                                    StreamReader stream = new StreamReader(Application.dataPath + pathBar + cachedFireBaseData.VersionLauncherFile);
                                    string line = stream.ReadToEnd();
                                    _currentGameData = JsonUtility.FromJson<GameData>(line);
                                    stream.Close();
                                    _versionLabel.text = _currentGameData.Version;
                                    _feedbackText.text = "";
                                    _feedbackText.gameObject.SetActive(false);
                                    _downloadUI.SetActive(false);
                                    _play.gameObject.SetActive(true);
                                }
                                catch (Exception Ex)
                                {
                                    UnityEngine.Debug.LogError("Exception cached :" + Ex.ToString());
                                    _feedbackText.gameObject.SetActive(false);
                                    _feedbackText.text = "";
                                    _downloadUI.SetActive(false);
                                    _retry.gameObject.SetActive(true);
                                    UnityEngine.Debug.LogError(Ex);
                                }
                            }
                        }
                        else
                        {
                            UnityEngine.Debug.LogError("Error=true");
                            _feedbackText.gameObject.SetActive(false);
                            _feedbackText.text = "";
                            _downloadUI.SetActive(false);
                            _retry.gameObject.SetActive(true);
                            UnityEngine.Debug.LogError(uwr.error);
                        }
                    }
                    else
                    {
                        // Versions match, so no file hashes are checked and Play is shown
                        // directly.
                        _feedbackText.text = "";
                        _feedbackText.gameObject.SetActive(false);
                        _downloadUI.SetActive(false);
                        _play.gameObject.SetActive(true);
                    }
                }
                else
                {
                    _feedbackText.text = "Server unreachable";
                    UnityEngine.Debug.LogError(uwr.error);
                }
            }
        }
        else
        {
            _feedbackText.text = "Server unreachable";
            UnityEngine.Debug.LogError(request.error);
        }
    }

    /// <summary>
    /// Walks up the path one '/' segment per call. If the parent is a file, it is deleted so a
    /// folder can take its place, and a new request for originalPath is returned. If the parent is
    /// an existing directory, null is returned. Otherwise a request is still built, and an
    /// IOException from that moves one level higher. For example, for ".../a/b/c.txt" with "a" a
    /// file, when building for ".../a/b" throws, the next call deletes ".../a" and returns the
    /// request. null also results from a path with no '/' or an ArgumentException.
    /// </summary>
    UnityWebRequest CleanDownloadDeletingParentRecursive(string path, string file, UnityWebRequest uwr, string originalPath)
    {
        int index = path.LastIndexOf('/');
        if (index == -1)
        {
            return null;
        }

        string parentPath = path.Substring(0, index);
        try
        {
            if (File.Exists(parentPath))
            {
                File.Delete(parentPath);
            }
            else if(Directory.Exists(parentPath))
            {
                return null;
            }
            uwr = new UnityWebRequest(cachedFireBaseData.DatURL + "/" + OS + cachedFireBaseData.ConditionalPathing + "/" + file, UnityWebRequest.kHttpVerbGET);
            uwr.downloadHandler = new DownloadHandlerFile(originalPath);
            return uwr;
        }
        catch (IOException ex)
        {
            return CleanDownloadDeletingParentRecursive(parentPath, file, uwr, originalPath);
        }
        catch(ArgumentException ex)
        {
            return null;
        }
        
    }

    private byte[] GetHashSha1(string filename)
    {
        // The whole file is streamed through the shared SHA1, giving 20 bytes.
        using (FileStream stream = File.OpenRead(filename))
        {
            return _Sha1.ComputeHash(stream);
        }
    }
    /// <summary>
    /// Two lowercase hex digits per byte, so a SHA-1 gives 40 characters and an empty array gives
    /// "".
    /// </summary>
    public static string BytesToString(byte[] bytes)
    {
        string result = "";
        foreach (byte b in bytes) result += b.ToString("x2");
        return result;
    }
    /// <summary>
    /// Call to launch the game executable.
    /// </summary>
    public void LaunchGame()
    {
        _play.gameObject.SetActive(false);
        _feedbackText.text = "Starting...";
        _feedbackText.gameObject.SetActive(true);

        string pathBar = "/../../";
        

        // The game executable is two levels above dataPath: Game.exe by default, or on macOS the
        // binary inside Game.app/Contents/MacOS. The launcher quits right after starting it.
        string defaultPath = Application.dataPath + pathBar + cachedFireBaseData.Game + ".exe";
        if (SystemInfo.operatingSystem.Contains("Mac OS"))
        {
            defaultPath = Application.dataPath + pathBar + cachedFireBaseData.Game + ".app/Contents/MacOS/" + cachedFireBaseData.Game;
        }
        Process.Start(defaultPath);
        Application.Quit();
    }

    /// <summary>
    /// Call to retry the download if it failed the first time.
    /// </summary>
    public void RetryDownload()
    {
        _retry.gameObject.SetActive(false);
        // Clearing _error is needed, or the progress poller and the download loop would end at
        // once.
        _error = false;
        _feedbackText.gameObject.SetActive(true);
        _feedbackText.text = "Retrying download...";
        StartCoroutine(CheckForUpdates());
    }

    /// <summary>
    /// Erases the last install and downloads everything again.
    /// </summary>
    public void CleanInstall()
    {
        // Stops any running update check, progress poller or media load before files are deleted.
        StopAllCoroutines();
        _retry.gameObject.SetActive(false);
        _play.gameObject.SetActive(false);
        _error = false;

        //Erasing last record of the game
        try
        {
            // Clears the game's folder next to persistentDataPath, keeping a top-level
            // gamesave.save.
            DeleteDirectory(Application.persistentDataPath + "/../" + cachedFireBaseData.Game);
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogError("Error deleting " + Application.persistentDataPath + "/../" + cachedFireBaseData.Game);
        }

        string path = "";
        try
        {
            if (SystemInfo.operatingSystem.Contains("Windows"))
            {
                // On platforms other than Windows and the macOS player, path stays "" and
                // DeleteDirectory throws, which this catch logs.
                path = Application.persistentDataPath + "/../../Unity/" + "Lorsalix_" + cachedFireBaseData.Game;
            }
            else if (Application.platform == RuntimePlatform.OSXPlayer)
            {
                path = Application.persistentDataPath + "/../../../Caches/com." + "Lorsalix." + cachedFireBaseData.Game;
            }
            DeleteDirectory(path);
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogError("Error deleting " + path);
        }

        try
        {
            // Writes a cleaninstall.conf marker into the game's data folder.
            File.WriteAllText(Application.persistentDataPath + "/../" + cachedFireBaseData.Game + "/" + "cleaninstall.conf", "CleanInstall");
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogError("Error creating " + Application.persistentDataPath + "/../../Unity/" + "Lorsalix_" + cachedFireBaseData.Game);
        }


        // true makes CheckForUpdates download every listed file regardless of version or hash.
        StartCoroutine(CheckForUpdates(true));
    }

    /// <summary>
    /// Only top-level files named gamesave.save survive; subdirectories are deleted recursively
    /// with everything in them, and the directory itself is kept.
    /// </summary>
    void DeleteDirectory(string path)
    {
        DirectoryInfo directory = new DirectoryInfo(path);

        foreach (FileInfo file in directory.GetFiles())
            if (file.Name != "gamesave.save")
                file.Delete();

        foreach (DirectoryInfo subDirectory in directory.GetDirectories()) subDirectory.Delete(true);
    }

    IEnumerator ImageURLRequest(string url)
    {
        // The parent panel's size is the box the image or video is fitted into.
        Vector2 sizeMaxpanel = _announcementImage.transform.parent.GetComponent<RectTransform>().sizeDelta;
        float xmax = sizeMaxpanel.x;
        float ymax = sizeMaxpanel.y;
        RectTransform panelRT = _announcementImage.transform.parent.GetComponent<RectTransform>();
        using (WWW www = new WWW(url))
        {
            yield return www;

            // If the image fails to load, the announcement falls back to the configured video and
            // sizes the panel from the video's target texture.
            if (!(www.error == "" || www.error == null))
            {
                _announcmentVideo.GetComponent<VideoPlayer>().url = cachedFireBaseData.DatURL + cachedFireBaseData.MediaUrl + cachedFireBaseData.Video;
                _announcmentVideo.SetActive(true);
                float proportion;
                // The smaller of the width and height ratios fits the media inside the box with
                // its aspect kept. For an 800x600 box and a 1920x1080 texture, 800/1920 ≈ 0.417 <
                // 600/1080 ≈ 0.556, so the panel becomes 800x450.
                if (xmax / _announcmentVideo.GetComponent<VideoPlayer>().targetTexture.width <= ymax / _announcmentVideo.GetComponent<VideoPlayer>().targetTexture.height)
                {
                    proportion = xmax / _announcmentVideo.GetComponent<VideoPlayer>().targetTexture.width;
                }
                else
                {
                    proportion = ymax / _announcmentVideo.GetComponent<VideoPlayer>().targetTexture.height;
                }
                panelRT.sizeDelta = new Vector2((int)(_announcmentVideo.GetComponent<VideoPlayer>().targetTexture.width * proportion), (int)(_announcmentVideo.GetComponent<VideoPlayer>().targetTexture.height * proportion));
            }
            else
            {
                _announcementImage.gameObject.SetActive(true);
                float proportion;
                if (xmax / www.texture.width <= ymax / www.texture.height)
                {
                    proportion = xmax / www.texture.width;
                }
                else
                {
                    proportion = ymax / www.texture.height;
                }
                panelRT.sizeDelta = new Vector2((int)(www.texture.width * proportion), (int)(www.texture.height * proportion));
                Sprite newSprite = Sprite.Create(www.texture, new Rect(0, 0, www.texture.width, www.texture.height), new Vector2(0.5f, 0.5f));
                _announcementImage.sprite = newSprite;
            }
        }
        // The "see more" button appears only when a link is configured.
        if (!(cachedFireBaseData.Link == null || cachedFireBaseData.Link == string.Empty))
        {
            _seeMoreButton.SetActive(true);
        }
    }

    public async void ClickedBugReport()
    {

        try
        {
            // Sent one after the other; if the first upload throws, the second is skipped and the
            // exception is only printed.
            await SendLog(_bugReportText.text, "Warhall");
            await SendLog(_bugReportText.text, "Launcher");
        }
        catch (Exception e)
        {

            MonoBehaviour.print("Error while sending bug report: " + e.ToString());
        }
    }


    async Task SendLog(string userText, string logType)
    {
        // The payload is the user's text, two newlines, the platform name, then the raw log bytes.
        // ASCII encoding turns non-ASCII characters into '?'.
        string csvHeader = userText + Environment.NewLine + Environment.NewLine;
        byte[] bytesHeader = System.Text.Encoding.ASCII.GetBytes(csvHeader);
        // Local time as year_month_day_hour_minute_second plus "_LAUNCHER", with "_WH" added for
        // the game's log.
        string fileName = DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss") + "_LAUNCHER";
        if (logType == "Warhall")
        {
            fileName += "_WH";
        }

        List<Byte> trueBytes = new List<Byte>();
        trueBytes.AddRange(bytesHeader);


        bytesHeader = System.Text.Encoding.ASCII.GetBytes(Application.platform.ToString());
        trueBytes.AddRange(bytesHeader);



        string path = Application.consoleLogPath;
        if (logType == "Warhall")
        {
            // The game's log is found by replacing "WarhallLauncher" with "Warhall" in the
            // launcher's own console log path.
            path = path.Replace("WarhallLauncher", "Warhall");
        }



        byte[] fileBytes = GetBytesFromFilePath(path);
        // Nothing is uploaded when the log cannot be read.
        if (fileBytes != null)
        {
            trueBytes.AddRange(fileBytes);


            await UploadByteArray(trueBytes.ToArray(), fileName + ".txt");
        }
    }

    private byte[] GetBytesFromFilePath(string pathToOutputLog)
    {
        try
        {
            // FileShare.ReadWrite lets the log be read while another process still has it open for
            // writing.
            using (FileStream stream = File.Open(pathToOutputLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    
                    stream.CopyTo(memoryStream);
                    return memoryStream.ToArray();
                }
            }
        }
        catch (System.Exception ex)
        {
            MonoBehaviour.print("Could not get filestream for Player.log: " + ex.ToString());
        }
        return null;
    }

    //Documentation
    //https://docs.unity3d.com/ScriptReference/Networking.UnityWebRequest.Post.html
    public async Task UploadByteArray(byte[] bytes, string fileName)
    {
        // One multipart file section posted to Server + "/uploadLogs"; only protocol errors are
        // printed, and connection errors pass silently.
        List<IMultipartFormSection> formData = new List<IMultipartFormSection>();

        formData.Add(new MultipartFormFileSection(fileName, bytes));

        UnityWebRequest uwr = UnityWebRequest.Post((cachedFireBaseData.Server + "/uploadLogs"), formData);
        await uwr.SendWebRequest();
        if (uwr.result == UnityWebRequest.Result.ProtocolError)
        {
            MonoBehaviour.print("Error While Sending: " + uwr.error);
        }
    }




    public void ClickedButtonSeeMore()
    {

        // Does nothing when no link is configured.
        if (!(cachedFireBaseData.Link == null || cachedFireBaseData.Link == string.Empty))
        {
            Application.OpenURL(cachedFireBaseData.Link);
        }
    }
}
