/*
 * Checks BannerSystem start-up and the PlatformPath helpers. A system whose only config is for
 * SteamWindows with another gameId must destroy itself without posting anything. Split, Combine
 * and GetRelativePath are checked on fixed inputs, and the game data and root paths against the
 * host's setup. The persistent path keeps its first answer, and is mapped per platform with
 * optional company and product names. The cache is cleared through reflection so each platform
 * case is computed anew.
 */
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;
using Zallelia.Dbtool.Client;

public class SystemTests : HostTest
{
    [Fact]
    public void SystemWithoutConfigForItsPlatformDestroysItself()
    {
        var system = ExampleHost.BuildScene();
        system.platformConfigs = new[] { new BannerSystem.PlatformConfig { platform = BannerApiWrapper.Platforms.SteamWindows, gameId = "other" } };
        // Several frames give the system time to start up and remove itself.
        for (var i = 0; i < 3; i++) EngineLoop.RunFrame(0.02f);

        Assert.Null(system.gameObject.GetComponent<BannerSystem>());
        Assert.Contains("Configuration is null! Destroying Object", Log);
        // Destruction must come before any JSON is posted.
        Assert.DoesNotContain("Posting Json", Log);
    }

    [Fact]
    public void PathsAreSplitCombinedAndMadeRelative()
    {
        // The root "/" is kept as its own first segment so Combine can rebuild the absolute path.
        Assert.Equal(new[] { "/", "a", "b", "c" }, PlatformPath.Split("/a/b/c"));
        Assert.Equal("/a/b/c", PlatformPath.Combine(PlatformPath.Split("/a/b/c")));
        // From /a/d, going up one level and into b/c reaches /a/b/c.
        Assert.Equal(Path.Combine("..", "b", "c"), PlatformPath.GetRelativePath("/a/b/c", "/a/d"));
        // Identical paths give an empty string, not ".".
        Assert.Equal(string.Empty, PlatformPath.GetRelativePath("/a/b", "/a/b"));
        Assert.Equal(Application.dataPath, PlatformPath.GetGameDataPath());
        Assert.Equal(Path.Combine(Root, "Games", "Game"), PlatformPath.GetGameRootPath());
    }

    [Fact]
    public void PersistentPathMovesToLocalAppDataOrApplicationSupportAndStays()
    {
        Assert.Equal(Persistent, PlatformPath.GetPersistentPath());
        Application.persistentDataPath = "/elsewhere";
        // A later change to the engine's path is ignored because the first result is kept.
        Assert.Equal(Persistent, PlatformPath.GetPersistentPath());

        // On macOS the Caches folder is replaced by Application Support.
        Assert.Equal("/Users/u/Library/Application Support/Company/Product", PersistentPath(RuntimePlatform.OSXPlayer, "/Users/u/Library/Caches/Company/Product"));
        // Linux keeps the engine's path unchanged.
        Assert.Equal("/home/u/.config/unity3d/Company/Product", PersistentPath(RuntimePlatform.LinuxPlayer, "/home/u/.config/unity3d/Company/Product"));
        // On Windows, Roaming is replaced by Local.
        Assert.Equal("/Users/u/AppData/Local/Company/Product", PersistentPath(RuntimePlatform.WindowsPlayer, "/Users/u/AppData/Roaming/Company/Product"));
        // Set names replace the last two folders, as the next assertion shows.
        PlatformPath.CompanyName = "Studio";
        PlatformPath.ProductName = "Game";
        Assert.Equal("/Users/u/AppData/Local/Studio/Game", PersistentPath(RuntimePlatform.WindowsPlayer, "/Users/u/AppData/Roaming/Company/Product"));
        // Clears the value kept from the last case so it is not carried forward.
        ForgetPersistentPath();
    }

    /// PlatformPath keeps its first answer for the process, so it is made to forget it.
    private static string PersistentPath(RuntimePlatform platform, string enginePath)
    {
        // Must come first, or the kept value would be returned without reading the new platform
        // and path.
        ForgetPersistentPath();
        Application.platform = platform;
        Application.persistentDataPath = enginePath;
        return PlatformPath.GetPersistentPath();
    }

    private static void ForgetPersistentPath()
    {
        typeof(PlatformPath).GetField("persistentDataPath", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
    }
}
