using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace WindowsNotch.Services;

/// <summary>
/// CPU, graphics and memory readings for the gaming overlay. CPU and GPU use are rates, so each
/// reading compares two samples: the first sample after creating this reads 0.
/// </summary>
public sealed partial class SystemStats : IDisposable
{
    private const string GpuCategory = "GPU Engine";
    private const string GpuCounter = "Utilization Percentage";
    private const int KMTQAITYPE_ADAPTERPERFDATA = 62;
    private const double BytesPerGb = 1024.0 * 1024 * 1024;

    private PerformanceCounter? _cpu;
    private Dictionary<string, CounterSample> _lastGpu = new();
    private IReadOnlyDictionary<uint, double> _gpuByProcess = new Dictionary<uint, double>();
    /// <summary>The graphics adapters' LUIDs, as the GPU counters name them.</summary>
    private readonly HashSet<string> _adapters = new();

    public double CpuPercent { get; private set; }
    /// <summary>The busiest engine of any graphics card, as Task Manager counts it.</summary>
    public double GpuPercent { get; private set; }
    public double MemoryUsedGb { get; private set; }
    public double MemoryTotalGb { get; private set; }
    /// <summary>The hottest card's temperature; null when no card reports one.</summary>
    public double? GpuTempC { get; private set; }

    /// <param name="withGpu">False when the GPU was already sampled this round (SampleGpuOnly).</param>
    public void Sample(bool withGpu)
    {
        _cpu ??= new PerformanceCounter("Processor", "% Processor Time", "_Total");
        CpuPercent = _cpu.NextValue();

        var memory = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        if (GlobalMemoryStatusEx(ref memory))
        {
            MemoryTotalGb = memory.ullTotalPhys / BytesPerGb;
            MemoryUsedGb = (memory.ullTotalPhys - memory.ullAvailPhys) / BytesPerGb;
        }

        if (withGpu) SampleGpuOnly();
        GpuTempC = ReadGpuTemperature();
    }

    /// <summary>GPU use overall and per process, from the "GPU Engine" counters.</summary>
    public void SampleGpuOnly()
    {
        var now = new Dictionary<string, CounterSample>();
        var uses = new List<(string Instance, double Percent)>();
        // A driver that publishes no GPU counters reads as an idle GPU, every tick, not as an error.
        var instances = PerformanceCounterCategory.Exists(GpuCategory)
            ? new PerformanceCounterCategory(GpuCategory).ReadCategory()[GpuCounter]
            : null;
        foreach (InstanceData data in instances?.Values ?? Array.Empty<InstanceData>())
        {
            now[data.InstanceName] = data.Sample;
            if (_lastGpu.TryGetValue(data.InstanceName, out var before))
                uses.Add((data.InstanceName, CounterSample.Calculate(before, data.Sample)));
            if (PidLuidRegex().Match(data.InstanceName) is { Success: true } match)
                _adapters.Add(match.Groups[2].Value);
        }
        _lastGpu = now;
        (GpuPercent, _gpuByProcess) = Sum(uses);
    }

    /// <summary>The process's busiest engine at the last GPU sample; 0 for a process not drawing.</summary>
    public double GpuPercentFor(uint processId) => _gpuByProcess.GetValueOrDefault(processId);

    /// <summary>
    /// One counter instance is one process on one engine, e.g.
    /// "pid_1234_luid_0x00000000_0x0000D1A2_phys_0_eng_0_engtype_3D". An engine's use is the sum
    /// over its processes and the total is the busiest engine; a process counts its busiest engine.
    /// </summary>
    internal static (double Total, IReadOnlyDictionary<uint, double> ByProcess) Sum(
        IEnumerable<(string Instance, double Percent)> uses)
    {
        var engines = new Dictionary<string, double>();
        var byProcess = new Dictionary<uint, double>();
        foreach (var (instance, percent) in uses)
        {
            var match = PidLuidRegex().Match(instance);
            if (!match.Success) continue;
            var pid = uint.Parse(match.Groups[1].Value);
            // The engine is the adapter's LUID with what follows it: "_phys_0_eng_0_engtype_3D".
            var engine = match.Groups[2].Value + instance[(match.Index + match.Length)..];
            engines[engine] = engines.GetValueOrDefault(engine) + percent;
            byProcess[pid] = Math.Max(byProcess.GetValueOrDefault(pid), percent);
        }
        return (Math.Min(100, engines.Values.DefaultIfEmpty(0).Max()), byProcess);
    }

    /// <summary>
    /// Windows asks the driver for a temperature per adapter (WDDM 2.4 and later); a card without a
    /// sensor reports 0, and that counts as none.
    /// </summary>
    private double? ReadGpuTemperature()
    {
        double? hottest = null;
        var size = Marshal.SizeOf<D3DKMT_ADAPTER_PERFDATA>();
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            foreach (var luid in _adapters)
            {
                // "0x00000000_0x0000D1A2" is the high part, then the low part.
                var parts = luid.Split('_');
                var open = new D3DKMT_OPENADAPTERFROMLUID
                {
                    AdapterLuid = new LUID { HighPart = Convert.ToInt32(parts[0], 16), LowPart = Convert.ToUInt32(parts[1], 16) },
                };
                if (D3DKMTOpenAdapterFromLuid(ref open) != 0) continue;
                try
                {
                    Marshal.StructureToPtr(new D3DKMT_ADAPTER_PERFDATA(), buffer, false);
                    var query = new D3DKMT_QUERYADAPTERINFO
                    {
                        hAdapter = open.hAdapter,
                        Type = KMTQAITYPE_ADAPTERPERFDATA,
                        pPrivateDriverData = buffer,
                        PrivateDriverDataSize = (uint)size,
                    };
                    if (D3DKMTQueryAdapterInfo(ref query) == 0
                        && Marshal.PtrToStructure<D3DKMT_ADAPTER_PERFDATA>(buffer).Temperature is > 0 and var tenths)
                        hottest = Math.Max(hottest ?? 0, tenths / 10.0);
                }
                finally
                {
                    var close = new D3DKMT_CLOSEADAPTER { hAdapter = open.hAdapter };
                    D3DKMTCloseAdapter(ref close);
                }
            }
        }
        finally { Marshal.FreeHGlobal(buffer); }
        return hottest;
    }

    public void Dispose() => _cpu?.Dispose();

    [GeneratedRegex(@"pid_(\d+)_luid_(0x[0-9a-fA-F]+_0x[0-9a-fA-F]+)", RegexOptions.CultureInvariant)]
    private static partial Regex PidLuidRegex();

    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LUID
    {
        public uint LowPart;
        public int HighPart;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct D3DKMT_OPENADAPTERFROMLUID
    {
        public LUID AdapterLuid;
        public uint hAdapter;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct D3DKMT_QUERYADAPTERINFO
    {
        public uint hAdapter;
        public int Type;
        public nint pPrivateDriverData;
        public uint PrivateDriverDataSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct D3DKMT_ADAPTER_PERFDATA
    {
        public uint PhysicalAdapterIndex;
        public ulong MemoryFrequency;
        public ulong MaxMemoryFrequency;
        public ulong MaxMemoryFrequencyOC;
        public ulong MemoryBandwidth;
        public ulong PCIEBandwidth;
        public uint FanRPM;
        public uint Power;
        /// <summary>Tenths of a degree Celsius.</summary>
        public uint Temperature;
        public byte PowerStateOverride;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct D3DKMT_CLOSEADAPTER
    {
        public uint hAdapter;
    }

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

    [DllImport("gdi32.dll")]
    private static extern int D3DKMTOpenAdapterFromLuid(ref D3DKMT_OPENADAPTERFROMLUID open);

    [DllImport("gdi32.dll")]
    private static extern int D3DKMTQueryAdapterInfo(ref D3DKMT_QUERYADAPTERINFO query);

    [DllImport("gdi32.dll")]
    private static extern int D3DKMTCloseAdapter(ref D3DKMT_CLOSEADAPTER close);
}
