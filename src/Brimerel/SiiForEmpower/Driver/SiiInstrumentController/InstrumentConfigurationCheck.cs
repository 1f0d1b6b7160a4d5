using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Commands;

namespace Brimerel.SiiForEmpower.Driver.SiiInstrumentController
{
    /// <summary>
    /// Checks that the inject devices of the instrument configuration fit whether an internal
    /// autosampler exists.
    /// </summary>
    class InstrumentConfigurationCheck
    {
        #region fields

        private readonly AddCommandPublisher _addCommandPublisher;
        private readonly ILog _logger;

        #endregion // fields

        #region ctr
        public InstrumentConfigurationCheck(AddCommandPublisher addCommandPublisher, ILog logger)
        {
            _addCommandPublisher = addCommandPublisher;
            _logger = logger;
        }

        #endregion // ctr

        /// <summary>
        /// Any inject device whose DriverID is "Brimerel.EmpowerLink" makes this a detector-only
        /// setup. Each DriverID is read through a blocking command, and the loop stops at the first
        /// match.
        /// </summary>
        private bool IsSIISystem(IEnumerable<string> injectDeviceNames)
        {
            foreach (var driverId in injectDeviceNames.Select(injectDeviceName => injectDeviceName + ".DriverID"))
            {
                GetPropertyValueFromSdkInstrument cmdReadDriverIdProperty = new GetPropertyValueFromSdkInstrument(driverId);
                _addCommandPublisher.RaiseAddCommandEvent(cmdReadDriverIdProperty, true);
                if (cmdReadDriverIdProperty.PropertyValue == "Brimerel.EmpowerLink")
                {
                    _logger.Info("CM instrument is configured as SIIDetector");
                    return false;
                }
            }
            _logger.Info("CM instrument is configured as SIISystem");
            return true;
        }

        /// <summary>
        /// If more than one instrument has been defined in the CM Instrument Configuration (SystemConfiguration property "InjectionDevices") without the "Brimerel.EmpowerLink" DriverID, it should be rejected
        /// If the system is configured as SII Detector (any device has the "Brimerel.EmpowerLink" DriverID), there should be one (and only one) physical instrument defined. Otherwise (more than one physical instruments, without SII) is rejected.
        /// If no physical instruments have been defined in the CM Instrument Configuration at all, the system is also inconsistent and an error should be displayed.
        /// </summary>
        public void CheckInstrumentConfiguration(bool internalAutosamplerExists)
        {
            GetInjectDeviceNamesCommand cmd = new GetInjectDeviceNamesCommand();
            _addCommandPublisher.RaiseAddCommandEvent(cmd, true);
            var injectDeviceNames = cmd.InjectionDeviceNames.ToList();

            var isSIISystem = IsSIISystem(injectDeviceNames);

            // A mismatch between the configuration and the autosampler gives a different message
            // depending on which side claims SII.
            if (isSIISystem != internalAutosamplerExists)
            {
                if (isSIISystem)
                {
                    throw new Exception(Messages.ErrorMessage_CMConfigurationCheck_1);
                }

                throw new Exception(Messages.ErrorMessage_CMConfigurationCheck_2);
            }

            // An empty device list counts as an SII system in IsSIISystem, so it has to be
            // rejected here. The detector case allows at most one device.
            if (isSIISystem)
            {
                if (!injectDeviceNames.Any())
                {
                    throw new Exception(Messages.ErrorMessage_CMConfigurationCheck_3);
                }
            }
            else if (injectDeviceNames.Count() > 1)
            {
                throw new Exception(Messages.ErrorMessage_CMConfigurationCheck_4);
            }
        }
    }
}
