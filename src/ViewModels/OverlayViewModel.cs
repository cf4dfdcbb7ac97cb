using System.Globalization;
using WindowsNotch.Infrastructure;
using WindowsNotch.Services;

namespace WindowsNotch.ViewModels;

/// <summary>
/// The gaming overlay's lines: frames per second, CPU, GPU with its temperature, and memory.
/// </summary>
public sealed class OverlayViewModel : ObservableObject
{
    private string _fpsText = "–";
    private string _cpuText = "–";
    private string _gpuText = "–";
    private string? _gpuTempText;
    private string _memoryText = "–";

    /// <summary>A dash while the frame counter has no reading for the game.</summary>
    public string FpsText { get => _fpsText; private set => Set(ref _fpsText, value); }
    public string CpuText { get => _cpuText; private set => Set(ref _cpuText, value); }
    public string GpuText { get => _gpuText; private set => Set(ref _gpuText, value); }
    /// <summary>Null when the graphics card reports no temperature; the view hides it then.</summary>
    public string? GpuTempText { get => _gpuTempText; private set => Set(ref _gpuTempText, value); }
    public string MemoryText { get => _memoryText; private set => Set(ref _memoryText, value); }

    public void Update(SystemStats stats, double? fps) =>
        Show(fps, stats.CpuPercent, stats.GpuPercent, stats.GpuTempC, stats.MemoryUsedGb, stats.MemoryTotalGb);

    /// <summary>Fixed readings, for the snapshot of the overlay.</summary>
    public void ShowDemo(double fps, double cpu, double gpu, double gpuTemp, double memUsed, double memTotal) =>
        Show(fps, cpu, gpu, gpuTemp, memUsed, memTotal);

    private void Show(double? fps, double cpu, double gpu, double? gpuTemp, double memUsed, double memTotal)
    {
        var c = CultureInfo.CurrentCulture;
        FpsText = fps is { } f ? f.ToString("0", c) : "–";
        CpuText = cpu.ToString("0", c) + "%";
        GpuText = gpu.ToString("0", c) + "%";
        GpuTempText = gpuTemp is { } t ? t.ToString("0", c) + " °C" : null;
        MemoryText = $"{memUsed.ToString("0.0", c)} / {memTotal.ToString("0", c)} GB";
    }
}
