using System.Text.Json;
using WindowsNotch.Services;

namespace WindowsNotch.Tests;

public class UsageTests
{
    // Only the WPF-free part of UsageTracker is linked here, so it has the implicit constructor;
    // Add, Day and the data are the same code the app runs.
    [Fact]
    public void Time_adds_up_per_day_keeps_forty_days_and_survives_saving()
    {
        var tracker = new UsageTracker();
        var today = DateTime.Today;
        // Forward slashes, which Windows takes too, so the paths read the same on Linux.
        var chat1 = new UsedApp("c:/apps/chat/app-1/chat.exe", "Chat", null, "c:/apps/chat/app-1/Chat.exe");
        var chat2 = new UsedApp("c:/apps/chat/app-2/chat.exe", "Chat", null, "c:/apps/chat/app-2/Chat.exe");

        tracker.Add(today.AddDays(-40), chat1, 600);
        tracker.Add(today.AddDays(-39), chat1, 60);
        tracker.Add(today, chat1, 2);
        tracker.Add(today, chat1, 2);
        tracker.Add(today, chat2, 420);

        Assert.Equal(new[] { UsageTracker.DayKey(today.AddDays(-39)), UsageTracker.DayKey(today) },
            tracker.Data.Days.Keys.Order());
        Assert.Equal(4, tracker.Day(today)[chat1.Key]);
        Assert.Equal(424, tracker.Day(today).Values.Sum());
        Assert.Empty(tracker.Day(today.AddDays(-1)));

        var back = JsonSerializer.Deserialize<UsageData>(JsonSerializer.Serialize(tracker.Data))!;
        Assert.Equal(424, back.Days[UsageTracker.DayKey(today)].Values.Sum());
        Assert.Equal(chat2, back.Apps[chat2.Key]);
        Assert.Equal("chat", back.Apps[chat2.Key].Exe);
    }

    [Fact]
    public void A_gap_in_input_counts_when_short_or_while_playing_but_never_when_very_long()
    {
        Assert.True(UsageTracker.ShouldCount(5, playing: false));
        Assert.False(UsageTracker.ShouldCount(150, playing: false));
        Assert.True(UsageTracker.ShouldCount(150, playing: true));
        Assert.False(UsageTracker.ShouldCount(14_400, playing: true));
    }
}
