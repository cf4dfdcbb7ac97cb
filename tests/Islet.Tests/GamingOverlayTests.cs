using System.Globalization;
using WindowsNotch.Services;
using WindowsNotch.ViewModels;

namespace WindowsNotch.Tests;

public class GamingOverlayTests
{
    [Fact]
    public void Overlay_shows_its_readings_and_a_dash_without_frames()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var vm = new OverlayViewModel();
        vm.ShowDemo(144, 31, 92, 71, 9.6, 32);
        Assert.Equal(("144", "31%", "92%", "71 °C", "9.6 / 32 GB"),
            (vm.FpsText, vm.CpuText, vm.GpuText, vm.GpuTempText, vm.MemoryText));

        // No frame reading: a dash.
        using var stats = new SystemStats();
        vm.Update(stats, null);
        Assert.Equal("–", vm.FpsText);
    }

    [Fact]
    public void Gpu_use_is_the_busiest_engine_summed_over_its_processes()
    {
        const string a = "luid_0x00000000_0x0000D1A2", b = "luid_0x00000000_0x0000E000";
        var (total, byProcess) = SystemStats.Sum([
            ($"pid_10_{a}_phys_0_eng_0_engtype_3D", 40),
            ($"pid_20_{a}_phys_0_eng_0_engtype_3D", 35),
            ($"pid_10_{a}_phys_0_eng_1_engtype_Copy", 50),
            // The same engine on another card is another engine.
            ($"pid_30_{b}_phys_0_eng_0_engtype_3D", 60),
            ("not a gpu engine instance", 99),
        ]);
        Assert.Equal(75, total);
        Assert.Equal((50.0, 35.0, 60.0), (byProcess[10], byProcess[20], byProcess[30]));
        Assert.Equal(3, byProcess.Count);

        // One engine can't be busier than all of the time.
        Assert.Equal(100, SystemStats.Sum([($"pid_1_{a}_phys_0_eng_0_engtype_3D", 70), ($"pid_2_{a}_phys_0_eng_0_engtype_3D", 70)]).Total);
    }

    [Fact]
    public void Frames_are_the_last_second_of_presents_with_dxgi_counted_alone()
    {
        var log = new FrameCounter.FrameLog();
        // A Direct3D game: DXGI reports its 60 presents, the kernel another count; DXGI's is the one taken.
        for (int i = 0; i < 60; i++) log.Add(1, dxgi: true, 1000 + i * 16);
        for (int i = 0; i < 90; i++) log.Add(1, dxgi: false, 1000 + i * 11);
        for (int i = 0; i < 30; i++) log.Add(2, dxgi: false, 1000 + i * 33);
        Assert.Equal((60.0, 30.0), (log.PerSecond(1), log.PerSecond(2)));
        Assert.Null(log.PerSecond(99));

        // The trace moves on two seconds: what's older than a second no longer counts.
        log.Add(3, dxgi: false, 3000);
        Assert.Null(log.PerSecond(1));
        Assert.Equal(1, log.PerSecond(3));
    }
}
