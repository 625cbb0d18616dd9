using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Zallelia.Dbtool.Client;

public class BannerTests : HostTest
{
    /// <summary>
    /// Under Persistent, the AppData/Local path, not under Application.persistentDataPath, which
    /// HostTest points at LocalLow.
    /// </summary>
    private static readonly string Cache = Path.Combine(Persistent, "Cache", "Banners", "BannerCache");

    [Fact]
    public void BannersAreDownloadedCachedShownInOrderLaidOutAndViewed()
    {
        WriteData(Banners("A", "B", "C"));
        StartService();
        var system = StartScene();
        // Banners puts the transparent placeholder second, yet the three slots are expected to
        // show A, B and C, with one VIEW statistic for each.
        RunUntil(() => Shown(system, "A", "B", "C") && Count(Statistics, "\"VIEW\"") == 3);

        foreach (var slot in system.bannerSlots)
        {
            // The image and its version file share a name; the version file holds the Version the
            // service gave, 1 from Banners.
            var name = Path.GetFileNameWithoutExtension(slot.banner.ImagePath);
            Assert.Equal(Path.Combine(Cache, "Banners", name + ".png"), slot.banner.ImagePath);
            Assert.True(File.Exists(slot.banner.ImagePath));
            Assert.Equal("1", File.ReadAllText(Path.Combine(Cache, "Versions", name + ".txt")));
            Assert.Equal(334, Picture(slot).width);
            Assert.Equal(156, Picture(slot).height);
            Assert.Contains("\"BannerId\":\"" + slot.banner.BannerId + "\"", Statistics);
        }

        // Left alignment from BuildScene: centres at 334 / 2 = 167, then 167 + 334 + 10 = 511 and
        // 511 + 344 = 855.
        AssertLayout(system, 334, 156, 167f, 511f, 855f);
    }

    [Fact]
    public void RefreshDownloadsOnlyNewImagesAndKeepsStayingBannersInTheirSlots()
    {
        var system = ShowRefreshing();
        var wrapper = system.GetComponent<BannerApiWrapper>();
        var spriteOfA = wrapper.GetImage(system.bannerSlots[0].banner.ImagePath);
        var pathOfB = system.bannerSlots[1].banner.ImagePath;

        // Three config requests mean two refreshes with unchanged data, and still no image was
        // fetched again.
        RunUntil(() => Count(Log, "POST /api/Banner/GetBanners") == 3);
        Assert.Equal(3, Count(Log, "GET /banners/"));

        // A and C stay in their slots 0 and 2, D takes B's slot as the only new download, A keeps
        // its very sprite and B's image is let go.
        WriteData(Banners("C", "A", "D"));
        RunUntil(() => Shown(system, "A", "D", "C"));
        Assert.Equal(4, Count(Log, "GET /banners/"));
        Assert.Equal(1, Count(Log, "GET /banners/D/"));
        Assert.Same(spriteOfA, wrapper.GetImage(system.bannerSlots[0].banner.ImagePath));
        Assert.Null(wrapper.GetImage(pathOfB));
    }

    [Fact]
    public void RefreshDropsBannersWhoseImagesFailAndFillsTheGapsLater()
    {
        var system = ShowRefreshing();
        var wrapper = system.GetComponent<BannerApiWrapper>();

        // F and G get image URLs that answer Not Found, so only C is left, in slot 0.
        WriteData(WithLostImage(WithLostImage(Banners("C", "F", "G"), "F"), "G"));
        RunUntil(() => Shown(system, "C") && wrapper.BannerCount == 1);

        WriteData(Banners("C", "H", "I"));
        RunUntil(() => Shown(system, "C", "H", "I"));

        WriteData(Banners("I"));
        RunUntil(() => Shown(system, "I") && wrapper.BannerCount == 1);
    }

    /// <summary>
    /// Nothing listens on the proxy port yet, so the first request fails outright.
    /// </summary>
    [Fact]
    public void ConfigRequestThatFailsOrIsNoBannerJsonIsRetried()
    {
        var system = StartScene();
        RunUntil(() => Count(Log, "Banner Request Failed") == 1);

        // A body the banner code can't read as banners: it logs the JSON warning and counts as a
        // second failure.
        WriteData("[{\"BannerId\": \"A\", \"Version\": \"new\"}]");
        StartService();
        RunUntil(() => Count(Log, "Banner Request Failed") == 2);
        Assert.Contains("Unable to read Json response", Log);

        WriteData(Banners("A", "B", "C"));
        RunUntil(() => Shown(system, "A", "B", "C"));
    }

    [Fact]
    public void ScreenSizeChangeRedoesLayoutAndAsksForBannersAtTheNewSize()
    {
        Screen.width = 1024;
        Screen.height = 768;
        WriteData(Banners("A", "B", "C"));
        StartService();
        var system = StartScene();
        system.alignment = BannerSystem.Alignment.Right;
        RunUntil(() => Shown(system, "A", "B", "C"));
        Assert.All(system.bannerSlots, slot => Assert.Equal(167, Picture(slot).width));
        // 1024 wide gives 167x78 banners and a panel of 3 × 167 + 20 = 521; Right alignment puts
        // slot 0 rightmost, at 521 − 83.5 = 437.5.
        AssertLayout(system, 167, 78, 437.5f, 260.5f, 83.5f);

        Screen.width = 2048;
        Screen.height = 1536;
        // One frame redoes the layout; the pictures stay 167 wide until the config is asked for
        // again at 334x156 and the new images arrive.
        EngineLoop.RunFrame(0.02f);
        AssertLayout(system, 334, 156, 855f, 511f, 167f);
        RunUntil(() => Log.Contains("\"BannerWidth\":334,\"BannerHeight\":156"));
        RunUntil(() => Shown(system, "A", "B", "C") && system.bannerSlots.All(slot => Picture(slot).width == 334));
    }

    /// A scene that shows A, B and C and asks for the config again every 0.3 s.
    private BannerSystem ShowRefreshing()
    {
        WriteData(Banners("A", "B", "C"));
        StartService();
        var system = StartScene();
        system.updateInterval = 0.3f;
        RunUntil(() => Shown(system, "A", "B", "C"));
        return system;
    }

    /// Gives the banner an image URL that the service answers with Not Found.
    private static string WithLostImage(string banners, string id)
    {
        // The service keeps a BannerUrl it is given; "/lost/F.png" is no /banners/ path, so its
        // Image gives null and a 404.
        return banners.Replace("\"" + id + "\",", "\"" + id + "\", \"BannerUrl\": \"http://banner-service.example/lost/" + id + ".png\",");
    }

    /// The panel holds three banners with 10 between them; each slot is placed by its centre.
    private static void AssertLayout(BannerSystem system, float width, float height, params float[] centres)
    {
        var panel = system.bannerSlots[0].transform.parent.GetComponent<RectTransform>();
        Assert.Equal(new Vector2(3 * width + 20f, height), panel.sizeDelta);
        // Each slot's y is half the banner height, e.g. 78 for 156.
        Assert.Equal(centres.Select(x => new Vector2(x, height / 2f)), system.bannerSlots.Select(slot => slot.GetComponent<RectTransform>().anchoredPosition));
        Assert.All(system.bannerSlots, slot => Assert.Equal(new Vector2(width, height), slot.GetComponent<RectTransform>().sizeDelta));
    }
}
