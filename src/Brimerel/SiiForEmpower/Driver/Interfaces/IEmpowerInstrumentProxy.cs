using System;
using INSTRUMENTIFCLib;

namespace Brimerel.SiiForEmpower.Driver.Interfaces
{
    /// <summary>
    /// The calls of the data system to the instrument driver.
    /// </summary>
    public interface IEmpowerInstrumentProxy
    {
        void Connect(Uri instrumentUri);

        void Terminate();

        void GetStatus(out _InstrStatus currentState, out sbyte bHasErrors);

        /// <summary>
        /// Writes the address of a native array of errCount _InstrErrorInfo structs into errors.
        /// </summary>
        void GetErrorInfo(out int errCount, IntPtr errors);

        void AbortNow(_InstrStopType stopCondition);

        void RequestExclusive(string requestor, out sbyte granted);

        void ReleaseExclusive();

        void SetupMethod(string methodXml, sbyte applyInitialConditions, sbyte doNotRunEvents, string xmlMethodParameters);

        void AtMethodConditions(out sbyte atMethodConditions);

        void EnableRun(sbyte waitForWire, float runTimeMin);

        void TriggerMethod();

        /// <summary>
        /// Writes the address of a native array of count _InstrChannel structs into channels.
        /// </summary>
        void GetChannels(out int count, IntPtr channels);

        void SpecifyChannels(uint count, _InstrChannelEnableRange[] channelSpecs);

        void GetData(uint channelNumber, ref int length, byte[] dataBytes);

        void SampleQueueChanged(int count, _InstrSampleInjection2[] injections, int samplesRemainingInSampleSet, int samplesRemainingInQueue, int injectionsRemainingInSampleSet, int injectionsRemainingInQueue);

        void GetBedLayout(out string bedLayoutXML);

        void SetBedLayout(string bedLayoutXML);

        void DrawSample(_InstrSampleInjection injection, sbyte performLookAhead, _InstrSampleInjection nextInjection);
    }
}
