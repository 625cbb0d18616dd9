using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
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

    private static readonly string DataFile = Path.Combine(Root, "Service", "banners.json");

    private readonly StringWriter log = new StringWriter();
    private readonly TextWriter console = Console.Out;
    private HttpListener service;

    protected HostTest()
    {
        Application.companyName = "Company";
        Application.productName = "Product";
        PlatformPath.CompanyName = PlatformPath.ProductName = null;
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

    private int Port { get; }

    protected string Log
    {
        get { return log.ToString(); }
    }

    /// What the banner service logged of the statistics it was sent.
    protected static string Statistics
    {
        get
        {
            var file = Path.Combine(Root, "Service", "statistics.log");
            return File.Exists(file) ? File.ReadAllText(file) : string.Empty;
        }
    }

    public void Dispose()
    {
        Console.SetOut(console);
        EngineLoop.Clear();
        service?.Close();
    }

    /// The service's banners: one for each id, with the transparent placeholder after the first.
    protected static string Banners(params string[] ids)
    {
        var banners = ids.Select(id => "{\"BannerId\": \"" + id + "\", \"AdvertisingLink\": \"https://example.com/" + id + "\", \"Version\": 1}").ToList();
        banners.Insert(1, "{\"BannerId\": \"dae48278-181c-4277-918f-2c0768fa1f27\", \"Version\": 1}");
        return "[" + string.Join(",", banners) + "]";
    }

    protected static void WriteData(string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(DataFile));
        File.WriteAllText(DataFile, json);
    }

    protected void StartService()
    {
        service = BannerService.Start(Port, DataFile);
    }

    protected void StopService()
    {
        service.Close();
    }

    /// The scene as the example builds it, with short fades and retries.
    protected static BannerSystem StartScene()
    {
        var system = ExampleHost.BuildScene();
        system.fadeTime = 0.2f;
        system.retryInterval = 0.3f;
        return system;
    }

    /// Whether the first slots show these banners, in this order, faded in.
    protected static bool Shown(BannerSystem system, params string[] ids)
    {
        var wrapper = system.GetComponent<BannerApiWrapper>();
        var slots = system.bannerSlots.Take(ids.Length).ToList();
        return slots.Select(slot => slot.banner?.BannerId).SequenceEqual(ids)
            && slots.All(slot => Picture(slot) == wrapper.GetImage(slot.banner.ImagePath)?.texture && Alpha(slot) == 1f);
    }

    protected static int Count(string text, string part)
    {
        return text.Split(part).Length - 1;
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
