// Stand-in for the SDK's injection control of one simulated instrument: the injection collection,
// cached methods, injections run on a thread of their own, and the detector signals they produce.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Brimerel.Chromeleon.Sdk.Interfaces.Instruments.Common;
using Brimerel.Chromeleon.Sdk.Interfaces.RawData;
using Brimerel.Chromeleon.Sii.Interfaces;

namespace Brimerel.Chromeleon.Sii
{
    internal class SimulatedInjectionControl : ISiiInjectionControl
    {
        /// <summary>Signal events per run and the wall time between them.</summary>
        private const int SignalEvents = 4;
        private const int StepMilliseconds = 20;
        private const int SignalEventMilliseconds = 200;

        private readonly SimulatedInstrument _instrument;
        private readonly Dictionary<string, XElement> _methods = new Dictionary<string, XElement>();
        private readonly object _sync = new object();
        private CancellationTokenSource _run = new CancellationTokenSource();
        private int _continues;

        internal SimulatedInjectionControl(SimulatedInstrument instrument)
        {
            _instrument = instrument;
        }

        public InjectionCollectionState InjectionsState { get; private set; }
        public IList<ISiiInjection> Injections { get; } = new List<ISiiInjection>();

        public event InjectionStatusChangedHandler InjectionStatusChanged;
        public event Action<Dictionary<string, ISiiSignal2DDataPackage>> Signal2DReceived;
        public event Action<Dictionary<string, List<ISiiSignal3DDataPackage>>> Signal3DReceived;

        public void InitializeInjectionCollection(XmlReader collection)
        {
            lock (_sync)
            {
                if (InjectionsState != InjectionCollectionState.NotInitialized)
                    throw new SiiControlNotAllowedException("The injection collection is " + InjectionsState + ".");
                Injections.Clear();
                InjectionsState = InjectionCollectionState.Initialized;
            }
        }

        public void FinalizeInjectionCollection()
        {
            lock (_sync)
            {
                Cancel();
                _methods.Clear();
                InjectionsState = InjectionCollectionState.NotInitialized;
            }
        }

        public void AddAndCacheMethod(XmlReader method, string methodName)
        {
            lock (_sync)
                _methods[methodName] = XElement.Load(method);
        }

        public ISiiInjection CreateInjection(ValueUnitPair volume, string position, SiiInjectionType type, string methodName, IDictionary<string, string> customVariables) =>
            new Injection { Volume = volume, Position = position, Type = type, MethodName = methodName };

        /// <summary>Starts the oldest waiting injection on a thread of its own and answers with the ready check.</summary>
        public ISiiValidationResult StartInjection(bool holdInjection)
        {
            lock (_sync)
            {
                if (InjectionsState != InjectionCollectionState.Initialized && InjectionsState != InjectionCollectionState.Running)
                    throw new SiiControlNotAllowedException("The injection collection is " + InjectionsState + ".");
                InjectionsState = InjectionCollectionState.Running;
                var injection = Injections.OfType<Injection>().FirstOrDefault(i => i.Status == SiiInjectionStatus.Waiting);
                if (injection != null)
                {
                    injection.Status = SiiInjectionStatus.PrepareInjection;
                    _methods.TryGetValue(injection.MethodName ?? string.Empty, out var method);
                    var run = new Run(this, injection, method, holdInjection || injection.Type == SiiInjectionType.InjectionType_Inject, _run.Token, _continues);
                    new Thread(run.Execute) { IsBackground = true, Name = "Injection " + injection.Id }.Start();
                }
                return new ValidationResult(_instrument.File.Elements("ReadyCheck").Select(r => new ReadyCheckItem
                {
                    Level = Enum.Parse<AuditLevel>((string)r.Attribute("level")),
                    DeviceName = (string)r.Attribute("device"),
                    Message = (string)r.Attribute("message")
                }).ToList());
            }
        }

        public void ContinueWithInjectStage() => Interlocked.Increment(ref _continues);

        /// <summary>Stops the running injection, which then reports Interrupted; the collection is Finished.</summary>
        public void Abort()
        {
            lock (_sync)
            {
                if (InjectionsState != InjectionCollectionState.Running)
                    throw new SiiControlNotAllowedException("The injection collection is " + InjectionsState + ".");
                Cancel();
                InjectionsState = InjectionCollectionState.Finished;
            }
        }

        internal void Cancel()
        {
            lock (_sync)
            {
                _run.Cancel();
                _run = new CancellationTokenSource();
            }
        }

        /// <summary>One injection's way through the status steps of the simulated instrument.</summary>
        private class Run
        {
            private readonly SimulatedInjectionControl _control;
            private readonly Injection _injection;
            private readonly XElement _method;
            private readonly bool _hold;
            private readonly CancellationToken _cancel;
            private readonly int _continues;
            private readonly int _externalInjects = SiiCtrl.ExternalInjects;

            public Run(SimulatedInjectionControl control, Injection injection, XElement method, bool hold, CancellationToken cancel, int continues)
            {
                _control = control;
                _injection = injection;
                _method = method;
                _hold = hold;
                _cancel = cancel;
                _continues = continues;
            }

            public void Execute()
            {
                var stopRun = Stages().FirstOrDefault(s => (string)s.Attribute("name") == "StopRun");
                if (!Step(SiiInjectionStatus.PrepareInjection))
                    return;
                if (stopRun == null)
                {
                    Step(SiiInjectionStatus.SiiInjectionStatus_StandbyPrepareFinished);
                    return;
                }
                if (_control._instrument.IsDetectorOnly)
                {
                    if (!Step(SiiInjectionStatus.Prepared) || !Step(SiiInjectionStatus.Ready) || !WaitFor(() => SiiCtrl.ExternalInjects != _externalInjects))
                        return;
                }
                else if (!Step(SiiInjectionStatus.Prepared) || !Step(SiiInjectionStatus.Injecting) || !Step(SiiInjectionStatus.Injected)
                         || (_hold && !WaitFor(() => Volatile.Read(ref _control._continues) != _continues)))
                {
                    return;
                }
                if (!Step(SiiInjectionStatus.Acquiring))
                    return;
                _control._instrument.RaiseAuditTrail(CommandSteps());
                if (Acquire((double?)stopRun.Attribute("time") ?? 0) && Step(SiiInjectionStatus.Completed))
                    Step(SiiInjectionStatus.Finished);
            }

            private IEnumerable<XElement> Stages() =>
                _method == null ? Enumerable.Empty<XElement>() : _method.Descendants("Item").Where(i => (string)i.Attribute("type") == "StageNode");

            private IEnumerable<IAuditTrailMessage> CommandSteps() =>
                _method.Descendants("Item").Where(i => (string)i.Attribute("type") == "CommandStepNode").Select(step =>
                {
                    var path = (string)step.Element("SymbolPath")?.Attribute("value") ?? string.Empty;
                    var value = (string)step.Element("Value")?.Attribute("value");
                    return new AuditTrailMessage
                    {
                        Level = AuditLevel.Action,
                        Category = AuditTrailMessageCategory.Method,
                        Device = path.Split('.')[0],
                        Message = value == null ? path : path + " = " + value
                    };
                });

            /// <summary>
            /// Sends each channel's Gaussian peak at half the stop time, T, in a few events:
            /// y = 100 * exp(-((t - T/2) / (T/20))^2), t in minutes at the channel's interval.
            /// </summary>
            private bool Acquire(double stopMinutes)
            {
                var file = _control._instrument.File;
                var channels = file.Elements("Channel").ToDictionary(c => (string)c.Attribute("name"), c => Times(c, stopMinutes));
                var fields = file.Elements("Field").ToDictionary(f => (string)f.Attribute("name"), f => Times(f, stopMinutes));
                var wavelengths = file.Elements("Field").ToDictionary(f => (string)f.Attribute("name"),
                    f => ((string)f.Attribute("wavelengths")).Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(w => double.Parse(w, System.Globalization.CultureInfo.InvariantCulture)).ToList());
                Func<double, double> peak = t => 100 * Math.Exp(-Math.Pow((t - stopMinutes / 2) / (stopMinutes / 20), 2));

                for (int e = 0; e < SignalEvents; e++)
                {
                    if (_cancel.WaitHandle.WaitOne(SignalEventMilliseconds))
                        return Interrupted();
                    var state = e == SignalEvents - 1 ? SiiSignalState.AcquisitionFinished : SiiSignalState.ValidDataActiveAcquisition;
                    _control.Signal2DReceived?.Invoke(channels.ToDictionary(c => c.Key, c => (ISiiSignal2DDataPackage)new Package
                    {
                        State = state,
                        DataPoints = Slice(c.Value, e).Select(t => (IDataPoint)new DataPoint(t, peak(t))).ToList()
                    }));
                    _control.Signal3DReceived?.Invoke(fields.ToDictionary(f => f.Key, f =>
                    {
                        var spectra = Slice(f.Value, e);
                        return spectra.Select((t, i) => (ISiiSignal3DDataPackage)new Package
                        {
                            RetentionTime = t,
                            State = i == spectra.Count - 1 ? state : SiiSignalState.ValidDataActiveAcquisition,
                            DataPoints = wavelengths[f.Key].Select(w => (IDataPoint)new DataPoint(w, peak(t))).ToList()
                        }).ToList();
                    }));
                }
                return true;
            }

            /// <summary>The sampling times, 0 to T, of a channel whose interval is given in seconds.</summary>
            private static List<double> Times(XElement channel, double stopMinutes)
            {
                var step = (double)channel.Attribute("interval") / 60;
                return Enumerable.Range(0, (int)Math.Floor(stopMinutes / step + 1e-9) + 1).Select(i => i * step).ToList();
            }

            private static List<double> Slice(List<double> times, int part)
            {
                int size = (times.Count + SignalEvents - 1) / SignalEvents;
                return times.Skip(part * size).Take(size).ToList();
            }

            private bool WaitFor(Func<bool> signal)
            {
                while (!signal())
                {
                    if (_cancel.WaitHandle.WaitOne(10))
                        return Interrupted();
                }
                return true;
            }

            private bool Step(SiiInjectionStatus status)
            {
                if (_cancel.WaitHandle.WaitOne(StepMilliseconds))
                    return Interrupted();
                _injection.Status = status;
                _control.InjectionStatusChanged?.Invoke(_injection, status);
                return true;
            }

            private bool Interrupted()
            {
                _injection.Status = SiiInjectionStatus.Interrupted;
                _control.InjectionStatusChanged?.Invoke(_injection, SiiInjectionStatus.Interrupted);
                return false;
            }
        }

        private class Injection : ISiiInjection
        {
            public Guid Id { get; } = Guid.NewGuid();
            public SiiInjectionStatus Status { get; set; } = SiiInjectionStatus.Waiting;
            public SiiInjectionType Type { get; set; }
            public string Position { get; set; }
            public ValueUnitPair Volume { get; set; }
            public string MethodName { get; set; }
        }

        private class Package : ISiiSignal2DDataPackage, ISiiSignal3DDataPackage
        {
            public double RetentionTime { get; set; }
            public IEnumerable<IDataPoint> DataPoints { get; set; }
            public SiiSignalState State { get; set; }
            public string ErrorMessage => null;
        }

        private class DataPoint : IDataPoint
        {
            public DataPoint(double x, double y)
            {
                X = x;
                Y = y;
            }

            public double X { get; }
            public double Y { get; }
        }

        private class ReadyCheckItem : ISiiReadyCheckResultItem
        {
            public AuditLevel Level { get; set; }
            public string DeviceName { get; set; }
            public string Message { get; set; }
        }

        private class ValidationResult : ISiiValidationResult
        {
            public ValidationResult(IEnumerable<ISiiReadyCheckResultItem> items)
            {
                Items = items;
            }

            public IEnumerable<ISiiReadyCheckResultItem> Items { get; }
        }
    }
}
