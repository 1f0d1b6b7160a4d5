// Stand-in for the SDK's entry points, its instrument server and one simulated instrument. The
// instrument is read from an instrument file (XML, see stubs/instruments) at the URI's local path.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Brimerel.Chromeleon.Sdk.Interfaces.Instruments;
using Brimerel.Chromeleon.Sdk.Interfaces.Types;
using Brimerel.Chromeleon.Sii.Interfaces;

namespace Brimerel.Chromeleon.Sii
{
    public static class SiiCtrl
    {
        private static readonly ScopeManager Scope = new ScopeManager();
        private static int _externalInjects;

        public static ISdkScopeManager GetSdkScopeManager() => Scope;

        /// <summary>Connects to the instrument described by the file at the URI's local path.</summary>
        public static ISiiInstrument GetInstrument(Uri instrumentUri)
        {
            var instrument = new SimulatedInstrument(instrumentUri);
            // The symbol tree arrives after the connection, as it does from a real server.
            Task.Delay(200).ContinueWith(_ => instrument.RaisePropertyChanged("RootSymbol"));
            return instrument;
        }

        /// <summary>The external autosampler's inject signal: releases every injection waiting for it.</summary>
        public static void ExternalInject() => Interlocked.Increment(ref _externalInjects);

        internal static int ExternalInjects => Volatile.Read(ref _externalInjects);

        private class ScopeManager : ISdkScopeManager
        {
            private string _token;
            private int _references;

            public void SetSiiApplicationToken(string token) => _token = token;

            public bool TryAddReference(object owner)
            {
                lock (this)
                    _references++;
                return true;
            }

            public bool TryRemoveReference(object owner)
            {
                lock (this)
                {
                    if (_references == 0)
                        return false;
                    _references--;
                    return true;
                }
            }
        }
    }

    internal class SimulatedInstrument : ISiiInstrument, IInstrument
    {
        internal const string EmpowerLinkDriverId = "Brimerel.EmpowerLink";
        private readonly Dictionary<string, string> _properties;
        private readonly SimulatedInjectionControl _injectionControl;
        private string _error;
        private Progress _connection;
        private bool _disposed;

        internal SimulatedInstrument(Uri uri)
        {
            File = XElement.Load(uri.LocalPath);
            ApplicationUri = uri;
            Name = (string)File.Attribute("name");
            _properties = File.Elements("Property").ToDictionary(p => (string)p.Attribute("path"), p => (string)p.Attribute("value"));
            _injectionControl = new SimulatedInjectionControl(this);
            _connection = Progress.Connected;
        }

        internal XElement File { get; }

        public string Name { get; }
        public Uri ApplicationUri { get; }
        public string Error => _error;
        public Progress Connection => _connection;
        public IInstrument SdkInstrument => this;
        public ISiiInjectionControl InjectionControl => Checked(_injectionControl);

        public event PropertyChangedEventHandler PropertyChanged;
        public event Action<IEnumerable<IAuditTrailMessage>> AuditTrailMessagesReceived;

        internal IEnumerable<XElement> Modules => File.Elements("Module");

        internal bool IsDetectorOnly => GetInjectDeviceNames().Any(d => TryGetValue(d + ".DriverID") == EmpowerLinkDriverId);

        public bool TryGetPropertyValue(string path, PropertyValueFormatOption format, out string value)
        {
            lock (_properties)
                return Checked(_properties).TryGetValue(path, out value);
        }

        internal string TryGetValue(string path) => TryGetPropertyValue(path, PropertyValueFormatOption.StandardWpfFormat, out var value) ? value : null;

        internal bool TrySetPropertyValue(string path, string value)
        {
            lock (_properties)
            {
                if (!Checked(_properties).ContainsKey(path))
                    return false;
                _properties[path] = value;
            }
            RaisePropertyChanged(path);
            return true;
        }

        public IEnumerable<string> GetInjectDeviceNames() =>
            Checked(File).Elements("InjectDevice").Select(d => (string)d.Attribute("name")).ToList();

        public IPositionResult GetSamplerPositions(string samplerName)
        {
            var sampler = Checked(File).Elements("Positions").FirstOrDefault(p => (string)p.Attribute("sampler") == samplerName);
            var positions = sampler == null ? new List<IRackPosition>() :
                sampler.Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(p => (IRackPosition)new RackPosition(samplerName, p)).ToList();
            return new PositionResult { Successful = sampler != null, Positions = positions };
        }

        public ITypeNumeric GetInjectVolumeType()
        {
            var volume = Checked(File).Element("InjectVolume");
            return volume == null ? null : new TypeNumeric((string)volume.Attribute("unit"), (double)volume.Attribute("minimum"), (double)volume.Attribute("maximum"), (double?)volume.Attribute("default"));
        }

        internal void SetError(string error)
        {
            _error = error;
            RaisePropertyChanged(nameof(Error));
        }

        internal void RaiseAuditTrail(IEnumerable<IAuditTrailMessage> messages) => AuditTrailMessagesReceived?.Invoke(messages.ToList());

        internal void RaisePropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public void Dispose()
        {
            if (_disposed)
                return;
            _injectionControl.Cancel();
            _connection = Progress.Disconnecting;
            RaisePropertyChanged(nameof(Connection));
            _disposed = true;
            _connection = Progress.Disconnected;
            RaisePropertyChanged(nameof(Connection));
        }

        private T Checked<T>(T value)
        {
            if (_disposed)
                throw new ObjectDisposedException(Name);
            return value;
        }

        private class PositionResult : IPositionResult
        {
            public bool Successful { get; set; }
            public IEnumerable<IRackPosition> Positions { get; set; }
        }

        private class RackPosition : IRackPosition
        {
            public RackPosition(string sampler, string position)
            {
                PositionPrefix = sampler;
                var parts = position.Split(':');
                TrayName = parts[0];
                TubeName = parts.Length > 1 ? parts[1] : string.Empty;
            }

            public string PositionPrefix { get; }
            public string TrayName { get; }
            public string TubeName { get; }

            public override string ToString() => TrayName + ":" + TubeName;
        }

        private class TypeNumeric : ITypeNumeric, IRange<double>
        {
            public TypeNumeric(string unit, double minimum, double maximum, double? defaultValue)
            {
                Unit = unit;
                Minimum = minimum;
                Maximum = maximum;
                Default = defaultValue;
            }

            public double? Default { get; }
            public int Digits => 3;
            public IEnumerable<IDiscreteValue<double>> DiscreteValues => Enumerable.Empty<IDiscreteValue<double>>();
            public IRange<double> Range => this;
            public string Unit { get; }
            public double Minimum { get; }
            public double Maximum { get; }

            public IValidationResult Validate(double? value) =>
                new ValidationResult { IsValid = value.HasValue && value >= Minimum && value <= Maximum };

            private class ValidationResult : IValidationResult
            {
                public bool IsValid { get; set; }
            }
        }
    }

    internal class AuditTrailMessage : IAuditTrailMessage
    {
        public AuditLevel Level { get; set; }
        public AuditTrailMessageCategory Category { get; set; }
        public string Device { get; set; }
        public string Message { get; set; }
    }
}

namespace Brimerel.Chromeleon.Sii.Utilities
{
    /// <summary>Registry of the server's connections to instruments; the driver reaches it by reflection.</summary>
    public static class InstrumentControllerConnection
    {
        private static readonly Dictionary<IInstrument, object> Connections = new Dictionary<IInstrument, object>();

        internal static void Add(IInstrument instrument)
        {
            lock (Connections)
                Connections[instrument] = instrument.ApplicationUri;
        }

        internal static void Remove(IInstrument instrument)
        {
            lock (Connections)
                Connections.Remove(instrument);
        }

        internal static object GetWcfInstrument(IInstrument instrument)
        {
            lock (Connections)
                return Connections.TryGetValue(instrument, out var connection) ? connection : null;
        }
    }
}

namespace Brimerel.Chromeleon.Sii.Extensions.CompactPanels
{
    public class PanelEngineFormatException : Exception
    {
        public PanelEngineFormatException(string message) : base(message) { }
    }

    /// <summary>The control panel's view of an instrument: module descriptions, property values and commands.</summary>
    public class PanelEngine
    {
        private readonly SimulatedInstrument _instrument;

        public PanelEngine(IInstrument instrument)
        {
            _instrument = (SimulatedInstrument)instrument;
        }

        public void CollectPanelInformation()
        {
            var unnamed = _instrument.Modules.Where(m => string.IsNullOrEmpty((string)m.Attribute("name")) || string.IsNullOrEmpty((string)m.Attribute("description"))).ToList();
            if (unnamed.Any())
                throw new PanelEngineFormatException(string.Join(Environment.NewLine, unnamed.Select(m => "Module without name or description: " + m)));
        }

        public string[] GetModuleDescriptions() =>
            _instrument.Modules.Select(m => (string)m.Attribute("name") + ": " + (string)m.Attribute("description")).ToArray();

        public void GetCurrentPropertyValues(ref string[] properties)
        {
            for (int i = 0; i < properties.Length; i++)
                properties[i] = _instrument.TryGetValue(properties[i]) ?? properties[i];
        }

        /// <summary>Runs "Path = value"; a command that names no property fails with an Error.</summary>
        public string RunCommand(string command, bool ignoreWarnings)
        {
            var parts = command.Split(new[] { '=' }, 2);
            if (parts.Length == 2 && _instrument.TrySetPropertyValue(parts[0].Trim(), parts[1].Trim()))
                return string.Empty;

            var error = "Command '" + command + "' names no property of " + _instrument.Name + ".";
            _instrument.SetError(error);
            _instrument.RaiseAuditTrail(new[] { new AuditTrailMessage { Level = AuditLevel.Error, Category = AuditTrailMessageCategory.Command, Device = parts[0].Split('.')[0].Trim(), Message = error } });
            return error;
        }
    }
}
