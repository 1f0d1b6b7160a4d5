/*
 * Runs SetupMethod on a Host built from a chosen instrument file and checks the alarm messages it
 * raises. Each test requests exclusive access, sets a bed layout (the BedLayout.xml file unless
 * one is given) and calls SetupMethod, then compares all messages to a single fatal alarm.
 * Messages are read before waiting for the final status, TERMINATED by default and IDLE for the
 * bed layout case. Methods and layouts are varied by plain string replacement in their XML.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Brimerel.SiiForEmpower.Tests
{
    /// <summary>
    /// SetupMethod in a run: the checks of the configuration, the method and the bed layout.
    /// </summary>
    public class SetupMethodTests
    {
        private static string[] SetupInRun(string instrumentFile, bool internalAutosampler, string method, string bedLayout = null, string status = "TERMINATED")
        {
            // The Host is disposed when the method returns.
            using var host = new Host(instrumentFile, internalAutosampler);
            host.WaitStatus("IDLE");
            // Earlier messages are read and dropped so that only those from SetupMethod are
            // returned.
            host.Messages();
            host.Proxy.RequestExclusive("test", out _);
            host.Proxy.SetBedLayout(bedLayout ?? System.IO.File.ReadAllText(Host.Data("BedLayout.xml")));
            host.Proxy.SetupMethod(method, 1, 0, string.Empty);
            // Messages are read before the status wait, and the status wait below must still
            // succeed.
            var messages = host.Messages().Select(m => m.level + ": " + m.text).ToArray();
            host.WaitStatus(status);
            return messages;
        }

        [Theory]
        [InlineData("System.xml", false, "CM is not enabled in Empower. Enable CM in Empower and start the method again.")]
        [InlineData("Detector.xml", true, "CM fraction size setting is missing in Empower. Please set the value and try running the method again.")]
        [InlineData("NoInjectDevice.xml", true, "CM fraction size setting is invalid in Empower. Please set a valid value and try running the method again.")]
        [InlineData("TwoInjectDevices.xml", false, "Sample collection time is not changed. Please change the Run Time to a value higher than mapping delay time and try running the method again, then CM will be enabled.")]
        public void ConfigurationThatDoesNotFitTheAutosamplerTerminates(string instrumentFile, bool internalAutosampler, string message)
        {
            // Each instrument file and autosampler choice is paired with the one fatal message
            // expected from it.
            Assert.Equal(new[] { "InstrAlarm_Fatal: " + message }, SetupInRun(instrumentFile, internalAutosampler, Host.Method()));
        }

        [Theory]
        [InlineData("<IsInverseGradientMethod>false", "<IsInverseGradientMethod>true", "Inverse Gradient not supported.")]
        [InlineData("<IsTandemMethod>false", "<IsTandemMethod>true", "No tandem pump instrument in method.")]
        [InlineData("<SamplingIntervalX>6<", "<SamplingIntervalX>0.0001<", "DataChannelNames Property of DetctorModule is Empty. 3D Channel Specification can not be found.")]
        public void MethodThatIsNotSupportedTerminates(string from, string to, string message)
        {
            // Each case changes one element of the method XML, such as turning a false flag to
            // true.
            Assert.Equal(new[] { "InstrAlarm_Fatal: " + message }, SetupInRun("System.xml", true, Host.Method(m => m.Replace(from, to))));
        }

        [Fact]
        public void TwoDimensionalDataRateBeyondTheLimitTerminates()
        {
            // Removes the spectra fields and sets a 2D sampling interval of 0.00001 so the 2D data
            // rate goes beyond the limit.
            var method = Host.Method(m => Regex.Replace(m, "<SpectraFields>.*</SpectraFields>", string.Empty, RegexOptions.Singleline).Replace("<SamplingIntervalX>1<", "<SamplingIntervalX>0.00001<"));
            Assert.Equal(new[] { "InstrAlarm_Fatal: 2D channels not supported." }, SetupInRun("System.xml", true, method));
        }

        [Fact]
        public void BedLayoutPositionTheSamplerLacksIsReported()
        {
            // Moves the plate from position B to C, which the sampler lacks; here setup ends with
            // the status back at IDLE instead of TERMINATED.
            var bedLayout = System.IO.File.ReadAllText(Host.Data("BedLayout.xml")).Replace("<Position>B</Position>", "<Position>C</Position>");
            Assert.Equal(new[] { "InstrAlarm_Fatal: Invalid vial position in row value. 'C' Location value does not exist." }, SetupInRun("System.xml", true, Host.Method(), bedLayout, "IDLE"));
        }
    }
}
