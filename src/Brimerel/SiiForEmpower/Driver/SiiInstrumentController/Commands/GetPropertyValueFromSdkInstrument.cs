/*
 * Reads one named property from the SDK instrument as a string in the standard WPF format and
 * exposes it through PropertyValue once ExecuteCommand has run. Exceptions are logged and give a
 * null value.
 */
using System;
using log4net.Core;
using Brimerel.Chromeleon.Sdk.Interfaces.Instruments;
using Brimerel.Chromeleon.Sii.Interfaces;
using Brimerel.SiiForEmpower.Common.Utils;
using Brimerel.SiiForEmpower.Driver.Interfaces;

namespace Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Commands
{
    internal class GetPropertyValueFromSdkInstrument : BaseCommand, ICommand
    {
        private string PropertyName { get; set; }

        public GetPropertyValueFromSdkInstrument(string propertyName)
        {
            PropertyName = propertyName;
        }

        public string PropertyValue { get; private set; }

        public void ExecuteCommand(ISiiInstrument siiInstrument)
        {
            string propertyValue;
            try
            {
                // Only the out value is used; any return value of the call is discarded.
                siiInstrument.SdkInstrument.TryGetPropertyValue(PropertyName, PropertyValueFormatOption.StandardWpfFormat, out propertyValue);
            }
            catch (Exception e)
            {
                DebuggingMessagingUtils.LogAndTrace(e, Logger, Level.Error);
                propertyValue = null;
            }


            PropertyValue = propertyValue;
        }
    }
}
