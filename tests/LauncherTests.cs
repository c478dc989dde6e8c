using System.IO.Compression;
using System.Net;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

public class LauncherTests
{
    static Dictionary<string, byte[]> served = new();
    /// <summary>
    /// Next excludes its upper bound, so the port falls between 20000 and 29999.
    /// </summary>
    static string address = "http://127.0.0.1:" + Random.Shared.Next(20000, 30000);
    /// <summary>
    /// The initializer also points persistentDataPath at a new temporary folder, so each test
    /// installs into its own empty directory.
    /// </summary>
    string build = (Application.persistentDataPath = Directory.CreateTempSubdirectory().FullName) + "/game_build/";
    ProgressBar progressBar;
    Button actionButton;

    string Text => progressBar.Q<Label>(null).text;

    static LauncherTests()
    {
        HttpListener server = new() { Prefixes = { address + "/" } };
        server.Start();
        Task.Run(() => {
            while (true)
            {
                HttpListenerContext context = server.GetContext();
                // Unpublished paths get 404 with an empty body.
                context.Response.StatusCode = served.TryGetValue(context.Request.Url.AbsolutePath, out byte[] body) ? 200 : 404;
                context.Response.Close(body ?? [], false);
            }
        });
    }

    // zipped without the run bit
    void Publish(string version, bool zip = true)
    {
        Environment.SetEnvironmentVariable("LAUNCHER_SERVER", address);
        string game = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(game + "/version.txt", version);
        File.WriteAllBytes(game + "/WOP.x86_64", File.ReadAllBytes(AppContext.BaseDirectory + "stubs/game/WOP.x86_64"));
        ZipFile.CreateFromDirectory(game, game + ".zip");
        // The whole map is replaced, so files from an earlier Publish stop being served.
        served = new() { ["/download/version.txt"] = File.ReadAllBytes(game + "/version.txt") };
        // With zip false only version.txt is served, and the archive request gets 404.
        if (zip) served["/download/WOP_Linux.zip"] = File.ReadAllBytes(game + ".zip");
    }

    void Play()
    {
        // Up to 500 frames of 0.1 s game time, with 20 ms real sleeps so background downloads can
        // finish; Text may still be null before the label is first set.
        for (int frame = 0; frame < 500 && Text != "ready" && Text?.StartsWith("error") != true; frame++, Thread.Sleep(20))
            Engine.Update(0.1f);
        Engine.Update(0.1f);
    }

    void StartLauncher()
    {
        (progressBar, actionButton) = Program.StartLauncher();
        Play();
    }

    [Fact]
    public void FreshInstallDownloadsAndInstalls()
    {
        Publish("2");
        StartLauncher();
        Assert.Equal(("ready", 100f, "2"), (Text, progressBar.value, File.ReadAllText(build + "version.txt")));
        Assert.True(File.GetUnixFileMode(build + "WOP.x86_64").HasFlag(UnixFileMode.UserExecute));
    }

    [Fact]
    public void CurrentVersionIsKeptWithoutDownload()
    {
        Publish("2", zip: false);
        File.WriteAllText(Directory.CreateDirectory(build).FullName + "version.txt", "2");
        StartLauncher();
        Assert.Equal(("ready", 100f), (Text, progressBar.value));
    }

    [Fact]
    public void NetworkFailuresShowErrorsWithTheButtonDisabled()
    {
        Publish("2", zip: false);
        StartLauncher();
        // A missing archive gives the download error; port 1 then makes the version check itself
        // fail.
        Assert.Equal(("error: download network", false), (Text, actionButton.enabledSelf));
        Environment.SetEnvironmentVariable("LAUNCHER_SERVER", "http://127.0.0.1:1");
        StartLauncher();
        Assert.Equal(("error: version network", false), (Text, actionButton.enabledSelf));
    }

    [Fact]
    public void ClickWhenReadyStartsTheGame()
    {
        Publish("2");
        StartLauncher();
        Assert.True(actionButton.enabledSelf);
        actionButton.SendEvent(new ClickEvent());
        Engine.Update(0.1f);
        Assert.False(actionButton.enabledSelf);
    }

    [Fact]
    public void HoverTurnsTheTextYellowThenWhite()
    {
        StartLauncher();
        actionButton.SendEvent(new MouseEnterEvent());
        Assert.Equal(Color.yellow, actionButton.style.color);
        actionButton.SendEvent(new MouseLeaveEvent());
        Assert.Equal(Color.white, actionButton.style.color);
    }

    [Fact]
    public void HourlyCheckInstallsANewerBuild()
    {
        Publish("1");
        StartLauncher();
        actionButton.SendEvent(new ClickEvent());
        Publish("2");
        // One frame of 3600 s makes any wait of up to an hour due at once.
        Engine.Update(3600);
        Play();
        Assert.Equal(("ready", "2", true), (Text, File.ReadAllText(build + "version.txt"), actionButton.enabledSelf));
    }
}
