/*
 * Checks the proxy's connection life cycle through Host, with a fresh Host and proxy in each test.
 * Connecting to System.xml must reach IDLE with a Connected control-panel status and exactly one
 * information message. Connecting to Missing.xml must reach FAILED with one fatal message.
 * Terminate must reach TERMINATED and leave the communication object it used disconnected.
 */
using System;
using System.Linq;
using System.Reflection;
using Brimerel.SiiForEmpower.Common.DataTypes;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController;
using INSTRUMENTIFCLib;
using Xunit;

namespace Brimerel.SiiForEmpower.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void ConnectReportsIdleConnectedAndSuccess()
        {
            // Disposing the host at the end of the test calls Terminate on the proxy.
            using var host = new Host("System.xml", true);
            host.WaitStatus("IDLE");
            host.Proxy.GetControlPanelStatus(out _, out EConnectionStatus connection, out _);
            Assert.Equal(EConnectionStatus.Connected, connection);
            // Assert.Single requires the queue to hold exactly one message after connecting, so
            // any extra connect-time message fails the test.
            var message = Assert.Single(host.Messages());
            Assert.Equal(_eInstrAlarmLevel.InstrAlarm_Information, message.level);
            Assert.Equal("Connect To Instrument Success.", message.text);
        }

        [Fact]
        public void ConnectToMissingInstrumentFails()
        {
            using var host = new Host("Missing.xml", true);
            host.WaitStatus("FAILED");
            // Polls until at least one message is read, for up to the default 5 s, instead of
            // reading once. A message queued after FAILED is shown is still caught this way.
            var messages = host.WaitMessages(m => m.Any());
            Assert.Equal(new[] { "InstrAlarm_Fatal: Connect driver to instruments before preparing injection." }, messages);
        }

        [Fact]
        public void TerminateReportsTerminatedAndDisconnectsTheInstrument()
        {
            // There is no using here because the test calls Terminate itself, so this Host is
            // never disposed.
            var host = new Host("System.xml", true);
            host.WaitStatus("IDLE");
            // The private field is read by reflection before Terminate, so the same object can
            // still be queried afterwards. GetField gives null if the field is renamed, and the
            // test then fails with a NullReferenceException.
            var communication = (SiiCommunication)typeof(EmpowerInstrumentProxy).GetField("_siiCommunication", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host.Proxy);
            host.Proxy.Terminate();
            host.WaitStatus("TERMINATED");
            communication.GetConnectionStatus(out EConnectionStatus connection, out _);
            Assert.Equal(EConnectionStatus.Disconnected, connection);
        }
    }
}
