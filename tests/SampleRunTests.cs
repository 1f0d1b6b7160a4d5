/*
 * Runs one autosampler sample through the Host on System.xml and records what the data system
 * sees, then lets each test check one part of that record. xUnit builds the SampleRun fixture once
 * for the test class and disposes it after the last test, so every test reads the same run. The
 * constructor follows a fixed order: wait for IDLE, prepare the method, wait for READYTOTRIGGER,
 * draw and trigger, read data until idle, and release exclusive access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using INSTRUMENTIFCLib;
using Xunit;

namespace Brimerel.SiiForEmpower.Tests
{
    /// <summary>
    /// One autosampler run on System.xml, made once as the data system makes it.
    /// </summary>
    public sealed class SampleRun : IDisposable
    {
        private readonly Host _host = new Host("System.xml", true);

        public SampleRun()
        {
            _host.WaitStatus("IDLE");
            // The result is dropped so that the recorded messages start with this run.
            _host.Messages();
            Channels = _host.PrepareRun(Host.Method());
            Statuses.AddRange(_host.WaitStatus("READYTOTRIGGER"));
            Statuses.AddRange(_host.DrawAndTrigger());
            // Reads one byte list per channel returned by PrepareRun.
            Data = _host.ReadDataUntilIdle(Channels.Count);
            // IDLE is added by hand because data is read until that status and not collected by
            // the calls above.
            Statuses.Add("IDLE");
            Messages = _host.Messages().Select(m => m.level + ": " + m.text).ToList();
            _host.Proxy.ReleaseExclusive();
            // Messages raised by ReleaseExclusive are appended after those from the run.
            Messages.AddRange(_host.Messages().Select(m => m.level + ": " + m.text));
        }

        public List<_InstrChannel> Channels { get; }
        public List<string> Statuses { get; } = new List<string>();
        public List<byte>[] Data { get; }
        public List<string> Messages { get; }

        public void Dispose() => _host.Dispose();
    }

    public class SampleRunTests : IClassFixture<SampleRun>
    {
        private readonly SampleRun _run;

        public SampleRunTests(SampleRun run)
        {
            _run = run;
        }

        [Fact]
        public void RunGoesFromReadyToTriggerThroughRunningToIdle()
        {
            // Checked as an ordered subsequence: other statuses may appear between them, but each
            // expected status must follow the one before it.
            var order = new[] { "READYTOTRIGGER", "BUSY", "READYTOTRIGGER", "RUNNING", "IDLE" };
            int next = 0;
            foreach (var status in _run.Statuses)
                if (next < order.Length && status == order[next])
                    next++;
            // On failure the message shows the full status list.
            Assert.True(next == order.Length, string.Join(",", _run.Statuses));
        }

        [Fact]
        public void ChannelsDescribeTheMethodsChannelAndSpectraField()
        {
            Assert.Equal(new uint[] { 1, 2 }, _run.Channels.Select(c => c.number));
            Assert.Equal(new[] { "UV_VIS_1", "3DFIELD" }, _run.Channels.Select(c => c.displayName));
            Assert.Equal(new[] { _InstrDataType.InstrData_2D_Sparse, _InstrDataType.InstrData_3D_Uniform }, _run.Channels.Select(c => c.dataType));
            Assert.Equal((200f, 300f, 10f, "nm"), (_run.Channels[1].startZ, _run.Channels[1].endZ, _run.Channels[1].samplingIntervalZ, _run.Channels[1].unitsZ));
        }

        [Fact]
        public void TwoDimensionalDataIsASparseHeaderThenTimeAndValuePairs()
        {
            var data = _run.Data[0].ToArray();
            int header = BitConverter.ToUInt16(data, 0);
            // Header size is 28 bytes: 2 for the size, 1 and 1, two floats, then "min\0" and
            // "mAU\0" as UTF-16 at 4 × 2 bytes each.
            Assert.Equal(2 + 1 + 1 + 4 + 4 + 4 * 2 + 4 * 2, header);
            Assert.Equal(new byte[] { 2, 0 }, data.Skip(2).Take(2));
            Assert.Equal((0f, 2f), (BitConverter.ToSingle(data, 4), BitConverter.ToSingle(data, 8)));
            // The 16 bytes at offset 12 close the header, since 12 + 16 = 28.
            Assert.Equal("min\0mAU\0", System.Text.Encoding.Unicode.GetString(data, 12, 16));
            // After the header each point is 8 bytes, an x float then a y float.
            var points = Enumerable.Range(0, (data.Length - header) / 8).Select(i => (x: BitConverter.ToSingle(data, header + 8 * i), y: BitConverter.ToSingle(data, header + 8 * i + 4))).ToList();
            Assert.Equal(121, points.Count);
            Assert.Equal(0, (data.Length - header) % 8);
            // Point 60 lies midway through the 121 points and is compared with the tolerances of
            // PointComparer.
            Assert.Equal((1f, 100f), (points[60].x, points[60].y), new PointComparer());
        }

        [Fact]
        public void SpectraAreAUniformHeaderThenOneRecordPerRetentionTime()
        {
            var data = _run.Data[1].ToArray();
            // data[2] of 3 sets this apart from the 2D header, which holds 2 there.
            int header = BitConverter.ToUInt16(data, 0);
            Assert.Equal(3, data[2]);
            // The header ends with a 16-bit wavelength count followed by 11 floats, so the count
            // sits 2 + 44 bytes before its end.
            int wavelengths = BitConverter.ToUInt16(data, header - 2 - 11 * 4);
            Assert.Equal(11, wavelengths);
            Assert.Equal(200f, BitConverter.ToSingle(data, header - 11 * 4));
            // Each record is 4 × (1 + 11) = 48 bytes, and 21 whole records are expected.
            Assert.Equal(0, (data.Length - header) % (4 * (1 + wavelengths)));
            Assert.Equal(21, (data.Length - header) / (4 * (1 + wavelengths)));
        }

        [Fact]
        public void MethodStepsReachTheMessagesAsInformation()
        {
            Assert.Equal(new[] { "InstrAlarm_Information: Device = 'Pump': Pump.Flow = 1.0", "InstrAlarm_Information: Device = 'Sampler': Sampler.Inject" }, _run.Messages);
        }

        private class PointComparer : IEqualityComparer<(float, float)>
        {
            /// <summary>
            /// Time values may differ by less than 1e-4 and signal values by less than 1e-3.
            /// </summary>
            public bool Equals((float, float) a, (float, float) b) => Math.Abs(a.Item1 - b.Item1) < 1e-4 && Math.Abs(a.Item2 - b.Item2) < 1e-3;
            /// <summary>
            /// A constant hash sends every comparison to Equals, which the tolerance needs.
            /// </summary>
            public int GetHashCode((float, float) p) => 0;
        }
    }
}
