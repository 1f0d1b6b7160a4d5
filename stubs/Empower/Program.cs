// Stand-in for the chromatography data system: it creates the driver's EmpowerInstrumentProxy and
// calls it from commands typed one per line on standard input, printing what comes back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Brimerel.Chromeleon.Sii;
using Brimerel.SiiForEmpower.Driver.Interfaces;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController;
using INSTRUMENTIFCLib;

internal static class Program
{
    private static IEmpowerInstrumentProxy _proxy;
    private static ISiiClientRequests _client;

    private static int Main(string[] args)
    {
        if (args.Length != 2 || !bool.TryParse(args[1], out bool internalAutosampler))
        {
            Console.Error.WriteLine("usage: Empower <instrument name> <internal autosampler: true|false>");
            return 2;
        }

        var proxy = new EmpowerInstrumentProxy(log4net.LogManager.GetLogger(typeof(Program)), internalAutosampler, args[0]);
        _proxy = proxy;
        _client = proxy;
        string line;
        while ((line = Console.In.ReadLine()) != null)
        {
            line = line.Split('#')[0].Trim();
            if (line.Length == 0)
                continue;
            Console.WriteLine("> " + line);
            var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                if (!Run(words[0], words.Skip(1).ToArray(), line.Substring(words[0].Length).Trim()))
                    Console.WriteLine("Cannot parse: " + line);
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is IndexOutOfRangeException)
            {
                Console.WriteLine("Cannot parse: " + line);
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception: " + e);
            }
        }

        return 0;
    }

    private static bool Run(string command, string[] a, string rest)
    {
        switch (command)
        {
            case "Connect":
                _proxy.Connect(new Uri(Path.GetFullPath(a[0])));
                break;
            case "Terminate":
                _proxy.Terminate();
                break;
            case "GetStatus":
                Console.WriteLine(StatusText());
                break;
            case "GetErrorInfo":
                PrintErrorInfo();
                break;
            case "RequestExclusive":
                _proxy.RequestExclusive(a[0], out sbyte granted);
                Console.WriteLine(granted != 0 ? "granted" : "not granted");
                break;
            case "ReleaseExclusive":
                _proxy.ReleaseExclusive();
                break;
            case "SetBedLayout":
                _proxy.SetBedLayout(File.ReadAllText(a[0]));
                break;
            case "GetBedLayout":
                _proxy.GetBedLayout(out string bedLayout);
                Console.WriteLine(bedLayout ?? "(none)");
                break;
            case "SetupMethod":
                _proxy.SetupMethod(File.ReadAllText(a[0]), sbyte.Parse(a[1]), sbyte.Parse(a[2]), string.Empty);
                break;
            case "AtMethodConditions":
                _proxy.AtMethodConditions(out sbyte atMethodConditions);
                Console.WriteLine(atMethodConditions);
                break;
            case "EnableRun":
                _proxy.EnableRun(sbyte.Parse(a[0]), Float(a[1]));
                break;
            case "TriggerMethod":
                _proxy.TriggerMethod();
                break;
            case "DrawSample":
                var next = a.Length > 2 ? Injection(a[3], a[4]) : default;
                _proxy.DrawSample(Injection(a[0], a[1]), a.Length > 2 ? sbyte.Parse(a[2]) : (sbyte)0, next);
                break;
            case "SampleQueueChanged":
                var samples = a.Skip(4).Select(SampleInjection).ToArray();
                _proxy.SampleQueueChanged(samples.Length, samples, int.Parse(a[0]), int.Parse(a[1]), int.Parse(a[2]), int.Parse(a[3]));
                break;
            case "GetChannels":
                PrintChannels();
                break;
            case "SpecifyChannels":
                var ranges = a.Select(r => r.Split(':')).Select(r => new _InstrChannelEnableRange { channel = uint.Parse(r[0]), dataStart = Float(r[1]), dataEnd = Float(r[2]) }).ToArray();
                _proxy.SpecifyChannels((uint)ranges.Length, ranges);
                break;
            case "GetData":
                int length = int.Parse(a[1]);
                var bytes = new byte[length];
                _proxy.GetData(uint.Parse(a[0]), ref length, bytes);
                Console.WriteLine(length + " bytes: " + Convert.ToHexString(bytes, 0, length));
                break;
            case "AbortNow":
                if (!Enum.TryParse("InstrStop_" + a[0], out _InstrStopType stop))
                    return false;
                _proxy.AbortNow(stop);
                break;
            case "GetInstrumentUri":
                Console.WriteLine(_client.GetInstrumentUri());
                break;
            case "GetModuleDescriptions":
                Print(_client.GetModuleDescriptions());
                break;
            case "GetControlPanelStatus":
                _client.GetControlPanelStatus(out _InstrStatus status, out var connection, out string connectionId);
                Console.WriteLine(Short(status) + " " + connection + " " + connectionId);
                break;
            case "GetControlPanelData":
                _client.GetControlPanelData(ref a);
                Print(a);
                break;
            case "RunCommand":
                Console.WriteLine(_client.RunCommand(rest, false));
                break;
            case "RequestResponse":
                Console.WriteLine(_client.RequestResponse(a[0], a[1]));
                break;
            case "GetNextAuditTrailLines":
                Print(_client.GetNextAuditTrailLines(a[0]));
                break;
            case "WaitStatus":
                var seen = WaitStatus(_proxy, a[0], Float(a[1]));
                seen.ForEach(Console.WriteLine);
                if (seen.LastOrDefault() != a[0])
                    Console.WriteLine("WaitStatus: no " + a[0] + " within " + a[1] + " s");
                break;
            case "Sleep":
                Thread.Sleep(int.Parse(a[0]));
                break;
            case "ExternalInject":
                SiiCtrl.ExternalInject();
                break;
            default:
                return false;
        }

        return true;
    }

    private static float Float(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    private static _InstrSampleInjection Injection(string location, string volume) =>
        new _InstrSampleInjection { sampleLocation = location, volume = Float(volume) };

    /// <summary>location:volume:injections, where the location may hold colons of its own.</summary>
    private static _InstrSampleInjection2 SampleInjection(string text)
    {
        var parts = text.Split(':');
        return new _InstrSampleInjection2
        {
            sampleLocation = string.Join(":", parts.Take(parts.Length - 2)),
            volume = Float(parts[parts.Length - 2]),
            injections = int.Parse(parts[parts.Length - 1])
        };
    }

    internal static string Short(_InstrStatus status) => status.ToString().Replace("InstrStatus_", string.Empty);

    private static string StatusText()
    {
        _proxy.GetStatus(out _InstrStatus status, out sbyte hasErrors);
        return Short(status) + (hasErrors != 0 ? " (messages waiting)" : string.Empty);
    }

    /// <summary>Polls GetStatus until the wanted status or the time is up; returns each change seen.</summary>
    internal static List<string> WaitStatus(IEmpowerInstrumentProxy proxy, string wanted, float seconds)
    {
        var seen = new List<string>();
        var until = DateTime.UtcNow.AddSeconds(seconds);
        do
        {
            proxy.GetStatus(out _InstrStatus status, out _);
            if (Short(status) != seen.LastOrDefault())
                seen.Add(Short(status));
            if (seen.Last() == wanted)
                break;
            Thread.Sleep(100);
        } while (DateTime.UtcNow < until);

        return seen;
    }

    /// <summary>Reads the native array that the driver wrote into the pointer slot, then frees it.</summary>
    private static List<T> ReadNativeArray<T>(Func<IntPtr, int> call)
    {
        IntPtr slot = Marshal.AllocHGlobal(IntPtr.Size);
        try
        {
            int count = call(slot);
            IntPtr block = Marshal.ReadIntPtr(slot);
            var result = new List<T>();
            int size = Marshal.SizeOf<T>();
            for (int i = 0; i < count; i++)
            {
                result.Add(Marshal.PtrToStructure<T>(block + i * size));
                Marshal.DestroyStructure<T>(block + i * size);
            }

            Marshal.FreeCoTaskMem(block);
            return result;
        }
        finally
        {
            Marshal.FreeHGlobal(slot);
        }
    }

    internal static List<_InstrErrorInfo> ErrorInfo(IEmpowerInstrumentProxy proxy) => ReadNativeArray<_InstrErrorInfo>(slot =>
    {
        proxy.GetErrorInfo(out int count, slot);
        return count;
    });

    internal static List<_InstrChannel> Channels(IEmpowerInstrumentProxy proxy) => ReadNativeArray<_InstrChannel>(slot =>
    {
        proxy.GetChannels(out int count, slot);
        return count;
    });

    private static void PrintErrorInfo()
    {
        var errors = ErrorInfo(_proxy);
        Console.WriteLine(errors.Count + " message(s)");
        foreach (var error in errors)
            Console.WriteLine("  " + error.level.ToString().Replace("InstrAlarm_", string.Empty) + ": " + error.text);
    }

    private static void PrintChannels()
    {
        var channels = Channels(_proxy);
        Console.WriteLine(channels.Count + " channel(s)");
        foreach (var c in channels)
            Console.WriteLine(FormattableString.Invariant($"  {c.number} {c.displayName} {c.dataType} x: {c.samplingIntervalX} {c.unitsX} y: {c.unitsY} z: {c.startZ}-{c.endZ} step {c.samplingIntervalZ} {c.unitsZ}"));
    }

    private static void Print(string[] lines)
    {
        Console.WriteLine(lines == null ? "(none)" : string.Join(Environment.NewLine, lines));
    }
}
