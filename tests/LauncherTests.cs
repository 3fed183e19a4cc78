using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Each test makes the launcher's screen as the example does and drives it with the stand-in's loop,
// against a server on this machine that serves a copy of stubs/server.
public class LauncherTests
{
    private static readonly string _url;
    private static readonly List<string> _requested = new List<string>();
    private static string _server;
    private readonly string _root = Directory.CreateTempSubdirectory().FullName;

    static LauncherTests()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(_url);
        listener.Start();
        Environment.SetEnvironmentVariable("FIREBASE_DB", _url);
        Task.Run(async () =>
        {
            while (true)
                Serve(await listener.GetContextAsync());
        });
    }

    public LauncherTests()
    {
        _server = Path.Combine(_root, "server");
        foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "server"), "*", SearchOption.AllDirectories))
        {
            string copy = Path.Combine(_server, Path.GetRelativePath(Path.Combine(AppContext.BaseDirectory, "server"), file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        string record = Path.Combine(_server, "WARHALLLAUNCHER/102.json");
        File.WriteAllText(record, File.ReadAllText(record).Replace("http://127.0.0.1:8000", _url.TrimEnd('/')));
        lock (_requested)
            _requested.Clear();
    }

    private static void Serve(HttpListenerContext context)
    {
        lock (_requested)
            _requested.Add(context.Request.Url.AbsolutePath);
        string file = Path.Combine(_server, context.Request.Url.AbsolutePath.TrimStart('/'));
        if (File.Exists(file))
            context.Response.OutputStream.Write(File.ReadAllBytes(file));
        else
            context.Response.StatusCode = 404;
        context.Response.Close();
    }

    private LauncherUI Start(string os = "Windows")
    {
        Application.dataPath = os == "Windows" ? Path.Combine(_root, "Launcher", "Launcher_Data") : Path.Combine(_root, "Launcher.app", "Contents");
        Directory.CreateDirectory(Application.dataPath);
        SystemInfo.operatingSystem = os;
        Application.persistentDataPath = Path.Combine(_root, "save", "Launcher");
        return Program.MakeScreen();
    }

    private static void RunUntil(Func<bool> done)
    {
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
}
