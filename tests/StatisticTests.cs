/*
 * Runs the banner service against data for banners A, B and C and checks the statistics the client
 * sends. A click must open the banner's link and post a CLICK record. Clicks made while the
 * service is stopped are written to a pending file. A fresh scene's start-up sends them in one
 * Multiple request and removes the file. A last test checks that the config interval event fires
 * only after the interval has passed.
 */
using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Xunit;
using Zallelia.Dbtool.Client;

public class StatisticTests : HostTest
{
    [Fact]
    public void ClickOpensTheAdvertisingLinkAndSendsAClickStatistic()
    {
        WriteData(Banners("A", "B", "C"));
        StartService();
        var system = StartScene();
        RunUntil(() => Shown(system, "A", "B", "C"));

        // Slot 1 shows banner B, so its link and BannerId are expected.
        system.bannerSlots[1].BannerClicked();
        Assert.Contains("Application.OpenURL: https://example.com/B", Log);
        RunUntil(() => Statistics.Contains("{\"Tag\":\"CLICK\",\"GameId\":\"example-game\",\"BannerId\":\"B\""));
    }

    [Fact]
    public void UnconfirmedStatisticsAreKeptAndSentTogetherByTheNextInit()
    {
        var pending = Path.Combine(Persistent, "Cache", "Banners", "BannerCache", "PendingStatistics.txt");
        WriteData(Banners("A", "B", "C"));
        StartService();
        var system = StartScene();
        // Waiting for all three VIEW records means only the two later clicks end up pending.
        RunUntil(() => Shown(system, "A", "B", "C") && Count(Statistics, "\"VIEW\"") == 3);

        StopService();
        system.bannerSlots[0].BannerClicked();
        system.bannerSlots[2].BannerClicked();
        // One line per click made while the service was down.
        RunUntil(() => File.Exists(pending) && File.ReadAllLines(pending).Length == 2);

        // A new scene is started so the pending file is picked up by a fresh init.
        EngineLoop.Clear();
        StartService();
        StartScene();
        RunUntil(() => !File.Exists(pending));
        // Both pending clicks must arrive in a single POST.
        Assert.Equal(1, Count(Log, "POST /api/Statistic/Multiple"));
        Assert.Contains("\"Tag\":\"CLICK\",\"GameId\":\"example-game\",\"BannerId\":\"A\"", Statistics);
        Assert.Contains("\"Tag\":\"CLICK\",\"GameId\":\"example-game\",\"BannerId\":\"C\"", Statistics);
    }

    [Fact]
    public void IntervalEventIsRaisedOnceTheIntervalHasPassedSinceTheLastConfigRequest()
    {
        WriteData(Banners("A", "B", "C"));
        StartService();
        var system = StartScene();
        var clock = Stopwatch.StartNew();
        EngineLoop.RunFrame(0.02f);
        var wrapper = system.GetComponent<BannerApiWrapper>();
        object sender = null;
        wrapper.GetBannerConfigIntervalElapsed += (s, e) => sender = s;
        // The interval is set after the first frame, so the countdown runs from the scene's
        // start-up request.
        wrapper.GetBannerConfigInterval = TimeSpan.FromMilliseconds(300);

        EngineLoop.RunFrame(0.02f);
        // One 20 ms frame is far short of 300 ms, so no event yet.
        Assert.Null(sender);
        RunUntil(() => sender != null);
        Assert.Same(wrapper, sender);
        // The stopwatch started before the first frame, so it must exceed the interval when the
        // event fires.
        Assert.True(clock.Elapsed > wrapper.GetBannerConfigInterval);
    }
}
