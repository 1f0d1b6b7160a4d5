/*
 * Reads the names of the instrument's injection devices from the SDK and stores them in
 * InjectionDeviceNames. An exception is logged and stored as a null result.
 */
using System;
using System.Collections.Generic;
using log4net.Core;
using Brimerel.Chromeleon.Sii.Interfaces;
using Brimerel.SiiForEmpower.Common.Utils;
using Brimerel.SiiForEmpower.Driver.Interfaces;

namespace Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Commands
{
    internal class GetInjectDeviceNamesCommand : BaseCommand, ICommand
    {
        public IEnumerable<string> InjectionDeviceNames { get; set; }


        #region ICommand Implementation/Interface

        public void ExecuteCommand(ISiiInstrument siiInstrument)
        {
            IEnumerable<string> iSamplerNames;
            try
            {
                iSamplerNames = siiInstrument.SdkInstrument.GetInjectDeviceNames();
            }
            catch (Exception e)
            {
                DebuggingMessagingUtils.LogAndTrace(e, Logger, Level.Error);
                // Null, not an empty sequence, marks failure, so callers must check the property
                // before enumerating it.
                iSamplerNames = null;
            }

            InjectionDeviceNames = iSamplerNames;
        }

        #endregion
    }
}
