/*
 * Resets the instrument's injection collection directly, without going through a workflow object.
 * A collection that was never initialized is simply initialized; in any other state it is
 * finalized first and then initialized again. SiiInjectionWfBase.RestartAfterAbort queues this
 * command.
 */
using System;
using System.Xml;
using Brimerel.Chromeleon.Sii.Interfaces;
using Brimerel.SiiForEmpower.Driver.Interfaces;

namespace Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Commands
{
    public class InitializeInjectionCollectionCommand : BaseCommand, ICommand
    {
        public void ExecuteCommand(ISiiInstrument siiInstrument)
        {
            try
            {
                if (siiInstrument.InjectionControl.InjectionsState == InjectionCollectionState.NotInitialized)
                {
                    siiInstrument.InjectionControl.InitializeInjectionCollection((XmlReader)null);
                }
                else
                {
                    siiInstrument.InjectionControl.FinalizeInjectionCollection();
                    siiInstrument.InjectionControl.InitializeInjectionCollection((XmlReader)null);
                }

            }
            catch (Exception exception)
            {
                // The failure is logged as a warning and rethrown unchanged, so the caller still
                // sees the original exception.
                Logger.Warn(string.Format("Msg = {0}. Stack = {1}", exception.Message, exception.StackTrace));
                throw;
            }
        }
    }
}
