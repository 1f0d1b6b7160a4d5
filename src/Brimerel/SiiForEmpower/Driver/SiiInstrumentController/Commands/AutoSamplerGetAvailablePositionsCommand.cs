/*
 * Queries the SDK instrument for the rack positions of one named sampler and, after ExecuteCommand
 * runs, exposes them as strings in VialPositions. Each position's prefix, tray and tube are logged
 * at debug level. An unsuccessful result or an exception is logged as an error, and in that case
 * VialPositions is not assigned.
 */
using System;
using System.Linq;
using log4net;
using log4net.Core;
using Brimerel.Chromeleon.Sdk.Interfaces.Instruments;
using Brimerel.Chromeleon.Sii.Interfaces;
using Brimerel.SiiForEmpower.Common.Utils;
using Brimerel.SiiForEmpower.Driver.Interfaces;

namespace Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Commands
{
    internal class AutoSamplerGetAvailablePositionsCommand : BaseCommand, ICommand
    {
        /// <summary>
        /// Passed unchanged to GetSamplerPositions; no null or empty check is made here.
        /// </summary>
        private readonly string _samplerName;

        /// <summary>
        /// Construct an AutoSamplerGetAvailablePositionsCommand.
        /// </summary>
        /// <param name="samplerName">Sampler name.</param>
        public AutoSamplerGetAvailablePositionsCommand(string samplerName)
        {
            _samplerName = samplerName;
        }

        /// <summary>
        /// Get the available positions.
        /// </summary>
        public string[] VialPositions { get; private set; }

        /// <summary>
        /// Execute AutoSamplerGetAvailablePositionsCommand.
        /// </summary>
        /// <param name="siiInstrument">Sii instrument.</param>
        public void ExecuteCommand(ISiiInstrument siiInstrument)
        {
            try
            {
                // Any exception from the SDK call or from walking the positions is caught and
                // logged below rather than passed on to the caller.
                IPositionResult positionResult = siiInstrument.SdkInstrument.GetSamplerPositions(_samplerName);

                if (positionResult.Successful)
                {
                    // The array is sized by one enumeration of Positions and filled by a second;
                    // for three positions it receives indices 0, 1 and 2 in enumeration order.
                    int numPositions = positionResult.Positions.Count();

                    string[] vials = new string[numPositions];

                    int index = 0;
                    foreach (IRackPosition vialPosition in positionResult.Positions)
                    {
                        vials[index] = vialPosition.ToString();
                        ++index;

                        // write vial position information into the log
                        string vialPositionInfo = string.Format("Prefix = {0} ; " +
                                                                "Tray = {1} ; " +
                                                                "Vial = {2}",
                                                                vialPosition.PositionPrefix,
                                                                vialPosition.TrayName,
                                                                vialPosition.TubeName);

                        DebuggingMessagingUtils.LogAndTrace(vialPositionInfo, Logger, Level.Debug);

                    }

                    // Assigned only after the whole loop completes, so a failure part-way leaves
                    // the property as it was, which is null on a fresh instance.
                    VialPositions = vials;
                }
                else
                {
                    // No exception is thrown here, so a caller can detect this failure only by
                    // VialPositions remaining unset.
                    DebuggingMessagingUtils.LogAndTrace("Call to GetSamplerPositions was not successful", Logger, Level.Error);
                }
            }
            catch (Exception e)
            {
                DebuggingMessagingUtils.LogAndTrace(e, Logger, Level.Error);
            }
        }
    }
}
