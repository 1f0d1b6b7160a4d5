// Stand-in for the SDK's instrument-integration interfaces (SII): the instrument, its injection
// control, injections, signals and audit trail. Only what the driver uses is declared.
using System;
using System.Collections.Generic;
using System.Xml;
using Brimerel.Chromeleon.Sdk.Interfaces.Instruments;
using Brimerel.Chromeleon.Sdk.Interfaces.Instruments.Common;
using Brimerel.Chromeleon.Sdk.Interfaces.RawData;

namespace Brimerel.Chromeleon.Sii.Interfaces
{
    public interface ISdkScopeManager
    {
        void SetSiiApplicationToken(string token);
        bool TryAddReference(object owner);
        bool TryRemoveReference(object owner);
    }

    public interface ISiiInstrument : IDisposable
    {
        IInstrument SdkInstrument { get; }
        ISiiInjectionControl InjectionControl { get; }
        event Action<IEnumerable<IAuditTrailMessage>> AuditTrailMessagesReceived;
    }

    public delegate void InjectionStatusChangedHandler(ISiiInjection injection, SiiInjectionStatus status);

    public interface ISiiInjectionControl
    {
        InjectionCollectionState InjectionsState { get; }
        IList<ISiiInjection> Injections { get; }
        event InjectionStatusChangedHandler InjectionStatusChanged;
        event Action<Dictionary<string, ISiiSignal2DDataPackage>> Signal2DReceived;
        event Action<Dictionary<string, List<ISiiSignal3DDataPackage>>> Signal3DReceived;
        void InitializeInjectionCollection(XmlReader collection);
        void FinalizeInjectionCollection();
        void AddAndCacheMethod(XmlReader method, string methodName);
        ISiiInjection CreateInjection(ValueUnitPair volume, string position, SiiInjectionType type, string methodName, IDictionary<string, string> customVariables);
        ISiiValidationResult StartInjection(bool holdInjection);
        void ContinueWithInjectStage();
        void Abort();
    }

    public enum InjectionCollectionState { NotInitialized, Initialized, Running, Finished }

    public class SiiControlNotAllowedException : InvalidOperationException
    {
        public SiiControlNotAllowedException(string message) : base(message) { }
    }

    public interface ISiiInjection
    {
        Guid Id { get; }
        SiiInjectionStatus Status { get; }
        SiiInjectionType Type { get; }
        string Position { get; }
        ValueUnitPair Volume { get; }
        string MethodName { get; }
    }

    public enum SiiInjectionStatus
    {
        Idle, Waiting, PrepareInjection, Prepared, Ready, Injecting, Injected, Acquiring_Inactive, Acquiring,
        Completed, Finished, Aborted, Interrupted, Failed, DiscardedDueToConfigurationIssue,
        SiiInjectionStatus_StandbyPrepareFinished, SiiInjectionStatus_Error
    }

    public enum SiiInjectionType { InjectionType_Inject, Standard, Blank, Local, Sample }

    public interface ISiiValidationResult
    {
        IEnumerable<ISiiReadyCheckResultItem> Items { get; }
    }

    public interface ISiiReadyCheckResultItem
    {
        AuditLevel Level { get; }
        string DeviceName { get; }
        string Message { get; }
    }

    public enum SiiSignalState { Unknown, AcquisitionNotStarted, ValidDataActiveAcquisition, AcquisitionFinished, DataError }

    public interface ISiiSignal2DDataPackage
    {
        IEnumerable<IDataPoint> DataPoints { get; }
        SiiSignalState State { get; }
        string ErrorMessage { get; }
    }

    public interface ISiiSignal3DDataPackage
    {
        double RetentionTime { get; }
        IEnumerable<IDataPoint> DataPoints { get; }
        SiiSignalState State { get; }
        string ErrorMessage { get; }
    }

    public enum AuditLevel
    {
        DebugHigh, DebugMedium, Diagnosis, DiagnosisL2, DiagnosisL3, Acquisition, AcquisitionL2,
        Action, ActionL3, Warning, Error, Fatal
    }

    public enum AuditTrailMessageCategory { Command, Method }

    public interface IAuditTrailMessage
    {
        AuditLevel Level { get; }
        AuditTrailMessageCategory Category { get; }
        string Device { get; }
        string Message { get; }
    }
}
