/*
 * Holds the preparation of one sample injection until it runs against an instrument. On execution
 * it binds the instrument's injection control to the workflow, then asks the workflow to prepare
 * the stored sample location and volume as an Inject-type injection, passing on whether to wait
 * for the wire signal.
 */
using INSTRUMENTIFCLib;
using Brimerel.Chromeleon.Sii.Interfaces;
using Brimerel.SiiForEmpower.Driver.Interfaces;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.InjectionWorkflow;

namespace Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Commands
{
    internal class DrawSampleSingleInjectionOnlyCommand : BaseCommand, ICommand
    {
        private readonly SiiInjectionWfBase _injectionWorkflow;
        private _InstrSampleInjection _currentInjection;
        /// <summary>
        /// Forwarded unchanged as the last argument of PrepareSampleInstrumentForInjection.
        /// </summary>
        private readonly bool _waitForWire;

        public DrawSampleSingleInjectionOnlyCommand(SiiInjectionWfBase injectionWorkflow,
                                            _InstrSampleInjection injection,
                                            bool waitForWire)
        {
            _injectionWorkflow = injectionWorkflow;
            _currentInjection = injection;
            _waitForWire = waitForWire;
        }

        #region Implementation of ICommand

        public void ExecuteCommand(ISiiInstrument siiInstrument)
        {
            // Bound before the prepare call so that the workflow works on this instrument's
            // control.
            _injectionWorkflow.SiiInjectionControl = siiInstrument.InjectionControl;
            _injectionWorkflow.PrepareSampleInstrumentForInjection(_currentInjection.sampleLocation, _currentInjection.volume,
                SiiInjectionType.InjectionType_Inject, _waitForWire);
        }

        #endregion
    }
}
