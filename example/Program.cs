// Plays the host that Unity would be: sets what the engine reports, builds the scene and runs
// frames in real time until stopped.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using Zallelia.Dbtool.Client;

public static class ExampleHost
{
    public static void Main()
    {
        Screen.width = 2048;
        Screen.height = 1536;
        var root = Path.Combine(Path.GetTempPath(), "BannerExample");
        Application.companyName = "ExampleCompany";
        Application.productName = "ExampleGame";
        Application.dataPath = Path.Combine(root, "Game", "ExampleGame_Data");
        Application.persistentDataPath = Path.Combine(root, "Persistent");
        Application.platform = RuntimePlatform.IPhonePlayer;
        BuildScene();
        Run(() => false);
    }

    /// A BannerSystem, and a panel with three slots under it: two uGUI slots and a quad slot.
    public static BannerSystem BuildScene()
    {
        var system = new GameObject().AddComponent<BannerSystem>();
        system.platformConfigs = new[]
        {
            new BannerSystem.PlatformConfig { platform = BannerApiWrapper.Platforms.iOSAppStore, gameId = "example-game" }
        };
        system.updateInterval = 60f;
        system.retryInterval = 5f;
        system.fadeTime = 0.5f;
        system.alignment = BannerSystem.Alignment.Left;
        system.logging = true;

        var panel = new GameObject().AddComponent<RectTransform>();
        system.bannerSlots = new BannerSlot[] { AddSlot<uGUIBannerSlot, Image>(panel), AddSlot<QuadBannerSlot, MeshRenderer>(panel), AddSlot<uGUIBannerSlot, Image>(panel) };
        return system;
    }

    /// Runs frames of real time until done says so.
    public static void Run(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        var last = clock.Elapsed;
        while (!done())
        {
            Thread.Sleep(15);
            var now = clock.Elapsed;
            EngineLoop.RunFrame((float)(now - last).TotalSeconds);
            last = now;
        }
    }

    private static TSlot AddSlot<TSlot, TImage>(RectTransform panel) where TSlot : BannerSlot, new() where TImage : Component, new()
    {
        var slot = new GameObject();
        slot.AddComponent<RectTransform>().parent = panel;
        slot.AddComponent<TImage>();
        return slot.AddComponent<TSlot>();
    }
}
