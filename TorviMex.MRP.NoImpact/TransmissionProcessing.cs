/*
 * Before an optimize transmission that runs MRP, Preprocessing walks every non-template job and
 * asks to anchor and lock the first activity of each operation that lacks those flags, recording
 * the operation ids. After such a transmission, Postprocessing walks the jobs again and asks to
 * clear the flags only for recorded ids. The two id sets are the only state shared by the two
 * passes, so each MRP Preprocessing must be followed by its Postprocessing before the next MRP
 * Preprocessing clears the sets.
 */
using System.Collections.Generic;
using PT.Broadcasting;
using PT.Scheduler;
using PT.Scheduler.Simulation.Customizations.TransmissionPreprocessing;
using PT.Transmissions;

namespace TorviMex.MRP.NoImpact
{
    /// <summary>
    /// Anchors and locks the activities that are not yet anchored or locked before an MRP optimize
    /// and reverts exactly those flags after it, leaving the user's own anchors and locks.
    /// </summary>
    internal class TransmissionProcessing : TransmissionHandling
    {
        public override string Name => "Transmission Handling";
        public override string Description => "Performs actions on jobs before and after an MRP Optimize";

        /// <summary>
        /// Holds the ids of operations that Preprocessing locked, so that Postprocessing unlocks
        /// only those and leaves earlier locks in place.
        /// </summary>
        private readonly HashSet<BaseId> m_lockedOperations = new HashSet<BaseId>();

        private readonly HashSet<BaseId> m_anchoredOperations = new HashSet<BaseId>();

        protected override TransmissionHandlingResult Preprocessing(Transmission a_t, ScenarioDetail a_sd)
        {
            var result = new TransmissionHandlingResult();

            var mrpTrans = a_t as ScenarioDetailOptimizeT;
            if (mrpTrans != null && mrpTrans.RunMRP)
            {
                // Both sets are emptied for each MRP optimize, so ids from an earlier run can't
                // cause flags to be cleared this time.
                m_anchoredOperations.Clear();
                m_lockedOperations.Clear();
                
                foreach(Job job in a_sd.JobManager)
                {
                    if (job.Template)
                        continue;
                    
                    var ops = job.GetOperations();
                    foreach (var op in ops)
                    {
                        // This cast assumes every operation returned is an InternalOperation; any
                        // other type would throw InvalidCastException.
                        var internalOp = (InternalOperation) op;
                        
                        if (!internalOp.Anchored)
                        {
                            m_anchoredOperations.Add(internalOp.Id);
                            //Creating an activity change to anchor the operation
                            var activityChange = new TransmissionHandlingResult.ActivityChange(internalOp.Activities.GetByIndex(0));
                            activityChange.Anchored = true; //Set to true
                            result.ActivityUpdateList.Add(activityChange);
                        }

                        // Not an else branch: an operation that is neither anchored nor locked gets
                        // two separate changes.
                        if (!internalOp.Locked)
                        {
                            m_lockedOperations.Add(internalOp.Id);
                            // Only the activity at index 0 is changed, so in an operation with
                            // several activities the others keep their current flags.
                            var activityChange = new TransmissionHandlingResult.ActivityChange(internalOp.Activities.GetByIndex(0));
                            activityChange.Locked = true;
                            result.ActivityUpdateList.Add(activityChange);
                        }
                    }
                }
            }
            else
            {
                return null; //no updates if the transmission is not an MRP transmission
            }

            return result;
        }

        protected override TransmissionHandlingResult Postprocessing(Transmission a_t, ScenarioDetail a_sd)
        {
            var result = new TransmissionHandlingResult();

            var mrpTrans = a_t as ScenarioDetailOptimizeT;
            if (mrpTrans != null && mrpTrans.RunMRP)
            {
                // Jobs are read again here, so a recorded operation whose job is gone, or is now a
                // template, gets no change.
                foreach(Job job in a_sd.JobManager)
                {
                    if (job.Template)
                        continue;
                    
                    var ops = job.GetOperations();
                    foreach (var op in ops)
                    {
                        var internalOp = (InternalOperation) op;

                        // For example, if the user had anchored an operation but not locked it,
                        // only its id is in the lock set, so this pass unlocks it and leaves the
                        // anchor alone.
                        if (m_anchoredOperations.Contains(internalOp.Id))
                        {
                            var activityChange = new TransmissionHandlingResult.ActivityChange(internalOp.Activities.GetByIndex(0));
                            activityChange.Anchored = false;
                            result.ActivityUpdateList.Add(activityChange);
                        }

                        if (m_lockedOperations.Contains(internalOp.Id))
                        {
                            var activityChange = new TransmissionHandlingResult.ActivityChange(internalOp.Activities.GetByIndex(0));
                            activityChange.Locked = false;
                            result.ActivityUpdateList.Add(activityChange);
                        }
                    }
                }
            }
            else
            {
                return null; //no updates if the transmission is not an MRP transmission
            }

            return result;
        }
    }
}
