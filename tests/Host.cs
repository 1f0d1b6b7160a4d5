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
            Proxy = new EmpowerInstrumentProxy(log4net.LogManager.GetLogger("test"), internalAutosampler, Path.GetFileNameWithoutExtension(instrumentFile));
            Proxy.Connect(new Uri(Data(instrumentFile)));
        }

        public EmpowerInstrumentProxy Proxy { get; }

        public static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

        public static string Method(Func<string, string> change = null) => (change ?? (m => m))(File.ReadAllText(Data("Method.xml")));

        /// <summary>Polls the status until the wanted one; returns every change seen.</summary>
        public List<string> WaitStatus(string wanted, float seconds = 10)
        {
            var seen = Program.WaitStatus(Proxy, wanted, seconds);
            Assert.Equal(wanted, seen.Last());
            return seen;
        }

        public List<_InstrErrorInfo> Messages() => Program.ErrorInfo(Proxy);

        /// <summary>Waits for messages to arrive and returns their texts.</summary>
        public List<string> WaitMessages(Func<List<string>, bool> enough, int milliseconds = 5000)
        {
            var texts = new List<string>();
            for (var until = DateTime.UtcNow.AddMilliseconds(milliseconds); !enough(texts) && DateTime.UtcNow < until; System.Threading.Thread.Sleep(50))
                texts.AddRange(Messages().Select(m => m.level + ": " + m.text));
            return texts;
        }

        public void Dispose() => Proxy.Terminate();
    }
}
