using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Zallelia.Dbtool.Client;

// The engine stand-in, PlatformPath and BannerApi keep static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// Plays the host as the example does, on a Windows player whose engine path PlatformPath moves
/// to AppData/Local/Company/Product; each test gets an empty scene, cache and log.
public abstract class HostTest : IDisposable
{
    protected static readonly string Root = Path.Combine(Path.GetTempPath(), "BannerTests");
    protected static readonly string Persistent = Path.Combine(Root, "AppData", "Local", "Company", "Product");

    private readonly StringWriter log = new StringWriter();
    private readonly TextWriter console = Console.Out;

    protected HostTest()
    {
        Application.companyName = "Company";
        Application.productName = "Product";
        Application.dataPath = Path.Combine(Root, "Games", "Game", "Game_Data");
        Application.persistentDataPath = Path.Combine(Root, "AppData", "LocalLow", "Company", "Product");
        Application.platform = RuntimePlatform.WindowsPlayer;
        Screen.width = 2048;
        Screen.height = 1536;
        EngineLoop.Clear();
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
        // Nothing listens there until a test starts the banner service on it.
        Port = FreePort();
        WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + Port);
        Console.SetOut(TextWriter.Synchronized(log));
    }

    protected int Port { get; }

    protected string Log
    {
        get { return log.ToString(); }
    }

    public void Dispose()
    {
        Console.SetOut(console);
        EngineLoop.Clear();
    }

    /// Runs frames in real time until done, and fails after ten seconds.
    protected static void RunUntil(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        ExampleHost.Run(() => done() || clock.Elapsed > TimeSpan.FromSeconds(10));
        Assert.True(done(), "timed out");
    }

    protected static float Alpha(BannerSlot slot)
    {
        return slot is QuadBannerSlot ? slot.GetComponent<MeshRenderer>().material.color.a : slot.GetComponent<Image>().color.a;
    }

    protected static Texture Picture(BannerSlot slot)
    {
        return slot is QuadBannerSlot ? slot.GetComponent<MeshRenderer>().material.mainTexture : slot.GetComponent<Image>().sprite?.texture;
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
