/*
 * Downloads a remote launcher config, brings the local game files up to date against a server hash
 * list, and then offers Play or Retry. Awake awaits the config request through the GetAwaiter
 * extension and only then calls StartControl. StartControl sets the OS-specific paths and reads
 * the local version files, then starts the announcement-media and update coroutines side by side.
 * CheckForUpdates downloads each listed file whose SHA-1 differs, with CheckDownloadMsg polling
 * progress. The public LaunchGame, RetryDownload and CleanInstall methods all rely on
 * cachedFireBaseData already being set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using FullSerializer;
using UnityEngine.Video;

public class LauncherUI : MonoBehaviour
{
    /// <summary>
    /// The base URL comes from the FIREBASE_DB environment variable when it is set. WARHALL is
    /// appended to it directly, so the base must end with a slash.
    /// </summary>
    private static readonly string FIREBASE_DB = Environment.GetEnvironmentVariable("FIREBASE_DB") ?? "https://launcher-db.example/";
    private const string WARHALL = "WARHALLLAUNCHER";
    private const string VERSION = "102";
    /// <summary>
    /// Built once when the type initializes. The config lives at WARHALL_URL + ".json", and the
    /// version file lives under WARHALL_URL + "/".
    /// </summary>
    private static readonly string WARHALL_URL  = FIREBASE_DB + WARHALL + "/" + VERSION;

    /// <summary>
    /// Stays null until Awake's request succeeds, and nearly every other method dereferences it.
    /// </summary>
    private WarhallData cachedFireBaseData;
    private GameData _latestGameData;
    /// <summary>
    /// Holds the locally installed game version, or "0.00" when no local version file exists.
    /// </summary>
    private GameData _currentGameData;
    private GameData _currentLauncherData;

    public Button _play;
    public Button _retry;
    public Text _feedbackText;
    public Image _announcementImage;
    public GameObject _announcmentVideo;
    public Text _versionLabel;

    /// <summary>
    /// Set by the download loop to abort it and to end CheckDownloadMsg's polling chain.
    /// RetryDownload and CleanInstall clear it.
    /// </summary>
    private bool _error;
    /// <summary>
    /// Declared as float so that readyFiles / _allFiles gives a fraction rather than integer
    /// division.
    /// </summary>
    private float _allFiles;

    /// <summary>
    /// Holds "Windows", "Mac", "IOS" or "Android", or null when no branch matches. It is used as a
    /// segment of the server download URLs.
    /// </summary>
    private string OS;

    /// <summary>
    /// Always refers to the latest CheckDownloadMsg instance, because each poll restarts itself and
    /// overwrites this field.
    /// </summary>
    private Coroutine _coroutine;

    /// <summary>
    /// Relative to Application.dataPath. On iOS and Android it stays null, which string
    /// concatenation treats as empty.
    /// </summary>
    private string _warhallPath;

    public Slider _totalProgressBar;

    public Slider _fileProgressBar;

    public GameObject _downloadUI;

    /// <summary>
    /// One SHA-1 instance is shared by every GetHashSha1 call.
    /// </summary>
    private SHA1 _Sha1 = SHA1.Create();

    /// <summary>
    /// On a network or HTTP error only a log line is written, so StartControl never runs and no
    /// button is enabled.
    /// </summary>
    private async void Awake()
    {
        using (UnityWebRequest uwr = UnityWebRequest.Get(WARHALL_URL + ".json"))
        {
            uwr.timeout = 30;

            await uwr.SendWebRequest();
            if (uwr.isNetworkError || uwr.isHttpError)
            {
                Debug.Log("Error While Sending: " + uwr.error);
            }
            else
            {
                // JsonUtility fills the WarhallData fields whose names match keys in the JSON.
                cachedFireBaseData = JsonUtility.FromJson<WarhallData>(uwr.downloadHandler.text);
                StartControl();
            }
        }
    }

    void StartControl()
    {
        // This default stays only when no launcher version file is found.
        _versionLabel.text = "1.00";
        if (SystemInfo.operatingSystem.Contains("Windows"))
        {
            // On Windows the game's "<Game>_Data" folder sits two levels above dataPath.
            _warhallPath = "/../../" + cachedFireBaseData.Game + "_Data/";
            OS = "Windows";

            if (File.Exists(Application.dataPath + "/" + cachedFireBaseData.VersionLauncherFile))
            {
                StreamReader streamReader = new StreamReader(Application.dataPath + "/" + cachedFireBaseData.VersionLauncherFile);
                string data = streamReader.ReadToEnd();
                _currentLauncherData = JsonUtility.FromJson<GameData>(data);
                streamReader.Close();

                _versionLabel.text = _currentLauncherData.Version;
            }
        }
        else if (SystemInfo.operatingSystem.Contains("Mac OS"))
        {
            // MAC LAUNCHER VERSION
            if (File.Exists(Application.dataPath + "/../" + cachedFireBaseData.VersionLauncherFile))
            {
                StreamReader streamReader = new StreamReader(Application.dataPath + "/../" + cachedFireBaseData.VersionLauncherFile);
                string data = streamReader.ReadToEnd();
                _currentLauncherData = JsonUtility.FromJson<GameData>(data);
                streamReader.Close();

                _versionLabel.text = _currentLauncherData.Version;
            }
            
            // DELETE DATA FOLDER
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

        // When the local version file is missing, version "0.00" is used, so any other server
        // version leads to the download path.
        if (File.Exists(Application.dataPath + _warhallPath + cachedFireBaseData.VersionWarhallFile))
        {
            StreamReader streamReader = new StreamReader(Application.dataPath + _warhallPath + cachedFireBaseData.VersionWarhallFile);
            string data = streamReader.ReadToEnd();
            _currentGameData = JsonUtility.FromJson<GameData>(data);
            streamReader.Close();
        }
        else
        {
            _currentGameData = new GameData();
            _currentGameData.Version = "0.00";
        }

        // The announcement media and the update check run as separate coroutines at the same time.
        StartCoroutine(ImageURLRequest(cachedFireBaseData.Server + cachedFireBaseData.MediaUrl + cachedFireBaseData.Image));

        StartCoroutine(CheckForUpdates());
        
    }

    /// <summary>
    /// Waits 0.1 s and copies the request's progress to the file bar, then starts a new copy of
    /// itself and stores it in _coroutine so the caller can stop the newest one. The chain ends
    /// once _error is set.
    /// </summary>
    IEnumerator CheckDownloadMsg(string file, UnityWebRequest request)
    {
        yield return new WaitForSeconds(0.1f);
        if (!_error)
        {
            _fileProgressBar.value = request.downloadProgress;
            _coroutine = StartCoroutine(CheckDownloadMsg(file, request));

        }

    }

    /// <summary>
    /// When cleanInstall is true, every listed file is downloaded even if its hash already matches.
    /// </summary>
    IEnumerator CheckForUpdates(bool cleanInstall = false)
    {
        UnityWebRequest request = UnityWebRequest.Get(WARHALL_URL + "/" + cachedFireBaseData.VersionWarhallFile);
        request.chunkedTransfer = false;
        request.disposeDownloadHandlerOnDispose = true;
        request.timeout = 60;
        yield return request.Send();
        // A body that is the literal text "null" is handled the same way as a failed request.
        if (request.isDone && request.error == null && request.downloadHandler.text != "null")
        {
            _latestGameData = JsonUtility.FromJson<GameData>(request.downloadHandler.text);

            _feedbackText.text = "Checking for Updates...";

            // A version of "U" means maintenance: nothing is downloaded and neither button is
            // enabled.
            if (!string.IsNullOrEmpty(_latestGameData.Version) && _latestGameData.Version == "U")
            {
                _feedbackText.text = "Under maintenance. We will be back soon.";
            }
            else
            {
                // The hash-list URL is built as Server + VersionHashesPath + OS + "/" +
                // VersionHashesFile.
                UnityWebRequest uwr = UnityWebRequest.Get(cachedFireBaseData.Server +
                                                       cachedFireBaseData.VersionHashesPath + OS + "/" +
                                                       cachedFireBaseData.VersionHashesFile);
                uwr.chunkedTransfer = false;
                uwr.disposeDownloadHandlerOnDispose = true;
                uwr.timeout = 60;
                yield return uwr.Send();

                if (uwr.isDone && uwr.error == null)
                {
                    // Equal versions skip the download step and go straight to the Play branch.
                    if ((!string.IsNullOrEmpty(_latestGameData.Version) &&
                         !_currentGameData.Version.Equals(_latestGameData.Version)) || cleanInstall)
                    {
                        // The list is a JSON array of pairs: index 0 is the expected hash and
                        // index 1 is the relative file path.
                        fsData data = fsJsonParser.Parse(uwr.downloadHandler.text);
                        List<fsData> myList = data.AsList;
                        int i = 0;
                        float readyFiles = 0;
                        _allFiles = myList.Count;

                        _downloadUI.SetActive(true);
                        _feedbackText.gameObject.SetActive(false);
                        
                        while (i < myList.Count)
                        {
                            _feedbackText.text = "Checked for Updates " + readyFiles +
                                                 "/" + _allFiles;

                            // Stops the previous file's progress poller. On the first iteration
                            // there is nothing to stop.
                            if (i != 0)
                            {
                                if (_coroutine != null)
                                    StopCoroutine(_coroutine);
                            }
                            
                            // This counter is 1-based. With 4 files, i = 1 gives 2/4, so the total
                            // bar shows 0.5; the bar only moves when a file actually needs
                            // downloading.
                            readyFiles = i + 1;

                            List<fsData> listData = myList[i].AsList;
                            string file = listData[1].AsString;
                            string hash = listData[0].AsString;

                            // File paths are resolved against the folder two levels above
                            // dataPath.
                            string path = Application.dataPath + "/../../" + file;

                            // The comparison uses BytesToString's lowercase hex, so hashes in the
                            // list must be lowercase hex to match.
                            if (!File.Exists(path) || !(hash == BytesToString(GetHashSha1(path)))  || cleanInstall)
                            {
                                _totalProgressBar.value = readyFiles / _allFiles;
                                
                                // A directory sitting where the file belongs would block
                                // DownloadHandlerFile, so it is deleted first.
                                if (Directory.Exists(path))
                                {
                                    Directory.Delete(path, true);
                                }

                                // The DownloadHandlerFile constructor opens the target path. If
                                // that throws an IOException, the helper removes a blocking
                                // ancestor and rebuilds the request.
                                try
                                {
                                    uwr = new UnityWebRequest(cachedFireBaseData.Server + "/" + OS + cachedFireBaseData.ConditionalPathing + "/" + file,
                                        "GET");
                                    uwr.downloadHandler = new DownloadHandlerFile(path);
                                }
                                catch (IOException e)
                                {
                                    // IF TARGET PATH IS A FILE BUT THE DIR IS NOT CREATED, DOWNLOAD FAILS AND THROWS ERROR. LOOP CATCH WITH EXCEPTION
                                    uwr = CleanDownloadDeletingParentRecursive(path, file, uwr, path);
                                    // A null result means no ancestor removal helped. The loop
                                    // breaks with _error set, which leads to the Retry branch.
                                    if (uwr == null)
                                    {
                                        readyFiles = -1;
                                        _error = true;
                                        break;
                                    }
                                }

                                // Progress polling runs while the request is being awaited.
                                _coroutine = StartCoroutine(CheckDownloadMsg(file, uwr));
                                
                                yield return uwr.SendWebRequest();
                                
                                StopCoroutine(_coroutine);

                                if (!uwr.isDone && request.error == null)
                                {
                                    _error = true;
                                    Debug.LogError("Request error: " + uwr);
                                    break;
                                }

                                // Every downloaded file is hashed again. A missing file or a hash
                                // mismatch aborts the whole update.
                                if (!File.Exists(path) || !(hash == BytesToString(GetHashSha1(path))))
                                {
                                    _error = true;
                                    Debug.LogError("File or hash error: " + path);
                                    break;
                                }
                            }

                            i++;
                        }

                        // After all files succeed, the server version file is written to the local
                        // version path, so on the next start the versions match and nothing is
                        // downloaded.
                        if (!_error)
                        {
                            uwr = new UnityWebRequest(WARHALL_URL + "/" + cachedFireBaseData.VersionWarhallFile, "GET");

                            // On Mac, "chmod -R 755" is run on the app bundle with the path
                            // quoted, and backslashes and quotes escaped. The process is not
                            // awaited.
                            if (OS == "Mac")
                            {
                                string destFolder = Application.dataPath + "/../../" + cachedFireBaseData.Game + ".app";
                                string pathArgs = "-R 755 \"" + destFolder.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
                                System.Diagnostics.Process.Start ("chmod", pathArgs);
                            }
                            
                            uwr.downloadHandler =
                                new DownloadHandlerFile(Application.dataPath +
                                                        _warhallPath + cachedFireBaseData.VersionWarhallFile);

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
                                // If the version file cannot be written back, the launcher version
                                // file is read into _currentGameData and Play is still offered.
                                // Only an exception while reading it shows Retry instead.
                                try
                                {
                                    string pathext = "/";
                                    if (OS == "Mac")
                                    {
                                        pathext = "/../";
                                    }
                                    StreamReader streamReader =
                                        new StreamReader(Application.dataPath + pathext +
                                                         cachedFireBaseData.VersionLauncherFile);
                                    string launcherData = streamReader.ReadToEnd();
                                    _currentGameData = JsonUtility.FromJson<GameData>(launcherData);
                                    streamReader.Close();
                                    _versionLabel.text = _currentGameData.Version;
                                    _feedbackText.text = "";
                                    
                                    _feedbackText.gameObject.SetActive(false);
                                    _downloadUI.SetActive(false);
                                    _play.gameObject.SetActive(true);
                                    
                                }catch(Exception e)
                                {
                                    Debug.LogError("Exception cached");
                                    _feedbackText.gameObject.SetActive(false);
                                    _feedbackText.text = "";
                                    _downloadUI.SetActive(false);
                                    _retry.gameObject.SetActive(true);
                                    Debug.LogError(e);
                                }
                                
                            }
                        }
                        else
                        {
                            Debug.LogError("Error=true");
                            _feedbackText.gameObject.SetActive(false);
                            _feedbackText.text = "";
                            _downloadUI.SetActive(false);
                            _retry.gameObject.SetActive(true);
                            Debug.LogError(uwr.error);
                        }
                    }
                    else
                    {
                        _feedbackText.text = "";
                        _feedbackText.gameObject.SetActive(false);
                        _downloadUI.SetActive(false);
                        _play.gameObject.SetActive(true);
                        
                    }
                }
                else
                {
                    // Unlike a download failure, this path shows only a message and does not
                    // enable Retry.
                    _feedbackText.text = "Server unreachable";
                    Debug.LogError(uwr.error);
                }
            }
        }
        else
        {
            _feedbackText.text = "Server unreachable";
            Debug.LogError(request.error);
        }
    }

    /// <summary>
    /// Each call trims the last "/" segment from path and deletes that ancestor, whether it is a
    /// file or a directory with all its contents, then retries the request for originalPath. For
    /// "/a/b/c.dat" it tries "/a/b" first, then "/a" if an IOException follows. It returns null
    /// when no "/" is left or on an ArgumentException.
    /// </summary>
    private UnityWebRequest CleanDownloadDeletingParentRecursive(string path, string file, UnityWebRequest uwr, string originalPath)
    {
        var parentIndex = path.LastIndexOf('/');
        if (parentIndex == -1) // ROOT dir
        {
            return null;
        }
        var parentPath = path.Substring(0, parentIndex);

        try
        {
            if (File.Exists(parentPath))
            {
                File.Delete(parentPath);
            }
            else if (Directory.Exists(parentPath))
            {
                Directory.Delete(parentPath, true);
            }

            uwr = new UnityWebRequest(cachedFireBaseData.Server + "/" + OS + cachedFireBaseData.ConditionalPathing + "/" + file,
                "GET");
            uwr.downloadHandler = new DownloadHandlerFile(originalPath);
            return uwr;
        }
        catch (IOException e)
        {
            return CleanDownloadDeletingParentRecursive(parentPath, file, uwr, originalPath);
        }
        catch (ArgumentException e)
        {
            return null; // PATH IS TOO LONG. EXIT RECURSION
        }
    }

    /// <summary>
    /// Hashes the whole file through the shared _Sha1. File.OpenRead throws if the file cannot be
    /// opened.
    /// </summary>
    private byte[] GetHashSha1(string filename)
    {
        using (FileStream stream = File.OpenRead(filename))
        {
            return _Sha1.ComputeHash(stream);
        }
    }

    /// <summary>
    /// Writes two lowercase hex digits per byte, so {0x0A, 0xFF} becomes "0aff" and an empty array
    /// gives "".
    /// </summary>
    public static string BytesToString(byte[] bytes)
    {
        string result = "";
        foreach (byte b in bytes)
            result += b.ToString("x2");
        return result;
    }

    /// <summary>
    /// On Windows it runs "&lt;Game&gt;.exe" two levels above dataPath; on Mac it runs the binary
    /// inside the bundle's Contents/MacOS. The launcher quits right after starting the process,
    /// without waiting for it.
    /// </summary>
    public void LaunchGame()
    {
        _play.gameObject.SetActive(false);
        _feedbackText.text = "Starting...";
        _feedbackText.gameObject.SetActive(true);
        string exePath = Application.dataPath + "/../../" + cachedFireBaseData.Game + ".exe";
        if (SystemInfo.operatingSystem.Contains("Mac OS"))
        {
            exePath = Application.dataPath + "/../../" + cachedFireBaseData.Game + ".app/Contents/MacOS/" + cachedFireBaseData.Game;
        }

        System.Diagnostics.Process.Start(exePath);
        Application.Quit();
    }

    /// <summary>
    /// Repeats the full check. Files whose hashes already match are skipped, so only the files
    /// still outstanding are downloaded.
    /// </summary>
    public void RetryDownload()
    {
        _retry.gameObject.SetActive(false);
        _error = false;
        _feedbackText.gameObject.SetActive(true);
        _feedbackText.text = "Retrying download...";
        StartCoroutine(CheckForUpdates());
    }

    /// <summary>
    /// Stops all running coroutines, including any update check and its poller. It then empties
    /// "&lt;persistentDataPath&gt;/../&lt;Game&gt;" except for a top-level "gamesave.save" and
    /// forces every file to be downloaded again. Create makes the folder exist so GetFiles does not
    /// throw.
    /// </summary>
    public void CleanInstall()
    {
        StopAllCoroutines();
        _retry.gameObject.SetActive(false);
        _play.gameObject.SetActive(false);
        _error = false;
        
        DirectoryInfo directoryInfo = new DirectoryInfo(Application.persistentDataPath + "/../" + cachedFireBaseData.Game);
        directoryInfo.Create();
        foreach (FileInfo fileInfo in directoryInfo.GetFiles())
        {
            if (fileInfo.Name != "gamesave.save")
            {
                fileInfo.Delete();

            }
        }

        foreach (DirectoryInfo directoryInfoInside in directoryInfo.GetDirectories())
        {
            directoryInfoInside.Delete(true);
        }

        StartCoroutine(CheckForUpdates(true));
    }

    /// <summary>
    /// Fits the media into the parent panel, keeping its aspect ratio, by using the smaller of the
    /// width and height scales. For a 800x400 panel and a 1600x600 image, the scales are 0.5 and
    /// about 0.667, so the panel becomes 800x300.
    /// </summary>
    private IEnumerator ImageURLRequest(string url)
    {
        // The parent size is read once, before loading, so it is the panel's size before this
        // method resizes it.
        Vector2 size = _announcementImage.transform.parent.GetComponent<RectTransform>().sizeDelta;
        float xmax = size.x;
        float ymax = size.y;
        RectTransform panelRT = _announcementImage.transform.parent.GetComponent<RectTransform>();

        using (WWW www = new WWW(url))
        {
            yield return www;
            float ratio = 0;

            if (www.error != null && www.error != "")
            {
                // When the image fails to load, the video at the same media URL is shown instead,
                // sized from its target texture's dimensions.
                _announcmentVideo.GetComponent<VideoPlayer>().url =  cachedFireBaseData.Server + cachedFireBaseData.MediaUrl + cachedFireBaseData.Video;
                _announcmentVideo.SetActive(true);
                
                if (xmax / _announcmentVideo.GetComponent<VideoPlayer>().targetTexture.width <= ymax / _announcmentVideo.GetComponent<VideoPlayer>().targetTexture.height)
                {
                    ratio = xmax / _announcmentVideo.GetComponent<VideoPlayer>().targetTexture.width;
                }
                else
                {
                    ratio = ymax / _announcmentVideo.GetComponent<VideoPlayer>().targetTexture.height;
                }
                
                panelRT.sizeDelta = new Vector2((int)(_announcmentVideo.GetComponent<VideoPlayer>().targetTexture.width * ratio),(int)(_announcmentVideo.GetComponent<VideoPlayer>().targetTexture.height * ratio));
                
            }
            else
            {
                _announcementImage.gameObject.SetActive(true);
                
                if (xmax / www.texture.width <= ymax / www.texture.height)
                {
                    ratio = xmax / www.texture.width;
                }
                else
                {
                    ratio = ymax / www.texture.height;
                }
                
                panelRT.sizeDelta = new Vector2((int)(www.texture.width * ratio),(int)(www.texture.height * ratio));
            
                Sprite mainSprite = Sprite.Create(www.texture, new Rect(0, 0, www.texture.width, www.texture.height), new Vector2(0.5f, 0.5f));
                _announcementImage.sprite = mainSprite;
            }
        }
    }
}
