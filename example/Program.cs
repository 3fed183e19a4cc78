// The example host: does the part of Unity's work that the launcher's scene does, and runs the player loop.
// Usage: dotnet run --project example -- <launcher data folder> <Windows|Mac OS X> <persistent data folder>
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

/// <summary>
/// Does the part of Unity the launcher's scene needs: it builds the screen, turns console lines
/// into button presses, steps frames and prints the screen each time it changes.
/// </summary>
public static class Program
{
    /// <summary>
    /// Set by the reader thread once standard input closes and read by the main loop on another
    /// thread, hence volatile.
    /// </summary>
    private static volatile bool _inputEnded;

    public static void Main(string[] args)
    {
        Application.dataPath = args[0];
        SystemInfo.operatingSystem = args[1];
        Application.persistentDataPath = args[2];
        LauncherUI launcher = MakeScreen();
        ConcurrentQueue<string> presses = new ConcurrentQueue<string>();
        // ReadLine blocks, so input is read on a background thread and only queued; the presses
        // reach the launcher from the loop's own thread.
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
                presses.Enqueue(line.Trim());
            _inputEnded = true;
        }) { IsBackground = true }.Start();

        string shown = null;
        // Stops after Application.Quit, or once input has closed and every queued press has been
        // handled.
        while (!PlayerLoop.quit && !(_inputEnded && presses.IsEmpty))
        {
            while (presses.TryDequeue(out string press))
                PlayerLoop.Invoke(() => Press(launcher, press));
            PlayerLoop.Frame();
            string screen = Describe(launcher);
            // Only a changed description is printed, so the output has one line per change of
            // screen.
            if (screen != shown)
                Console.WriteLine(shown = screen);
            Thread.Sleep(15);
        }
    }

    // The launcher's screen, made and wired as its scene would make it.
    public static LauncherUI MakeScreen()
    {
        // Every GameObject registers itself with the loop when it is made, so the scene is reset
        // first; no frame runs until MakeScreen returns, so the launcher's Awake and Start find
        // every field below already set.
        PlayerLoop.NewScene();
        GameObject canvas = new GameObject("Canvas", typeof(RectTransform));
        LauncherUI launcher = new GameObject("Launcher").AddComponent<LauncherUI>();
        launcher._play = Make<Button>("Play", canvas, false);
        launcher._retry = Make<Button>("Retry", canvas, false);
        launcher._feedbackText = Make<Text>("Feedback", canvas, true);
        launcher._versionLabel = Make<Text>("Version", canvas, true);
        Image panel = Make<Image>("Announcement", canvas, true);
        // Describe reads this panel size for both the image and the video; the tests expect it
        // refitted to the media, as 800x450 for the video.
        panel.GetComponent<RectTransform>().sizeDelta = new Vector2(800, 500);
        launcher._announcementImage = Make<Image>("AnnouncementImage", panel.gameObject, false);
        VideoPlayer video = Make<VideoPlayer>("AnnouncementVideo", panel.gameObject, false);
        video.targetTexture = new RenderTexture(1920, 1080, 0);
        launcher._announcmentVideo = video.gameObject;
        launcher._downloadUI = Make<Image>("Download", canvas, false).gameObject;
        launcher._totalProgressBar = Make<Slider>("TotalProgress", launcher._downloadUI, true);
        launcher._fileProgressBar = Make<Slider>("FileProgress", launcher._downloadUI, true);
        foreach (Slider slider in new[] { launcher._totalProgressBar, launcher._fileProgressBar })
            slider.gameObject.AddComponent<SliderValueToText>()._slider = slider;
        return launcher;
    }

    /// <summary>
    /// An inactive object stays registered, but the loop skips it and its children until it is
    /// activated.
    /// </summary>
    private static T Make<T>(string name, GameObject parent, bool active) where T : Component
    {
        GameObject gameObject = new GameObject(name, typeof(RectTransform), typeof(T));
        gameObject.transform.parent = parent.transform;
        gameObject.SetActive(active);
        return gameObject.GetComponent<T>();
    }

    private static void Press(LauncherUI launcher, string press)
    {
        // Play and retry count only while their button is shown; clean always counts, and any
        // other line is ignored.
        if (press == "play" && launcher._play.gameObject.activeSelf)
            launcher.LaunchGame();
        else if (press == "retry" && launcher._retry.gameObject.activeSelf)
            launcher.RetryDownload();
        else if (press == "clean")
            launcher.CleanInstall();
    }

    // One line for what the screen shows.
    public static string Describe(LauncherUI launcher)
    {
        List<string> shown = new List<string> { "version " + launcher._versionLabel.text };
        if (launcher._feedbackText.gameObject.activeSelf)
            shown.Add(launcher._feedbackText.text);
        if (launcher._downloadUI.activeSelf)
            shown.Add("total " + launcher._totalProgressBar.GetComponent<Text>().text + ", file " + launcher._fileProgressBar.GetComponent<Text>().text);
        Vector2 size = launcher._announcementImage.transform.parent.GetComponent<RectTransform>().sizeDelta;
        if (launcher._announcementImage.gameObject.activeSelf)
            shown.Add("image " + size.x + "x" + size.y);
        if (launcher._announcmentVideo.activeSelf)
            shown.Add("video " + launcher._announcmentVideo.GetComponent<VideoPlayer>().url + " " + size.x + "x" + size.y);
        if (launcher._play.gameObject.activeSelf)
            shown.Add("[Play]");
        if (launcher._retry.gameObject.activeSelf)
            shown.Add("[Retry]");
        // For example "version 2.3 | [Play]" when only the version and Play are shown.
        return string.Join(" | ", shown);
    }
}
