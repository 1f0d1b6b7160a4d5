using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController;
using INSTRUMENTIFCLib;
using Xunit;

namespace Brimerel.SiiForEmpower.Tests
{
    /// <summary>
    /// Drives EmpowerInstrumentProxy on the SDK stand-in as the data-system stand-in does.
    /// </summary>
    internal sealed class Host : IDisposable
    {
        public Host(string instrumentFile, bool internalAutosampler)
        {
            // The instrument name is the file name without its extension, so "System.xml" gives
            // "System".
            Proxy = new EmpowerInstrumentProxy(log4net.LogManager.GetLogger("test"), internalAutosampler, Path.GetFileNameWithoutExtension(instrumentFile));
            Proxy.Connect(new Uri(Data(instrumentFile)));
        }

        public EmpowerInstrumentProxy Proxy { get; }

        /// <summary>
        /// Data files are looked up under a data folder next to the test assembly, so they must be
        /// copied to the build output.
        /// </summary>
        public static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

        /// <summary>
        /// With no change the method file text is returned unchanged; otherwise the text is passed
        /// through change first, for example to remove an element with a regex.
        /// </summary>
        public static string Method(Func<string, string> change = null) => (change ?? (m => m))(File.ReadAllText(Data("Method.xml")));

        /// <summary>Polls the status until the wanted one; returns every change seen.</summary>
        public List<string> WaitStatus(string wanted, float seconds = 10)
        {
            var seen = Program.WaitStatus(Proxy, wanted, seconds);
            // Program.WaitStatus also returns when time runs out, so this assertion turns a
            // timeout into a test failure that shows the last status seen.
            Assert.Equal(wanted, seen.Last());
            return seen;
        }

        public List<_InstrErrorInfo> Messages() => Program.ErrorInfo(Proxy);

        /// <summary>Waits for messages to arrive and returns their texts.</summary>
        public List<string> WaitMessages(Func<List<string>, bool> enough, int milliseconds = 5000)
        {
            var texts = new List<string>();
            // The predicate is checked before each read, so a predicate that already holds on an
            // empty list returns at once. Texts from every read are added up and read again every
            // 50 ms. On timeout whatever was gathered is returned without failing.
            for (var until = DateTime.UtcNow.AddMilliseconds(milliseconds); !enough(texts) && DateTime.UtcNow < until; System.Threading.Thread.Sleep(50))
                texts.AddRange(Messages().Select(m => m.level + ": " + m.text));
            return texts;
        }

        public string Status()
        {
            Proxy.GetStatus(out _InstrStatus status, out _);
            // Short removes the InstrStatus_ prefix, so the result compares with plain strings
            // such as "IDLE".
            return Program.Short(status);
        }

        /// <summary>Requests exclusive control and sets up the method, the channels and the run.</summary>
        public List<_InstrChannel> PrepareRun(string method, float runTimeMin = 2)
        {
            Proxy.RequestExclusive("test", out sbyte granted);
            // Every later step needs exclusive control, so a refused request fails the test here.
            Assert.Equal(1, granted);
            Proxy.SetBedLayout(File.ReadAllText(Data("BedLayout.xml")));
            Proxy.SetupMethod(method, 1, 0, string.Empty);
            var channels = Program.Channels(Proxy);
            // Enables every channel the proxy reports, each over a fixed data range of 0 to 2,
            // whatever runTimeMin is.
            Proxy.SpecifyChannels((uint)channels.Count, channels.Select(c => new _InstrChannelEnableRange { channel = c.number, dataStart = 0, dataEnd = 2 }).ToArray());
            Proxy.EnableRun(0, runTimeMin);
            return channels;
        }

        public void DrawSample(string location, float volume) =>
            Proxy.DrawSample(new _InstrSampleInjection { sampleLocation = location, volume = volume }, 0, default);

        /// <summary>Draws a sample and triggers the run once it is drawn; returns the statuses seen until RUNNING.</summary>
        public List<string> DrawAndTrigger()
        {
            DrawSample("A:1", 5);
            // Each WaitStatus call starts a new list that begins with the current status, so the
            // joined result can repeat entries. For example [IDLE, BUSY] + [BUSY, READYTOTRIGGER]
            // + [READYTOTRIGGER, RUNNING].
            var seen = WaitStatus("BUSY");
            seen.AddRange(WaitStatus("READYTOTRIGGER"));
            Proxy.TriggerMethod();
            seen.AddRange(WaitStatus("RUNNING"));
            return seen;
        }

        /// <summary>Reads the channels' data, as the data system does, until the status is IDLE.</summary>
        public List<byte>[] ReadDataUntilIdle(int channels, float seconds = 10)
        {
            // Holds one list per channel. The loop below assumes channel numbers run from 1 to the
            // count and stores channel n at index n − 1.
            var data = Enumerable.Range(0, channels).Select(_ => new List<byte>()).ToArray();
            var until = DateTime.UtcNow.AddSeconds(seconds);
            do
            {
                // Checked at the start of each pass, so a run that never reaches IDLE fails the
                // test instead of looping forever.
                Assert.True(DateTime.UtcNow < until, "no IDLE after the data");
                System.Threading.Thread.Sleep(100);
                for (uint channel = 1; channel <= channels; channel++)
                {
                    // The buffer holds up to 100000 bytes. GetData returns the count it wrote in
                    // length, and Take(length) keeps only those bytes.
                    int length = 100000;
                    var bytes = new byte[length];
                    Proxy.GetData(channel, ref length, bytes);
                    data[channel - 1].AddRange(bytes.Take(length));
                }
            } while (Status() != "IDLE");
            return data;
        }

        /// <summary>
        /// Only asks for termination and does not wait for TERMINATED.
        /// </summary>
        public void Dispose() => Proxy.Terminate();
    }
}
