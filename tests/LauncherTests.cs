/*
 * Runs the launcher end to end on the engine's loop against a local HTTP server. The static
 * constructor picks a free loopback port, listens on it, points FIREBASE_DB there and answers
 * requests on one background thread from the current test's server folder. Each test's constructor
 * copies the shipped server files into a fresh temporary root, rewrites the launcher record to the
 * chosen port and resets the shared request log, pause and network flag. Start places the
 * launcher's folders under that root and builds the screen, and RunUntil steps frames until a
 * condition holds. The server's state is static and shared by every test, and xUnit runs the tests
 * of one class one after another.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Each test makes the launcher's screen as the example does and drives it with the stand-in's loop,
// against a server on this machine that serves a copy of stubs/server.
public class LauncherTests : IDisposable
{
    /// <summary>
    /// Loopback URL with a trailing slash, chosen once for all tests.
    /// </summary>
    private static readonly string _url;
    /// <summary>
    /// Path of every request in arrival order; the tests assert which files the launcher fetched.
    /// </summary>
    private static readonly ConcurrentQueue<string> _requested = new ConcurrentQueue<string>();
    /// <summary>
    /// Static because Serve runs on the listener thread; each test's constructor points it at that
    /// test's copy.
    /// </summary>
    private static string _server;
    /// <summary>
    /// Milliseconds the server waits halfway through each body.
    /// </summary>
    private static int _pause;
    /// <summary>
    /// When set, every request fails after its headers.
    /// </summary>
    private static bool _down;
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder, deleted in
    /// Dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory().FullName;

    static LauncherTests()
    {
        // Port 0 lets the system pick a free port; the probe is stopped so the HttpListener can
        // take it.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(_url);
        listener.Start();
        // Set before any test makes a launcher; the tests expect the launcher's record requests,
        // such as /WARHALLLAUNCHER/102.json, to arrive here.
        Environment.SetEnvironmentVariable("FIREBASE_DB", _url);
        new Thread(() =>
        {
            // Requests are served one at a time, so a paused body holds up every request behind
            // it.
            while (true)
                Serve(listener.GetContext());
        }) { IsBackground = true }.Start();
    }

    public LauncherTests()
    {
        _server = Path.Combine(_root, "server");
        string shipped = Path.Combine(AppContext.BaseDirectory, "server");
        foreach (string file in Directory.GetFiles(shipped, "*", SearchOption.AllDirectories))
        {
            string copy = Path.Combine(_server, Path.GetRelativePath(shipped, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        string record = Path.Combine(_server, "WARHALLLAUNCHER/102.json");
        File.WriteAllText(record, File.ReadAllText(record).Replace("http://127.0.0.1:8000", _url.TrimEnd('/')));
        // The server state is static, so whatever the last test left is cleared here.
        _requested.Clear();
        _pause = 0;
        _down = false;
    }

    public void Dispose() => Directory.Delete(_root, true);

    private static void Serve(HttpListenerContext context)
    {
        _requested.Enqueue(context.Request.Url.AbsolutePath);
        // The request path maps onto the server folder, e.g. /Windows/Warhall.exe to
        // Windows/Warhall.exe under _server.
        string file = Path.Combine(_server, context.Request.Url.AbsolutePath.TrimStart('/'));
        if (_down)
        {
            // The headers, then the connection dropped: the network fails while the request runs.
            context.Response.ContentLength64 = 1;
            context.Response.OutputStream.Flush();
            context.Response.Abort();
            return;
        }
        if (File.Exists(file))
        {
            // Half the body, a pause, then the rest: a download in progress for as long as a test asks.
            byte[] body = File.ReadAllBytes(file);
            // The length is sent first, so during the pause the client can report partial
            // progress: a 10-byte file sits at 0.5 until the last 5 bytes arrive.
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length / 2);
            Thread.Sleep(_pause);
            context.Response.OutputStream.Write(body, body.Length / 2, body.Length - body.Length / 2);
        }
        else
            context.Response.StatusCode = 404;
        context.Response.Close();
    }

    private LauncherUI Start(string os = "Windows")
    {
        // The tests install the game at _root itself, the folder above Launcher or Launcher.app.
        Application.dataPath = os == "Windows" ? Path.Combine(_root, "Launcher", "Launcher_Data") : Path.Combine(_root, "Launcher.app", "Contents");
        Directory.CreateDirectory(Application.dataPath);
        SystemInfo.operatingSystem = os;
        // The game's save folder in the clean-install test, save/Warhall, sits beside this one.
        Application.persistentDataPath = Path.Combine(_root, "save", "Launcher");
        // MakeScreen starts a new scene, dropping the last test's objects, coroutines and posted
        // work.
        return Program.MakeScreen();
    }

    private void Install(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_root, path)));
        File.WriteAllText(Path.Combine(_root, path), text);
    }

    private static void RunUntil(Func<bool> done)
    {
        // Up to 1000 frames with 10 ms sleeps, over ten seconds in all; the final assert fails the
        // test if the condition never held.
        for (int i = 0; i < 1000 && !done(); i++)
        {
            PlayerLoop.Frame();
            Thread.Sleep(10);
        }
        Assert.True(done());
    }

    [Fact]
    public void ProgressTextShowsItsSliderAsAPercentage()
    {
        LauncherUI launcher = Start();
        launcher._downloadUI.SetActive(true);
        launcher._totalProgressBar.value = 0.426f;
        RunUntil(() => launcher._totalProgressBar.GetComponent<Text>().text == "43%");
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void StartUpWithoutTheLauncherRecordLogsTheErrorAndGoesNoFurther(bool networkDown)
    {
        // With the record gone, the request gets a 404, or with _down set, a dropped connection.
        File.Delete(Path.Combine(_server, "WARHALLLAUNCHER/102.json"));
        _down = networkDown;
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        // Debug writes to the console, so the log is captured there; finally restores it even if
        // the wait fails.
        Console.SetOut(log);
        LauncherUI launcher = Start();
        try
        {
            RunUntil(() => log.ToString().Contains(networkDown ? "Error While Sending: " : "Error While Sending: HTTP/1.1 404"));
        }
        finally
        {
            Console.SetOut(console);
        }
        Assert.Equal("", launcher._versionLabel.text);
        // After the failure nothing past the record is requested.
        Assert.Equal(new[] { "/WARHALLLAUNCHER/102.json" }, _requested);
    }

    [Fact]
    public void InstalledVersionsShowTheLauncherVersionAndPlayTheCurrentGameWithoutDownload()
    {
        // The installed version 1.01 is the one an update saves, so no game file is downloaded.
        Install("Launcher/Launcher_Data/launcher.json", "{\"Version\": \"2.3\"}");
        Install("Warhall_Data/version.json", "{\"Version\": \"1.01\"}");
        LauncherUI launcher = Start();
        RunUntil(() => launcher._play.gameObject.activeSelf);
        Assert.Equal("2.3", launcher._versionLabel.text);
        Assert.DoesNotContain(_requested, path => path.StartsWith("/Windows/"));
    }

    [Fact]
    public void InstalledVersionsOnMacReadTheFileBesideTheAppAndDeleteTheStaleDataFolder()
    {
        // On Mac the launcher's file sits beside Contents, the folder above dataPath.
        Install("Launcher.app/launcher.json", "{\"Version\": \"2.3\"}");
        Install("Warhall_Data/level1.txt", "stale");
        LauncherUI launcher = Start("Mac OS X");
        RunUntil(() => launcher._play.gameObject.activeSelf);
        Assert.Equal("2.3", launcher._versionLabel.text);
        Assert.False(Directory.Exists(Path.Combine(_root, "Warhall_Data")));
    }

    [Fact]
    public void UpdateDownloadsTheMissingAndChangedFilesAndSavesTheVersion()
    {
        // Warhall.exe matches the server and level1 differs, while level2 is missing, so exactly
        // level1 and level2 must be fetched, in that order.
        Install("Warhall.exe", File.ReadAllText(Path.Combine(_server, "Windows/Warhall.exe")));
        Install("Warhall_Data/level1.txt", "changed");
        // The pause keeps the first file half done long enough for the progress check below.
        _pause = 300;
        LauncherUI launcher = Start();
        RunUntil(() => launcher._fileProgressBar.value > 0 && launcher._fileProgressBar.value < 1);
        RunUntil(() => launcher._play.gameObject.activeSelf);
        Assert.Equal(new[] { "/Windows/Warhall_Data/level1.txt", "/Windows/Warhall_Data/level2.txt" }, _requested.Where(path => path.StartsWith("/Windows/")));
        foreach (string file in new[] { "Warhall_Data/level1.txt", "Warhall_Data/level2.txt" })
            Assert.Equal(File.ReadAllText(Path.Combine(_server, "Windows", file)), File.ReadAllText(Path.Combine(_root, file)));
        Assert.Equal(1, launcher._totalProgressBar.value);
        Assert.Contains("\"1.01\"", File.ReadAllText(Path.Combine(_root, "Warhall_Data/version.json")));
    }

    [Fact]
    public void UpdateUnderMaintenanceShowsTheMaintenanceText()
    {
        // A latest version of "U" means maintenance, and the hashes must not be fetched.
        File.WriteAllText(Path.Combine(_server, "WARHALLLAUNCHER/102/version.json"), "{\"Version\": \"U\"}");
        LauncherUI launcher = Start();
        RunUntil(() => launcher._feedbackText.text == "Under maintenance. We will be back soon.");
        Assert.DoesNotContain("/hashes/Windows/hashes.json", _requested);
    }

    [Fact]
    public void UpdateWithTheLatestVersionUnreachableShowsServerUnreachable()
    {
        File.Delete(Path.Combine(_server, "WARHALLLAUNCHER/102/version.json"));
        LauncherUI launcher = Start();
        RunUntil(() => launcher._feedbackText.text == "Server unreachable");
    }

    [Fact]
    public void RetryAfterAFileWithAWrongHashDownloadsAgain()
    {
        string level = Path.Combine(_server, "Windows/Warhall_Data/level1.txt");
        string text = File.ReadAllText(level);
        // The server's copy now fails its hash, so the launcher must offer Retry and not Play.
        File.WriteAllText(level, "corrupt");
        LauncherUI launcher = Start();
        RunUntil(() => launcher._retry.gameObject.activeSelf);
        Assert.False(launcher._play.gameObject.activeSelf);
        File.WriteAllText(level, text);
        PlayerLoop.Invoke(launcher.RetryDownload);
        // Retry must hide at once, before any frame runs.
        Assert.False(launcher._retry.gameObject.activeSelf);
        RunUntil(() => launcher._play.gameObject.activeSelf);
    }

    [Fact]
    public void UpdateClearsAFileWhereAFolderMustBeAndAFolderWhereAFileMustBe()
    {
        // A file named Warhall_Data and a folder named Warhall.exe, each blocking what the game
        // needs there.
        Install("Warhall_Data", "a file");
        Install("Warhall.exe/old.txt", "a folder");
        LauncherUI launcher = Start();
        RunUntil(() => launcher._play.gameObject.activeSelf);
        Assert.True(File.Exists(Path.Combine(_root, "Warhall_Data/level1.txt")));
        Assert.True(File.Exists(Path.Combine(_root, "Warhall.exe")));
    }

    [Fact]
    public void AnnouncementImageIsFittedToItsPanel()
    {
        LauncherUI launcher = Start();
        RunUntil(() => launcher._announcementImage.sprite != null);
        // The shipped announcement.png, fitted inside the 800x500 panel, is expected at 666x500.
        Assert.Contains("image 666x500", Program.Describe(launcher));
    }

    [Fact]
    public void AnnouncementWithoutTheImageShowsTheVideoFittedToItsTexture()
    {
        File.Delete(Path.Combine(_server, "media/announcement.png"));
        LauncherUI launcher = Start();
        RunUntil(() => launcher._announcmentVideo.activeSelf);
        // 800x450 is the 1920x1080 texture scaled to the panel's full width: 1080 × 800 / 1920 =
        // 450.
        Assert.Contains("video " + _url + "media/announcement.mp4 800x450", Program.Describe(launcher));
    }

    [Fact]
    public void PlayOnMacStartsTheGameMadeExecutableAndQuits()
    {
        LauncherUI launcher = Start("Mac OS X");
        string game = Path.Combine(_root, "Warhall.app/Contents/MacOS/Warhall");
        // Play alone is not enough here; the game file must also carry the user's execute bit.
        RunUntil(() => launcher._play.gameObject.activeSelf && File.GetUnixFileMode(game).HasFlag(UnixFileMode.UserExecute));
        PlayerLoop.Invoke(launcher.LaunchGame);
        // Application.Quit in the engine sets this flag.
        Assert.True(PlayerLoop.quit);
    }

    [Fact]
    public void CleanInstallKeepsOnlyTheSaveAndDownloadsEveryFileAgainWithOrWithoutThePersistentFolder()
    {
        Install("Warhall_Data/version.json", "{\"Version\": \"1.01\"}");
        foreach (string file in new[] { "Warhall.exe", "Warhall_Data/level1.txt", "Warhall_Data/level2.txt" })
            Install(file, File.ReadAllText(Path.Combine(_server, "Windows", file)));
        LauncherUI launcher = Start();
        RunUntil(() => launcher._play.gameObject.activeSelf);
        // Every file already matches, so the first run downloads nothing.
        Assert.Empty(_requested.Where(path => path.StartsWith("/Windows/")));
        PlayerLoop.Invoke(launcher.CleanInstall);
        RunUntil(() => launcher._play.gameObject.activeSelf);
        // The clean install fetches all three game files again, with no save folder present.
        Assert.Equal(3, _requested.Count(path => path.StartsWith("/Windows/")));
        Install("save/Warhall/gamesave.save", "save");
        Install("save/Warhall/options.ini", "options");
        // Only gamesave.save may survive the clean install, not the options or the cache.
        Install("save/Warhall/cache/level1", "cache");
        PlayerLoop.Invoke(launcher.CleanInstall);
        RunUntil(() => launcher._play.gameObject.activeSelf);
        Assert.Equal(new[] { Path.Combine(_root, "save/Warhall/gamesave.save") }, Directory.GetFileSystemEntries(Path.Combine(_root, "save/Warhall")));
        // Three more downloads make six.
        Assert.Equal(6, _requested.Count(path => path.StartsWith("/Windows/")));
    }
}
