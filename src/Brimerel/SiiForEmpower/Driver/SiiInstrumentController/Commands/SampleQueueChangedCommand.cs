/*
 * Captures a sample-queue change notification, made up of a count, the sample array and four
 * remaining counts for the sample set and the queue, so that it can be executed later against an
 * instrument. On execution it attaches the instrument's injection control to the workflow and
 * forwards every captured value unchanged to the workflow's SampleQueueChanged.
 */
using INSTRUMENTIFCLib;
using Brimerel.Chromeleon.Sii.Interfaces;
using Brimerel.SiiForEmpower.Driver.Interfaces;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.InjectionWorkflow;

namespace Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Commands
{
    internal class SampleQueueChangedCommand : BaseCommand, ICommand
    {
        private readonly SiiInjectionWfBase m_InjectionWorkflow;
        private readonly int m_Count;
        /// <summary>
        /// Only the array reference is stored, so changes the caller makes to its elements before
        /// execution are seen by the workflow.
        /// </summary>
        private readonly _InstrSampleInjection2[] m_Samples;
        private readonly int m_SamplesRemainingInSampleSet;
        private readonly int m_SamplesRemainingInQueue;
        private readonly int m_InjectionsRemainingInSampleSet;
        private readonly int m_InjectionsRemainingInQueue;

        public SampleQueueChangedCommand(SiiInjectionWfBase injectionWorkflow,
                                       int count,
                                       _InstrSampleInjection2[] samples,
                                       int samplesRemainingInSampleSet,
                                       int samplesRemainingInQueue,
                                       int injectionsRemainingInSampleSet,
                                       int injectionsRemainingInQueue)
        {
            m_InjectionWorkflow = injectionWorkflow;
            m_Count = count;
            m_Samples = samples;
            m_SamplesRemainingInSampleSet = samplesRemainingInSampleSet;
            m_SamplesRemainingInQueue = samplesRemainingInQueue;
            m_InjectionsRemainingInSampleSet = injectionsRemainingInSampleSet;
            m_InjectionsRemainingInQueue = injectionsRemainingInQueue;
        }

        public void ExecuteCommand(ISiiInstrument siiInstrument)
        {
            m_InjectionWorkflow.SiiInjectionControl = siiInstrument.InjectionControl;
            // The arguments keep the constructor's order: count, samples, then samples remaining
            // in the set and in the queue, then injections remaining in the set and in the queue.
            m_InjectionWorkflow.SampleQueueChanged(m_Count, m_Samples, m_SamplesRemainingInSampleSet, m_SamplesRemainingInQueue, m_InjectionsRemainingInSampleSet, m_InjectionsRemainingInQueue);
        }
    }
}
