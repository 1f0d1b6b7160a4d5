/*
 * Each test starts from a connected Host whose connect message has already been read away. It
 * drives one data-system job through the proxy, then checks statuses, message texts or returned
 * values. Messages are compared as "level: text" strings, so a change in the driver's wording
 * breaks these tests. Two tests read private proxy fields by reflection and depend on those field
 * names.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Brimerel.Chromeleon.Sii;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.InjectionWorkflow;
using INSTRUMENTIFCLib;
using Xunit;

namespace Brimerel.SiiForEmpower.Tests
{
    /// <summary>
    /// The data system's jobs besides the sample run, each through the proxy on a simulated instrument.
    /// </summary>
    public class ProxyTests
    {
        private static Host Connected(string instrumentFile = "System.xml", bool internalAutosampler = true)
        {
            var host = new Host(instrumentFile, internalAutosampler);
            host.WaitStatus("IDLE");
            // Reading the messages drops the connect message, so later assertions see only
            // messages the test itself caused.
            host.Messages();
            return host;
        }

        /// <summary>
        /// Reads once and does not wait, unlike Host.WaitMessages.
        /// </summary>
        private static string[] Texts(Host host) => host.Messages().Select(m => m.level + ": " + m.text).ToArray();

        [Fact]
        public void LongMessagesAreSplitAndReadingEmptiesTheQueue()
        {
            using var host = Connected();
            // Eighty five-letter words with 79 spaces make 479 characters. The whole expected text
            // is then about 548 characters, more than two pieces of 250, so exactly three pieces
            // are expected.
            var words = string.Join(" ", Enumerable.Repeat("value", 80));
            host.Proxy.RunCommand("Pump.Speed = " + words, false);
            var messages = host.WaitMessages(m => m.Count > 2);
            Assert.Equal(3, messages.Count);
            Assert.All(messages, m => Assert.True(m.Length - "InstrAlarm_Fatal: ".Length <= 250));
            // Joining the pieces with single spaces must give back the whole text, which means the
            // text is split at spaces and those spaces are dropped.
            Assert.Equal("Device = 'Pump': Command 'Pump.Speed = " + words + "' names no property of System.",
                string.Join(" ", messages.Select(m => m.Substring("InstrAlarm_Fatal: ".Length))));
            // After the queue has been read, GetStatus must no longer flag waiting messages, and a
            // further read must return nothing.
            host.Proxy.GetStatus(out _, out sbyte hasErrors);
            Assert.Equal(0, hasErrors);
            Assert.Empty(host.Messages());
        }

        [Fact]
        public void ReleaseExclusiveReportsDataLeftUnread()
        {
            using var host = Connected();
            host.PrepareRun(Host.Method());
            host.DrawAndTrigger();
            // Waits for two messages without checking their text. The pause then lets data build
            // up, and ReleaseExclusive is called without any GetData.
            host.WaitMessages(m => m.Count == 2);
            System.Threading.Thread.Sleep(1500);
            host.Proxy.ReleaseExclusive();
            // Distinct lets the buffer message occur more than once. The two messages already read
            // by WaitMessages are not part of this read.
            Assert.Equal(new[] { "InstrAlarm_Fatal: DetectorByteBuffer contains existing elements." }, Texts(host).Distinct());
        }

        [Fact]
        public void AbortNowStopsTheRunAndDropsItsData()
        {
            using var host = Connected();
            host.PrepareRun(Host.Method());
            host.DrawAndTrigger();
            host.WaitMessages(m => m.Count == 2);
            host.Proxy.AbortNow(_InstrStopType.InstrStop_IMMEDIATE);
            // After an immediate abort the status must become UNKNOWN and still be UNKNOWN one
            // second later.
            host.WaitStatus("UNKNOWN");
            System.Threading.Thread.Sleep(1000);
            Assert.Equal("UNKNOWN", host.Status());
            host.Proxy.ReleaseExclusive();
            // Unlike ReleaseExclusiveReportsDataLeftUnread, releasing after the abort queues no
            // message.
            Assert.Empty(host.Messages());
        }

        [Fact]
        public void VolumeOutsideTheRangeIsReported()
        {
            using var host = Connected();
            host.PrepareRun(Host.Method());
            host.DrawSample("A:1", 500);
            var messages = host.WaitMessages(m => m.Any());
            Assert.Equal("InstrAlarm_Fatal: Injection sequence not started.Injecting 500.0 µL exceeds instrument capability. Reducing Injection Volume to 100.0 µL.", messages.First());
        }

        [Theory]
        [InlineData(1, "InstrAlarm_Fatal: Abort run to avoid unintended consequences. Update the run time and try again.", "TERMINATED")]
        [InlineData(3, "InstrAlarm_Warning: There is a difference in run time for row \"3\" in connected modules: 2. . The run time for disconnected modules is .", "READYTOTRIGGER")]
        public void RunTimeThatDiffersFromTheMethodIsReported(float runTimeMin, string message, string status)
        {
            using var host = Connected();
            host.PrepareRun(Host.Method(), runTimeMin);
            // Texts does not wait, so the message must already be queued when PrepareRun returns.
            Assert.Equal(new[] { message }, Texts(host));
            host.WaitStatus(status);
        }

        [Fact]
        public void SetupMethodButtonPreparesTheInstrumentAndEndsIdle()
        {
            using var host = Connected();
            // SetupMethod runs here with 0 as its third argument and no EnableRun. The status must
            // pass through BUSY back to IDLE, stay IDLE, and leave no messages.
            host.Proxy.SetupMethod(Host.Method(), 1, 0, string.Empty);
            host.WaitStatus("BUSY");
            host.WaitStatus("IDLE");
            System.Threading.Thread.Sleep(300);
            Assert.Equal("IDLE", host.Status());
            Assert.Empty(host.Messages());
        }

        [Fact]
        public void MonitorBaselineButtonIsBusyAfterTrigger()
        {
            using var host = Connected();
            // With 1 as the third argument and EnableRun called, the trigger leads to BUSY rather
            // than RUNNING.
            host.Proxy.SetupMethod(Host.Method(), 1, 1, string.Empty);
            host.Proxy.EnableRun(0, 1);
            host.WaitStatus("READYTOTRIGGER");
            host.Proxy.TriggerMethod();
            host.WaitStatus("BUSY");
        }

        [Fact]
        public void DetectorRunStartsOnTheExternalInjectSignal()
        {
            using var host = Connected("Detector.xml", false);
            // Singleline lets the pattern span line breaks. Being greedy, it removes everything
            // from the first SpectraFields opening tag to the last closing tag.
            var channels = host.PrepareRun(Host.Method(m => Regex.Replace(m, "<SpectraFields>.*</SpectraFields>", string.Empty, RegexOptions.Singleline)));
            host.Proxy.AtMethodConditions(out sbyte atConditions);
            Assert.Equal(0, atConditions);
            // AtMethodConditions must give 0 right after setup, then is polled every 50 ms for up
            // to 5 s until it gives 1.
            for (var until = DateTime.UtcNow.AddSeconds(5); atConditions == 0 && DateTime.UtcNow < until; System.Threading.Thread.Sleep(50))
                host.Proxy.AtMethodConditions(out atConditions);
            Assert.Equal(1, atConditions);
            host.Proxy.TriggerMethod();
            // The trigger alone does not start this run; the status reaches RUNNING only after the
            // external inject signal.
            SiiCtrl.ExternalInject();
            host.WaitStatus("RUNNING");
            var data = host.ReadDataUntilIdle(channels.Count);
            // Single requires exactly one channel, holding 28 + 121 × 8 = 996 bytes in total.
            Assert.Equal(28 + 121 * 8, data.Single().Count);
        }

        [Fact]
        public void OverlappingInstrumentGetsTheOverlappedWorkflow()
        {
            using var host = Connected();
            // Overlapping is switched on through a command before the method is set up, and the
            // queue change of one sample then picks the workflow.
            host.Proxy.RunCommand("EmpowerLink.Overlapping = enabled", false);
            host.PrepareRun(Host.Method());
            host.Proxy.SampleQueueChanged(1, new[] { new _InstrSampleInjection2 { sampleLocation = "A:1", volume = 5, injections = 1 } }, 1, 1, 1, 1);
            // Reads the private m_CurrentWorkflow field; if the field is renamed, GetField gives
            // null and the test throws.
            var workflow = (EmpowerWfBaseClass)typeof(EmpowerInstrumentProxy).GetField("m_CurrentWorkflow", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host.Proxy);
            Assert.IsType<SiiInjectionWfOverlappedInjection>(workflow.InjectWorkflowBase);
        }

        [Fact]
        public void BedLayoutIsKeptAsSet()
        {
            using var host = Connected();
            host.Proxy.SetBedLayout("<BedLayout />");
            host.Proxy.GetBedLayout(out string bedLayout);
            // The layout string must come back exactly as it was set.
            Assert.Equal("<BedLayout />", bedLayout);
        }

        [Fact]
        public void ControlPanelShowsModulesAndPropertiesAndRunsCommands()
        {
            using var host = Connected();
            Assert.Equal(new[] { "Pump: Quaternary pump", "Sampler: Autosampler", "UV: UV detector" }, host.Proxy.GetModuleDescriptions());
            // A command that succeeds returns an empty string.
            Assert.Equal(string.Empty, host.Proxy.RunCommand("Pump.Flow = 2.5", false));
            var properties = new[] { "Pump.Flow", "UV.Wavelength", "Panel title" };
            host.Proxy.GetControlPanelData(ref properties);
            // The array is replaced in place. Property paths come back as values, and the flow
            // shows the value set just before. "Panel title" is not a property and comes back
            // unchanged.
            Assert.Equal(new[] { "2.5", "254", "Panel title" }, properties);
            host.Proxy.RunCommand("Pump.Start", false);
            // A failing command reports its error as a queued fatal message, which is read by
            // polling.
            Assert.Equal(new[] { "InstrAlarm_Fatal: Device = 'Pump': Command 'Pump.Start' names no property of System." }, host.WaitMessages(m => m.Any()));
        }
    }
}
