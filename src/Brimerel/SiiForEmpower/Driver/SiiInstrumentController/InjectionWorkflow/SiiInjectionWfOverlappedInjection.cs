/*
 * Keeps the autosampler's SII injection collection in step with the injection queue reported by
 * Empower, so injections for coming samples exist ahead of the one now running. SampleQueueChanged
 * flattens the samples left in the sample set into one entry per injection. SetupMethod,
 * ResetToIdle and OnInjectionFinished advance two counters, one for Empower's position and one for
 * finished SII injections, and they synchronize only when the counters meet. Synchronizing
 * appends, replaces or removes SII injections from index m_CurrentSIIInjection onward; only
 * injections still Waiting may change, and any other status makes a change throw. TriggerInjection
 * and StartInjection switch between Local and Sample injection type and re-synchronize when the
 * type changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using INSTRUMENTIFCLib;
using Brimerel.Chromeleon.Sii.Interfaces;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Instruments.AutoSampler;
using Brimerel.SiiForEmpower.Common.Utils;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.Commands;
using Brimerel.SiiForEmpower.Driver.SiiInstrumentController.EmpowerStatus;
using Brimerel.SiiForEmpower.Driver.SiiRequests.EmpowerMessage;

namespace Brimerel.SiiForEmpower.Driver.SiiInstrumentController.InjectionWorkflow
{
    class SiiInjectionWfOverlappedInjection : SiiInjectionWfBase
    {
        /// <summary>
        /// One planned injection: the index of its sample in the flattened list, and the location
        /// and volume as Empower sent them.
        /// </summary>
        class Injection
        {
            public int Sample;
            public string Position;
            public float Volume;
        }

        #region private fields

        /// <summary>
        /// Entry i maps to SII collection index m_CurrentSIIInjection + i. Replaced on every
        /// SampleQueueChanged and cleared by ResetToIdle.
        /// </summary>
        private List<Injection> m_Sequence = new List<Injection>();
        /// <summary>
        /// Starts at -1 so the first SetupMethod raises it to 0, which equals the SII counter's
        /// initial 0 and triggers the first synchronization.
        /// </summary>
        private int m_CurrentEmpowerInjection = -1;
        /// <summary>
        /// Number of injections SII has finished, and so also the collection index of the current
        /// SII injection.
        /// </summary>
        private int m_CurrentSIIInjection;
        /// <summary>
        /// Set by ResetToIdle when Empower's counter is ahead of SII's.
        /// </summary>
        private bool m_ResetToIdleRequired;
        /// <summary>
        /// Type given to new injections and compared against existing ones; a change makes Waiting
        /// injections of the old type get replaced.
        /// </summary>
        private SiiInjectionType m_InjectionType;
        #endregion

        #region ctors

        public SiiInjectionWfOverlappedInjection(ISiiAutosampler oAutoSampler, EmpowerStatusPublisher empowerStatusPublisher, EmpowerMessagePublisher empowerMessagePublisher, AddCommandPublisher addCommand)
            : base(oAutoSampler, empowerStatusPublisher, empowerMessagePublisher, addCommand)
        {

        }
        #endregion

        public override void SampleQueueChanged(int count, _InstrSampleInjection2[] samples, int samplesRemainingInSampleSet, int samplesRemainingInQueue, int injectionsRemainingInSampleSet, int injectionsRemainingInQueue)
        {
            // Only the first samplesRemainingInSampleSet samples are planned; later sample sets in
            // the queue are ignored, and a count of zero gives an empty sequence.
            m_Sequence = ConvertToSequence(samples.Take(samplesRemainingInSampleSet));
            base.SampleQueueChanged(count, samples, samplesRemainingInSampleSet, samplesRemainingInQueue, injectionsRemainingInSampleSet, injectionsRemainingInQueue);
        }

        /// <summary>
        /// Example: sample A with 2 injections and B with 1 give [A(0), A(0), B(1)]. A sample with
        /// 0 injections adds no entry but still uses up a sample index.
        /// </summary>
        private List<Injection> ConvertToSequence(IEnumerable<_InstrSampleInjection2> samples)
        {
            List<Injection> newSequence = new List<Injection>();
            int sampleIndex = 0;
            foreach (var sample in samples)
            {
                for (int injection = 0; injection < sample.injections; injection++)
                {
                    newSequence.Add(new Injection { Sample = sampleIndex, Position = sample.sampleLocation, Volume = sample.volume });
                }
                sampleIndex++;
            }
            return newSequence;
        }

        protected override void OnInjectionFinished()
        {
            // The counter is raised before the comparison, so it already includes the injection
            // just finished.
            m_CurrentSIIInjection++;
            if (m_CurrentEmpowerInjection == m_CurrentSIIInjection)
            {
                SynchronizeSequence();

                // A reset requested while injections were still outstanding was deferred, and is
                // carried out here, a single time, once the counters meet.
                if (m_ResetToIdleRequired)
                {
                    m_ResetToIdleRequired = false;
                    base.ResetToIdle();
                }
            }
        }

        public override void SetupMethod(string instrumentMethodXML,bool doNotRunEvents)
        {
            try
            {
                // While aborting, setup is skipped and neither counter moves.
                if (IsAborting)
                {
                    return;
                }
                base.SetupMethod(instrumentMethodXML,doNotRunEvents);

                // For a Local run, every sample index shifts by one and a blank entry with an
                // empty position and zero volume takes the first slot. For example, [A(0), A(0),
                // B(1)] becomes [blank(0), A(1), A(1), B(2)].
                if (doNotRunEvents || m_Sequence.Count==0)
                {
                    m_InjectionType = SiiInjectionType.Local;
                    m_Sequence.ForEach(i => i.Sample += 1);
                    m_Sequence.Insert(0, new Injection {Sample=0,Position=String.Empty,Volume=0F });

                }
                // Example: on the first call Empower goes to 0 and SII is 0, so it synchronizes.
                // If Empower is at 3 and SII at 2, synchronizing waits for OnInjectionFinished.
                m_CurrentEmpowerInjection++;
                if (m_CurrentEmpowerInjection == m_CurrentSIIInjection)
                {
                    SynchronizeSequence();
                }
            }
            catch (OperationCanceledException ex)
            {
                // A cancellation is logged as a warning and rethrown unchanged, without any reset.
                DebuggingMessagingUtils.LogAndTrace("SetupMethod canceled", Logger, log4net.Core.Level.Warn);
                DebuggingMessagingUtils.LogAndTrace(ex, Logger, log4net.Core.Level.Warn);
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure marks the status as discarded and runs this class's
                // ResetToIdle, which may defer the reset. The error is then rethrown wrapped with
                // the not-started message.
                DebuggingMessagingUtils.LogAndTrace(ex, Logger, log4net.Core.Level.Error);

                SiiInjectionStati.SiiInjectionStatus = SiiInjectionStatus.DiscardedDueToConfigurationIssue;
                this.ResetToIdle();
                throw new Exception(Messages.ErrorMessage_InjectionSequenceNotStarted + ex.Message, ex);
            }
        }

        /// <summary>
        /// Example: with SII at 2, a sequence of 3 entries and 6 collection entries, indices 2 to 4
        /// are checked, index 5 is removed, and CurrentInjection becomes index 2. An index equal to
        /// the count appends, so an empty tail fills in order. An index past the end is skipped.
        /// </summary>
        private void SynchronizeSequence()
        {
            for (int sampleIndex = 0; sampleIndex < m_Sequence.Count; sampleIndex++)
            {
                int collectionIndex = m_CurrentSIIInjection + sampleIndex;
                var empowerInjection = m_Sequence[sampleIndex];
                if (collectionIndex == SiiInjectionControl.Injections.Count)
                {
                    ISiiInjection siiInjection = CreateSiiInjection(empowerInjection.Volume, empowerInjection.Position, m_CurrentMethodName, m_InjectionType);
                    SiiInjectionControl.Injections.Add(siiInjection);
                    DebuggingMessagingUtils.LogAndTrace(string.Format("SynchronizeSequence: Added SII injection {0} using IM = {1}, Position = {2}, Volume = {3:N5}", siiInjection.Id, siiInjection.MethodName, siiInjection.Position, siiInjection.Volume.Value), Logger, log4net.Core.Level.Info);
                }
                else if (collectionIndex < SiiInjectionControl.Injections.Count)
                {
                    CheckIfInjectionIsModified(collectionIndex, empowerInjection);
                }
            }

            // Removal runs from the back so that lower indices stay valid. The first injection
            // that is not Waiting throws, and earlier removals remain.
            for (int siiIndex = SiiInjectionControl.Injections.Count - 1; siiIndex >= m_Sequence.Count + m_CurrentSIIInjection; siiIndex--)
            {
                AttemptRemovalOfInjection(siiIndex);
            }

            // With no injection at the current index, CurrentInjection keeps its previous value.
            if (SiiInjectionControl.Injections.Count > m_CurrentSIIInjection)
            {
                CurrentInjection = SiiInjectionControl.Injections[m_CurrentSIIInjection];
            }
        }

        /// <summary>
        /// Only a Waiting injection is removed; any other status throws
        /// ErrorPreparingInjectionRemoved.
        /// </summary>
        private void AttemptRemovalOfInjection(int siiIndex)
        {
            ISiiInjection siiInjection = SiiInjectionControl.Injections[siiIndex];

            if (siiInjection.Status == SiiInjectionStatus.Waiting)
            {
                SiiInjectionControl.Injections.RemoveAt(siiIndex);
            }
            else
            {
                string message = Messages.ErrorPreparingInjectionRemoved;
                DebuggingMessagingUtils.LogAndTrace("AttemptRemovalOfInjection: " + message, Logger, log4net.Core.Level.Error);
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Method name and type are always compared. Position and volume are compared only in
        /// Sample mode, where volumes differing by 1e-05 or more count as changed.
        /// </summary>
        private void CheckIfInjectionIsModified(int siiIndex, Injection injection)
        {
            ISiiInjection siiInjection = SiiInjectionControl.Injections[siiIndex];

            var positionModified = false;
            var volumeModified = false;
            bool injectionFunctionModified = (siiInjection.Type != m_InjectionType);

            if (m_InjectionType == SiiInjectionType.Sample) // positions and volume can only be defined by Empower in Sample Injection mode
            {
                // Positions: stored as Bed + RC: Empower SIN/VialID = 21 equals SII's RackIndex = 1, RC = 21
                positionModified = (GetChromeleonPosition(injection.Position, m_InjectionType) != siiInjection.Position);

                // Note: Sample stage uses round(DC_Volume * 1000) as SII's Volume as a way to avoid floating point issues.
                //      E.g. Empower volume 2.5uL is sent to SII as 2.5uL; Empower volume 2.5004uL is sent to SII as 2.5uL, so its would be considered valid. 
                // On the other hand when SII status is "Waiting" we verify if the Empower volume has changed; if so the SII injection is overwritten. 
                volumeModified = (Math.Abs((GetChromeleonVolume(injection.Volume, m_InjectionType).Value - siiInjection.Volume.Value)) >= 1e-05);
            }

            var methodModified = m_CurrentMethodName != siiInjection.MethodName;
            var somethingModified = positionModified || volumeModified || methodModified || injectionFunctionModified;
            // Replace injection if modified and not yet running and write trace entry
            if (somethingModified)
            {
                ISiiInjection replacementInjection;
                // A Waiting injection is replaced at the same index by a new one with a new Id.
                // Otherwise the error names the change: method only, type only, or else the
                // generic message. If method and type both changed but nothing else did, the
                // method message wins.
                if (siiInjection.Status == SiiInjectionStatus.Waiting)
                {
                    // Create new injection 
                    replacementInjection = CreateSiiInjection(injection.Volume, injection.Position, m_CurrentMethodName, m_InjectionType);

                    // Replace injection
                    SiiInjectionControl.Injections.RemoveAt(siiIndex);
                    SiiInjectionControl.Injections.Insert(siiIndex, replacementInjection);
                    DebuggingMessagingUtils.LogAndTrace(string.Format("CheckIfInjectionIsModified: Replaced SII injection {0} with {1} where IM = {2}, Position = {3}, Volume = {4:N5}, was IM = {5}, Position = {6}, Volume = {7:N5}", siiInjection.Id, replacementInjection.Id, replacementInjection.MethodName, replacementInjection.Position, replacementInjection.Volume.Value, siiInjection.MethodName, siiInjection.Position, siiInjection.Volume.Value), Logger, log4net.Core.Level.Info);
                }
                else
                {
                    string errorMessage;
                    if (methodModified && !volumeModified && !positionModified)
                    {
                        errorMessage = Messages.ErrorPreparingInjectionMethodChanged;
                    }
                    else if (injectionFunctionModified && !volumeModified && !positionModified)
                    {
                        errorMessage = Messages.ErrorPreparingInjectionFunctionChanged;
                    }
                    else
                    {
                        errorMessage = Messages.ErrorPreparingInjectionModified;
                    }
                    DebuggingMessagingUtils.LogAndTrace("CheckIfInjectionIsModified: " + errorMessage, Logger, log4net.Core.Level.Error);
                    throw new Exception(errorMessage);
                }
            }
        }

        /// <summary>
        /// Clears the sequence and counts as one Empower step. If Empower is then ahead, the reset
        /// is deferred. Example: with Empower at 4 and SII at 3, it waits until the next finished
        /// injection brings SII to 4. Otherwise an empty sequence is synchronized, which removes
        /// every injection from the current index on and throws if any is not Waiting. While
        /// aborting, only the base reset runs.
        /// </summary>
        public override void ResetToIdle()
        {
            if (!IsAborting)
            {
                m_Sequence.Clear();
                m_CurrentEmpowerInjection++;
                
                if (m_CurrentEmpowerInjection > m_CurrentSIIInjection)
                {
                    m_ResetToIdleRequired = true;
                    return;
                }
                
                SynchronizeSequence();   
            }

            base.ResetToIdle();
        }

        /// <summary>
        /// Re-synchronizes on a type change whatever the counters are, so that Waiting injections
        /// become Local before StartSiiInjection.
        /// </summary>
        public override void TriggerInjection(bool holdInjection)
        {
            if (m_InjectionType != SiiInjectionType.Local)
            {
                m_InjectionType = SiiInjectionType.Local;
                SynchronizeSequence();
            }
            StartSiiInjection(holdInjection);
        }

        /// <summary>
        /// Mirrors TriggerInjection for Sample type, then defers to the base start.
        /// </summary>
        public override void StartInjection(bool holdInjection)
        {
            if (m_InjectionType != SiiInjectionType.Sample)
            {
                m_InjectionType = SiiInjectionType.Sample;
                SynchronizeSequence();
            }

            base.StartInjection(holdInjection);
        }

        /// <summary>
        /// Only the counters return to their initial values; m_Sequence and m_ResetToIdleRequired
        /// keep theirs.
        /// </summary>
        public override void RestartAfterAbort()
        {
            base.RestartAfterAbort();
            ResetInjectionCounters();
        }

        /// <summary>
        /// Same counter reset after the collection is initialized.
        /// </summary>
        public override void InitializeInjectionCollection()
        {
            base.InitializeInjectionCollection();
            ResetInjectionCounters();
        }

        private void ResetInjectionCounters()
        {
            m_CurrentSIIInjection = 0;
            m_CurrentEmpowerInjection = -1;
        }
    }
}
