using PT.Scheduler;
using PT.Scheduler.Simulation;
using PT.Scheduler.Simulation.Customizations;
using PT.Transmissions;

namespace TorviMex.MRP.NoImpact
{
    /// <summary>
    /// Chains a commitment reset, a final optimize and a commitment recalculation after an MRP
    /// optimize that reported the final-optimize stage.
    /// </summary>
    public class EndOfSimCust : EndOfSimulationCustomization
    {
        public override string Name => "No Impact MRP";
        public override string Description => "Runs MRP without scheduling orders";

        private bool m_initialized;

        /// <summary>
        /// Set by the MRP status handler and consumed by EndOfSimulationCleanup, so the follow-up
        /// transmissions are queued once per final-optimize stage.
        /// </summary>
        private bool m_mrpFinalOptimize;

        protected override void SimulationInitialization(ScenarioDetail a_sd, ScenarioDetail.SimulationType a_simulationType,
            ScenarioBaseT a_transmission)
        {
            CleanTransmissionsProcess();

            // The flag keeps the handler from being subscribed again on later simulations, which
            // would register it more than once.
            if (m_initialized == false)
            {
                using (var soLock = a_sd.Scenario.ScenarioEventsLock.EnterWrite())
                {
                    soLock.Instance.MRPStatusUpdateEvent += MRPStatusUpdateEventHandler;
                }

                m_initialized = true;
            }
        }

        private void MRPStatusUpdateEventHandler(SimulationProgress.Status aStatusCode, object[] aDetailParams)
        {
            //Disable this customization if configured not to run.
            if (Enabled == false)
            {
                // Forcing Error means the final-optimize check below never matches, so a disabled
                // customization queues nothing.
                aStatusCode = SimulationProgress.Status.Error;
            }

            if (aStatusCode == SimulationProgress.Status.MrpFinalOptimize)
            {
                m_mrpFinalOptimize = true;
            }
        }

        protected override void EndOfSimulationCleanup(ScenarioDetail.SimulationType a_simType, ScenarioBaseT a_t,
            ScenarioDetail a_sd)
        {
            //It is chained after an optimization to perform a final clean up on the MRP results resulting in updated commitments and priorities.
            var mrpTrans = a_t as ScenarioDetailOptimizeT;
            if (mrpTrans != null && mrpTrans.RunMRP)
            {
                // Resetting the flag before queueing keeps the queued optimize, which does not run
                // MRP, from triggering another round.
                if (m_mrpFinalOptimize)
                {
                    m_mrpFinalOptimize = false;
                    var jobKeyList = new JobKeyList();

                    //Find all non-template jobs that have locked operations to add to the final optimize.
                    foreach (Job job in a_sd.JobManager)
                    {
                        // Template jobs are skipped, as in preprocessing.
                        if (job.Template)
                            continue;

                        foreach (var baseOp in job.GetOperations())
                        {
                            var internalOp = (InternalOperation) baseOp;
                            if (internalOp.Locked == true)
                            {
                                // One match is enough to include the job; break avoids adding the
                                // same job again.
                                jobKeyList.AddFront(job.Id);
                                break;
                            }
                        }
                    }

                    //DoNotSchedule means that the Optimization will not schedule anything for this scenario.
                    var clearCommitments = new ScenarioDetailSetJobCommitmentsAndPrioritiesT(a_sd.Scenario.Id, jobKeyList);
                    clearCommitments.DoNotSchedule = true;
                    // Indexes give the order: reset commitments, then optimize, then recalculate
                    // commitments.
                    AddTransmissionsToProcess(0, clearCommitments);
                    
                    // The second and third arguments are passed as true and false; the optimize is
                    // queued between the two commitment transmissions.
                    var finalOp = new ScenarioDetailOptimizeT(a_sd.Scenario.Id, true, false);
                    AddTransmissionsToProcess(1, finalOp);

                    //This call will set commitments and priorities accordingly for locked jobs from the final optimization.
                    var reschedCommitments = new ScenarioDetailSetJobCommitmentsAndPrioritiesT(a_sd.Scenario.Id, jobKeyList);
                    reschedCommitments.DoNotSchedule = false;
                    AddTransmissionsToProcess(2, reschedCommitments);
                }
            }
        }
    }
}
