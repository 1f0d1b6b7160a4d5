using System;
using System.Collections.Generic;
using INSTRUMENTIFCLib;
using Brimerel.Chromeleon.Sii.Interfaces;
using Brimerel.SiiForEmpower.Common.DataTypes;

namespace Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Instruments
{
    public interface ISiiDetectorModule
    {
        void ClearData();

        /// <summary>
        /// Checks that the requested 2D and 3D channels can be retrieved within the given
        /// byte-per-second limit.
        /// </summary>
        bool CheckDataAcquisitionIsFeasible(IList<ChannelMetaData> channels2D, IList<SpectraFieldMetaData> channels3D, int maximumFeasibleBytesPerSecondToRetrieve);
        /// <summary>
        /// Does anything that is necessary to get the detector ready to receive DataReceived events
        /// </summary>
        /// <param name="siiInstrument">The owning SiiInstrument</param>
        void Initialize(ISiiInstrument siiInstrument);

        /// <summary>
        /// Checks if all data buffers are empty
        /// </summary>
        /// <param name="sErrorMessage"> error messages that need to be returned from each channel if one exists.
        ///     These error messages will be embedded in a combined error message that will be thrown if not null.
        ///     </param>
        /// <returns>Return true (if all data buffers are empty), otherwise false</returns>
        bool CheckAllDataBuffersEmpty(out IList<string> sErrorMessage);
        /// <summary>
        /// Actions to be performed after the final data has been retrieved from the driver and before SetupMethod or ResetToIdle
        /// </summary>
        void FinishUp();
        /// <summary>
        /// Reports the channel count through count.
        /// </summary>
        void GetChannelsAndCreateChannelStorageObject(InstrumentMethod instrumentMethod, out int count, IntPtr channels);

        /// <summary>
        /// Should call ISignalHandlerv2.SetDataHandlingParameters immediately before or after Instrument.SpecifyChannels or ParameterManager.SetParameter
        /// This should be safe to repeat without ResetToIdle, but it might be better to wait to see if it is needed.
        /// </summary>
        /// <param name="count">the number of ChannelEnableRanges</param>
        /// <param name="channelSpecs">channelEnableRanges</param>
        void SpecifyChannels(uint count, _InstrChannelEnableRange[] channelSpecs);

        /// <summary>
        /// Wrapper for ISignalHandlerv2.GetData.  This is expected to be called in response to ISignalHandlerv2.DataReceived and will continue until bytesDataWritten is 0.
        /// </summary>
        void GetData(uint channelNumber, ref int length, byte[] dataBytes);
        /// <summary>
        /// The DataReceived events need to all arrive in response to an inject stage being active, but comments in the original driver source
        /// indicate that sometimes Empower sends prep and post stage signals despite not having done a prep or inject stage.
        /// ISignalHandlerv2.IsLastUried will not see any data sent in response to these unexpected stages.
        /// This should be set in response to ISiiInstrument.WentThroughInjectStage.
        /// Set it back to false when reseting for a new method run.
        /// </summary>
        bool InjectionIsFinished { get; set; }
    }
}
