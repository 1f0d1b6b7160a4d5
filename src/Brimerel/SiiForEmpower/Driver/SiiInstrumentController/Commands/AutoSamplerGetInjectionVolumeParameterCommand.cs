/*
 * Fetches the injection-volume numeric type from the SDK instrument and stores it in
 * InjectionVolumeParameter. An exception is logged and turns into a null result, so callers must
 * check the property for null after execution.
 */
using System;
using log4net.Core;
using Brimerel.Chromeleon.Sdk.Interfaces.Types;
using Brimerel.Chromeleon.Sii.Interfaces;
using Brimerel.SiiForEmpower.Common.Utils;
using Brimerel.SiiForEmpower.Driver.Interfaces;

namespace Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Commands
{
    internal class AutoSamplerGetInjectionVolumeParameterCommand : BaseCommand, ICommand
    {
        public ITypeNumeric InjectionVolumeParameter { get; set; }


        #region ICommand Implementation/Interface

        public void ExecuteCommand(ISiiInstrument siiInstrument)
        {
            ITypeNumeric iTypeNumeric;
            try
            {
                iTypeNumeric = siiInstrument.SdkInstrument.GetInjectVolumeType();
            }
            catch (Exception e)
            {
                DebuggingMessagingUtils.LogAndTrace(e, Logger, Level.Error);
                // The property is overwritten with null on failure, so a failed rerun does not
                // leave a stale earlier value.
                iTypeNumeric = null;
            }

            InjectionVolumeParameter = iTypeNumeric;
        }

        #endregion
    }
}
