/*
 * Collects the reasons an instrument method cannot run: an inverse gradient, a tandem method, or
 * channels and spectra whose data rate SiiDetectorModule judges unfeasible at its
 * MaximumBytesPerSecond. Messages build up across calls because the list is never cleared. IsReady
 * is true only while the list is empty.
 */
using System.Collections.Generic;
using System.Linq;
using INSTRUMENTIFCLib;
using Brimerel.SiiForEmpower.Common.DataTypes;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Instruments;

namespace Brimerel.SiiForEmpower.Driver.SiiInstrumentController
{
    public class InstrumentMethodPreRequisitesCheck
    {
        private readonly InstrumentMethod _instrumentMethod;

        public InstrumentMethodPreRequisitesCheck(InstrumentMethod instrumentMethod)
        {
            ReadyCheckErrorMessages = new List<string>();
            _instrumentMethod = instrumentMethod;
        }

        /// <summary>
        /// True before MethodPreRequisitesCheck has run, since the list starts empty.
        /// </summary>
        public bool IsReady { get { return !ReadyCheckErrorMessages.Any(); } }

        public List<string> ReadyCheckErrorMessages { get; private set; }
        
        public void MethodPreRequisitesCheck()
        {
            if (_instrumentMethod.IsInverseGradientMethod)
            {
                ReadyCheckErrorMessages.Add(Messages.ErrorMessage_InverseGradientNotSupported);
            }
            if (_instrumentMethod.IsTandemMethod)
            {
                ReadyCheckErrorMessages.Add(Messages.ErrorMessage_TandemNotSupported);
            }
            // Whether the data acquisition is feasible is decided by SiiDetectorModule with its
            // MaximumBytesPerSecond; the message depends on whether spectra fields were requested.
            if (!SiiDetectorModule.CheckDataAcquisitionIsFeasible(_instrumentMethod.Channels, _instrumentMethod.SpectraFields, SiiDetectorModule.MaximumBytesPerSecond))
            {
                // Null or empty spectra fields count as a 2D-only request.
                if (_instrumentMethod.SpectraFields != null && _instrumentMethod.SpectraFields.Count > 0)
                {
                    ReadyCheckErrorMessages.Add(Messages.ErrorMessage_DataChannel3DSpecification);
                }
                else {
                    ReadyCheckErrorMessages.Add(Messages.ErrorMessage_2DChannelsOnly);
                }

            }
        }


    }
}
