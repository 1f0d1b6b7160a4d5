/*
 * Checks single driver rules, mostly on small objects built inside each test, and for injections
 * on a simulated system loaded from System.xml. Status queueing, position translation, vial
 * validation, the data-rate limit and workflow state transitions are tested on fresh objects. The
 * injection tests start from SystemAndAutosampler, which copies the simulated sampler's vial
 * positions and volume parameter onto an SiiAutosampler. Each such workflow must then be
 * initialized before samples are queued, the method is set up and injections are started. The last
 * test drives the command queue of a communication object whose worker thread has been stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brimerel.Chromeleon.Sii;
using Brimerel.Chromeleon.Sii.Interfaces;
using Brimerel.SiiForEmpower.Common.DataTypes;
using Brimerel.SiiForEmpower.Driver.Interfaces;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Commands;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.EmpowerStatus;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.InjectionWorkflow;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Instruments;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Instruments.AutoSampler;
using Brimerel.SiiForEmpower.Driver.SiiRequests;
using Brimerel.SiiForEmpower.Driver.SiiRequests.EmpowerMessage;
using INSTRUMENTIFCLib;
using Xunit;

namespace Brimerel.SiiForEmpower.Tests
{
    /// <summary>
    /// The rules that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Shared logger handed to every SiiAutosampler and workflow built in these tests.
        /// </summary>
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger("test");

        [Fact]
        public void StatusesAreReadOnceInOrderAndWaitForBothFinishes()
        {
            var status = new EmpowerStatus();
            status.AddEmpowerStatusToQueue(new EmpowerStatusEventArgs(_InstrStatus.InstrStatus_READYTOTRIGGER));
            status.AddEmpowerStatusToQueue(new EmpowerStatusEventArgs(_InstrStatus.InstrStatus_RUNNING));
            // This IDLE has only its third argument set, so the reads below expect RUNNING to be
            // returned again in its place.
            status.AddEmpowerStatusToQueue(new EmpowerStatusEventArgs(_InstrStatus.InstrStatus_IDLE, null, true));
            // Each read of CurrentEmStatus takes the next queued status, so the three reads cover
            // the three queued events, with RUNNING repeated for the held IDLE.
            Assert.Equal(new[] { _InstrStatus.InstrStatus_READYTOTRIGGER, _InstrStatus.InstrStatus_RUNNING, _InstrStatus.InstrStatus_RUNNING },
                new[] { status.CurrentEmStatus, status.CurrentEmStatus, status.CurrentEmStatus });
            // Once an IDLE with the second argument set is queued too, IDLE is finally returned.
            status.AddEmpowerStatusToQueue(new EmpowerStatusEventArgs(_InstrStatus.InstrStatus_IDLE, true, null));
            Assert.Equal(_InstrStatus.InstrStatus_IDLE, status.CurrentEmStatus);
            // With both flags false, BUSY is returned at the next read without being held.
            status.AddEmpowerStatusToQueue(new EmpowerStatusEventArgs(_InstrStatus.InstrStatus_BUSY, false, false));
            Assert.Equal(_InstrStatus.InstrStatus_BUSY, status.CurrentEmStatus);
        }

        /// <summary>
        /// Builds a sampler whose known vial positions are exactly the given strings; an empty list
        /// is enough for the workflow tests, which never translate a position.
        /// </summary>
        private static SiiAutosampler Autosampler(params string[] positions) => new SiiAutosampler(Log, true) { AvailableVialPositions = positions };

        [Theory]
        [InlineData("7", "7")]
        [InlineData("B:1", "B1")]
        [InlineData("A:2", "A:2")]
        [InlineData("RACK01:A,1", "Hotel:RACK01:A1")]
        public void EmpowerPositionsTranslateToTheSamplersPositions(string empower, string sampler)
        {
            // Every case uses the same four sampler positions: "B:1" becomes "B1", "A:2" is kept
            // as it stands, and "RACK01:A,1" becomes "Hotel:RACK01:A1".
            Assert.Equal(sampler, Autosampler("7", "B1", "A:2", "Hotel:RACK01:A1").TranslateToCmPosition(empower));
        }

        [Fact]
        public void UnknownPositionThrows()
        {
            // A position with no match among the sampler's positions fails with a plain Exception,
            // not a derived type.
            var exception = Assert.Throws<Exception>(() => Autosampler("A:1").TranslateToCmPosition("C:1"));
            Assert.Equal("Can not load SiiForEmpower.Driver.AutoSamplerPositions for internal position conversion.", exception.Message);
        }

        [Fact]
        public void VialValidationReportsEachPositionTheSamplerLacks()
        {
            // A 2 by 2 plate at position P; the sampler below knows three of its four vials, so
            // exactly one is expected to be reported missing.
            var plate = new Plate
            {
                Position = "P",
                PlateDef = new PlateDef { Name = "Plate", Rows = 2, Columns = 2, Referencing = new Referencing { IsXY = true, AlphaCol = true, IsRowFirst = true } }
            };
            // Each missing vial is reported as (plate name, plate position, vial) with the vial
            // written as "B,2".
            var missing = Autosampler("P:A1", "P:A2", "P:B1").ValidateVialPositions(new BedLayout { Plates = new List<Plate> { plate } });
            Assert.Equal(new[] { Tuple.Create("Plate", "P", "B,2") }, missing);
            // A sampler built with false as its second argument reports no missing vial for the
            // same layout.
            Assert.Empty(new SiiAutosampler(Log, false).ValidateVialPositions(new BedLayout { Plates = new List<Plate> { plate } }));
        }

        [Fact]
        public void DataRateUpToTheLimitIsFeasible()
        {
            // One channel at 1/1024 min... interval gives 1024 points per unit time, and the
            // spectra field gives 128 records per unit time.
            var channels = new List<ChannelMetaData> { new ChannelMetaData { SamplingIntervalX = 1f / 1024 } };
            var fields = new List<SpectraFieldMetaData> { new SpectraFieldMetaData { SamplingIntervalX = 1f / 128, StartZ = 200, EndZ = 456, SamplingIntervalZ = 1 } };
            // Worked total: 1024 × 8 = 8192 plus 128 × (4 + 1024) = 131584, so 139776 bytes per
            // second; this exact figure must pass and one byte less must fail.
            int bytesPerSecond = 1024 * 8 + 128 * (4 + 256 * 4);
            Assert.True(SiiDetectorModule.CheckDataAcquisitionIsFeasible(channels, fields, bytesPerSecond));
            Assert.False(SiiDetectorModule.CheckDataAcquisitionIsFeasible(channels, fields, bytesPerSecond - 1));
        }

        [Theory]
        [InlineData("SiiSystem", "Idle", "InjectionMightHappen")]
        [InlineData("SiiSystem", "Abort", "InjectionMightHappen")]
        [InlineData("SiiSystem", "InjectionMightHappen", "Idle")]
        [InlineData("SiiSystem", "SetupMethodButton", null)]
        [InlineData("SetupMethodButton", "ButtonMonitorBaseLine", "SetupMethodButton")]
        [InlineData("SetupMethodButton", "SetupMethodButton", "Idle")]
        [InlineData("SetupMethodButton", "InjectionMightHappen", null)]
        [InlineData("MonitorBaseLineButton", "SetupMethodButton", "ButtonMonitorBaseLine")]
        [InlineData("MonitorBaseLineButton", "Abort", "Idle")]
        [InlineData("MonitorBaseLineButton", "InjectionMightHappen", null)]
        public void WorkflowsMoveTheStateMachine(string workflow, string from, string to)
        {
            var status = new EmpowerStatusPublisher();
            var messages = new EmpowerMessagePublisher();
            var commands = new AddCommandPublisher();
            var detector = new SiiDetectorModule(status);
            // Each workflow gets a fresh sampler without positions and the same detector and
            // publishers, since only the state transition is under test.
            EmpowerWfBaseClass wf = workflow switch
            {
                "SiiSystem" => new SiiSystem(Autosampler(), detector, Log, status, messages, commands),
                "SetupMethodButton" => new SetupMethodButton(Autosampler(), detector, Log, status, messages, commands),
                _ => new MonitorBaseLineButton(Autosampler(), detector, Log, status, messages, commands)
            };
            var state = Enum.Parse<SiiStates.EStates>(from);
            // A null target in the table marks a transition the workflow refuses with an
            // Exception.
            if (to == null)
            {
                Assert.Throws<Exception>(() => wf.SetSiiForEmpowerNextState(ref state));
                return;
            }
            // The state is passed by reference and replaced with the next state in place.
            wf.SetSiiForEmpowerNextState(ref state);
            Assert.Equal(to, state.ToString());
        }

        /// <summary>The simulated system and its autosampler, as RequestExclusive and SetupMethod read it.</summary>
        private static (ISiiInstrument instrument, SiiAutosampler autosampler) SystemAndAutosampler()
        {
            // Loads the simulated system described in System.xml.
            var instrument = SiiCtrl.GetInstrument(new Uri(Host.Data("System.xml")));
            var autosampler = new SiiAutosampler(Log, true);
            // The commands are run on the instrument and their results copied onto the sampler, so
            // the sampler knows the real vial positions before any injection is set up.
            var positions = (AutoSamplerGetAvailablePositionsCommand)autosampler.GetAvailableVialPositionsCommand("Sampler");
            positions.ExecuteCommand(instrument);
            autosampler.AvailableVialPositions = positions.VialPositions;
            // The injection volume parameter is read the same way; one volume test sets it back to
            // null to cover a sampler without it.
            var volume = (AutoSamplerGetInjectionVolumeParameterCommand)autosampler.GetInjectionVolumeParameter();
            volume.ExecuteCommand(instrument);
            autosampler.InjectVolumeParameter = volume.InjectionVolumeParameter;
            return (instrument, autosampler);
        }

        private static void QueueAndSetup(ISiiInstrument instrument, SiiInjectionWfBase workflow, params (string location, float volume, int injections)[] samples)
        {
            // A trailing "B:9" entry is appended to every queue, and the assertions expect no
            // injection to be made for it.
            var queue = samples.Select(s => new _InstrSampleInjection2 { sampleLocation = s.location, volume = s.volume, injections = s.injections }).Append(new _InstrSampleInjection2 { sampleLocation = "B:9", volume = 1, injections = 1 }).ToArray();
            // For ("A:1", 5, 2) and ("B:3", 10, 1) the counts are a queue of 3 entries, 2 samples
            // and 3 injections.
            new SampleQueueChangedCommand(workflow, queue.Length, queue, samples.Length, queue.Length, samples.Sum(s => s.injections), queue.Length).ExecuteCommand(instrument);
            // SetupMethod follows the queue change, and the injections are checked only after this
            // step.
            new SetupMethodCommand(workflow, MethodContent(), false).ExecuteCommand(instrument);
        }

        [Fact]
        public void OverlappedInjectionsFollowTheSampleSet()
        {
            var (instrument, autosampler) = SystemAndAutosampler();
            var workflow = new SiiInjectionWfOverlappedInjection(autosampler, new EmpowerStatusPublisher(), new EmpowerMessagePublisher(), new AddCommandPublisher());
            new InitializeForNewWorkflowCommand(workflow, new SiiDetectorModule(new EmpowerStatusPublisher())).ExecuteCommand(instrument);

            // Renders each injection as position, volume, unit and status; rounding to nine places
            // removes float noise, so 5 shows as 0.005 ml.
            IEnumerable<string> Injections() => instrument.InjectionControl.Injections.Select(i => i.Position + " " + Math.Round(i.Volume.Value, 9) + " " + i.Volume.Unit + " " + i.Status);

            QueueAndSetup(instrument, workflow, ("A:1", 5, 2), ("B:3", 10, 1));
            // A sample with two injections gives two entries for the same vial.
            Assert.Equal(new[] { "A:1 0.005 ml Waiting", "A:1 0.005 ml Waiting", "B:3 0.01 ml Waiting" }, Injections());

            new StartInjectionCommand(workflow, false).ExecuteCommand(instrument);
            // Waits up to five seconds for the first injection to finish before the queue is
            // changed.
            SpinWait.SpinUntil(() => instrument.InjectionControl.Injections[0].Status == SiiInjectionStatus.Finished, 5000);
            QueueAndSetup(instrument, workflow, ("B:4", 20, 1));
            // After the new queue the finished A:1 injection is kept, and the waiting ones are
            // replaced by the single B:4 injection.
            Assert.Equal(new[] { "A:1 0.005 ml Finished", "B:4 0.02 ml Waiting" }, Injections());
            instrument.Dispose();
        }

        [Fact]
        public void DeferredResetToIdleIsCarriedOutOnce()
        {
            var (instrument, autosampler) = SystemAndAutosampler();
            var workflow = new SiiInjectionWfOverlappedInjection(autosampler, new EmpowerStatusPublisher(), new EmpowerMessagePublisher(), new AddCommandPublisher());
            var initialize = new InitializeForNewWorkflowCommand(workflow, new SiiDetectorModule(new EmpowerStatusPublisher()));
            initialize.ExecuteCommand(instrument);
            QueueAndSetup(instrument, workflow, ("A:1", 5, 1));
            new StartInjectionCommand(workflow, false).ExecuteCommand(instrument);
            // Called while injections run, so the reset is expected to wait: the state stays
            // Running and only later becomes NotInitialized.
            workflow.ResetToIdle();
            Assert.Equal(InjectionCollectionState.Running, instrument.InjectionControl.InjectionsState);
            SpinWait.SpinUntil(() => instrument.InjectionControl.InjectionsState == InjectionCollectionState.NotInitialized, 5000);
            Assert.Equal(InjectionCollectionState.NotInitialized, instrument.InjectionControl.InjectionsState);

            // The same initialize command is run again to begin a second workflow on the same
            // instrument.
            initialize.ExecuteCommand(instrument);
            QueueAndSetup(instrument, workflow, ("A:2", 5, 2));
            new StartInjectionCommand(workflow, false).ExecuteCommand(instrument);
            QueueAndSetup(instrument, workflow, ("A:2", 5, 1));
            SpinWait.SpinUntil(() => instrument.InjectionControl.Injections[0].Status == SiiInjectionStatus.Finished, 5000);
            // Gives a reset that was wrongly still pending time to act; the collection must still
            // be Running afterwards.
            Thread.Sleep(300);
            Assert.Equal(InjectionCollectionState.Running, instrument.InjectionControl.InjectionsState);
            instrument.Dispose();
        }

        /// <summary>
        /// Initializes the workflow, sets up the method and creates one injection of volume 5 at
        /// A:1, without a sample queue.
        /// </summary>
        private static SiiInjectionWfSingleInjectionNoLookAhead SingleInjection(ISiiInstrument instrument, SiiAutosampler autosampler)
        {
            var workflow = new SiiInjectionWfSingleInjectionNoLookAhead(autosampler, new EmpowerStatusPublisher(), new EmpowerMessagePublisher(), new AddCommandPublisher());
            new InitializeForNewWorkflowCommand(workflow, new SiiDetectorModule(new EmpowerStatusPublisher())).ExecuteCommand(instrument);
            new SetupMethodCommand(workflow, MethodContent(), false).ExecuteCommand(instrument);
            new CreateInjectionCommand(workflow, new _InstrSampleInjection { sampleLocation = "A:1", volume = 5 }).ExecuteCommand(instrument);
            return workflow;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void InjectionVolumeGoesToTheSamplerInMillilitres(bool samplerHasVolumeType)
        {
            var (instrument, autosampler) = SystemAndAutosampler();
            // Without the volume parameter, the expected volume below is still 0.005 ml.
            if (!samplerHasVolumeType)
                autosampler.InjectVolumeParameter = null;
            var volume = SingleInjection(instrument, autosampler).CurrentInjection.Volume;
            Assert.Equal((0.005, "ml"), (Math.Round(volume.Value, 9), volume.Unit.ToString()));
            instrument.Dispose();
        }

        [Fact]
        public void InterruptAfterAFailedStartDoesNotWaitForAResult()
        {
            var (instrument, autosampler) = SystemAndAutosampler();
            var workflow = SingleInjection(instrument, autosampler);
            // Finalizing the collection first makes the start below throw.
            instrument.InjectionControl.FinalizeInjectionCollection();
            Assert.Throws<Exception>(() => new StartInjectionCommand(workflow, false).ExecuteCommand(instrument));
            // The Interrupted handler runs on another task, so a call that blocked would show as a
            // Wait that times out after two seconds.
            var interrupted = Task.Run(() => workflow.InjectControl_InjectionStatusChanged(workflow.CurrentInjection, SiiInjectionStatus.Interrupted));
            Assert.True(interrupted.Wait(2000));
            instrument.Dispose();
        }

        [Fact]
        public void EmptyingTheQueueReleasesACallerWaitingForADroppedCommand()
        {
            var communication = new SiiCommunication("test", new EmpowerMessagePublisher(), new EmpowerStatusPublisher());
            // With the thread stopped, nothing takes commands off the queue, so the command stays
            // Pending and SendCommand blocks.
            communication.StopThread();
            var connect = new InitializeAndConnectCommand(null, new Uri(Host.Data("System.xml")), EConnectionStatus.Disconnected, new EmpowerStatusPublisher());
            var waiting = Task.Run(() => communication.SendCommand(connect));
            SpinWait.SpinUntil(() => connect.CmdState == CommandState.Pending, 2000);
            // Emptying the queue has to release the blocked sender; Task.Wait wraps the
            // ClientConnectException it then throws in an AggregateException.
            communication.EmptyCommandQueue();
            Assert.IsType<ClientConnectException>(Assert.Throws<AggregateException>(() => waiting.Wait(2000)).InnerException);
        }

        /// <summary>
        /// Only the MethodContent string of the method XML from Host.Method() is passed to
        /// SetupMethodCommand.
        /// </summary>
        private static string MethodContent() =>
            Common.Utils.SerializationHelper.DeserializeObject<InstrumentMethod>(Host.Method()).MethodContent;
    }
}
