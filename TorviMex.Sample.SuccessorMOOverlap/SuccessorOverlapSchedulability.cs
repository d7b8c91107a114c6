using System;
using System.Linq;
using PT.Scheduler;
using PT.Scheduler.Simulation.Customizations;



namespace TorviMex.Sample.SuccessorMOOverlap
{
    /// <summary>
    /// Holds an activity back until its linked operation in another order has started plus the
    /// transfer hours, or has ended.
    /// </summary>
    public class SuccessorOverlapSchedulability : SchedulabilityCustomization
    {

        public override string Name { get { return "SuccessorMOOverlap"; } }
        public override string Description
        {
            get
            {
                return "Sample that allows a successor order to overlap the predecessor after the User Defined SuccessorMOTransferHrs ";
            }
        }

        #region MO Exists
        /// <summary>
        /// Finds the MO and operation named by the "SuccessorMO" user field of the activity's operation (MO external id, operation external id).
        /// </summary>
        /// <param name="a_sd"></param>
        /// <param name="a_activity"></param>
        /// <param name="o_MO"></param>
        /// <param name="o_op"></param>
        protected void MOExists(ScenarioDetail a_sd, InternalActivity a_activity, out ManufacturingOrder o_MO, out BaseOperation o_op)
        {
            o_MO = null;
            o_op = null;

            string predecessorMOData = a_activity.Operation.UserFields?.Find("SuccessorMO")?.DataValue as string;
            if(predecessorMOData != null)
            {
                string[] predecessorSplitMOs = predecessorMOData.Split(',');
                Job j = a_sd.JobManager.GetById(a_activity.Operation.ManufacturingOrder.Job.Id);
                // Only orders in the activity's own job are searched, by the external id before
                // the first comma.
                ManufacturingOrder m = j.ManufacturingOrders?.GetByExternalId(predecessorSplitMOs[0]);
                if (m != null)
                {
                    o_MO = m;
                    for (int i = 0; i<m.OperationCount; i++)
                    {
                        BaseOperation bo = m.OperationManager.GetByIndex(i);
                        // The text after the first comma names the operation; with no comma o_op
                        // stays null while o_MO is still set, and with duplicate ids the last
                        // match wins.
                        if(predecessorSplitMOs.Length > 1 && bo.ExternalId == predecessorSplitMOs[1])
                        {
                            o_op = bo;
                        }
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Returns true when the activity may run at a_simulationClock; otherwise o_postEventTime
        /// holds the next time to try.
        /// </summary>
        protected override bool IsSchedulable(ScenarioDetail a_sd,
                                            ScenarioDetail.SimulationType a_simType,
                                            long a_clock,
                                            long a_simulationClock,
                                            BaseResource a_res,
                                            BaseActivity a_activity,
                                            out long o_postEventTime)
        {
            o_postEventTime = -1;

            InternalActivity ia = a_activity as InternalActivity;

            ManufacturingOrder MO = null;
            BaseOperation baseOperation = null;
            MOExists(a_sd, ia, out MO, out baseOperation);

            // No link, or a link to a missing order or operation, leaves the activity
            // unconstrained.
            if (MO == null || baseOperation == null )
            {
                return true;
            }
            else //If a successor MO exists we need to find the predecesor op to determine the scheduled end date.
            {
                // Schedule returns 0 for ready, otherwise the tick time to retry at.
                long result = Schedule(baseOperation, ia, a_simulationClock);
                //The release time has already been reached.
                if (result == 0)
                {
                    return true;
                }

                // The engine is told to look at this activity again at the returned time.
                o_postEventTime = result;
                return false;
            }
        }

        /// <summary>
        /// Checks if the predecessor op is scheduled and whether the simulation clock is before or after the predecessor operation + overlap hr userfield constraint .
        /// </summary>
        /// <param name="a_predecessorOperation">The order's predecessor operation.</param>
        /// <param name="a_activity">The current order.</param>
        /// <param name="a_simulationClock">the Simulation clock for this iteration.</param>
        /// <returns>if schedulable return 0. If predecessor is not scheduled return an estimate from the simulation clock. Otherwise return predecessor date time</returns>
        protected long Schedule(BaseOperation a_predecessorOperation, InternalActivity a_activity, long a_simulationClock)
        {
            if(a_predecessorOperation.Scheduled)
            {
                double TransferHrs = 0.0;
                object optionalMOTransferHrs = a_activity.Operation.UserFields?.Find("SuccessorMOTransferHrs")?.DataValue;
                // Only a double enables overlap; a missing field or any other type falls back to
                // waiting for the linked operation's scheduled end.
                if (optionalMOTransferHrs is double)
                {
                    TransferHrs = (double)optionalMOTransferHrs;
                    // Reaching the start plus transfer hours exactly counts as released, e.g. a
                    // 06:00 start with 4 h is ready from 10:00 on.
                    if (!(a_predecessorOperation.ScheduledStartDate.AddHours(TransferHrs).Ticks > a_simulationClock))
                    {
                        return 0;
                    }                    
                    return a_predecessorOperation.ScheduledStartDate.AddHours(TransferHrs).Ticks;
                }
                else
                {
                    if(!(a_predecessorOperation.ScheduledEndDate.Ticks > a_simulationClock))
                    {
                        return 0;
                    }
                    return a_predecessorOperation.ScheduledEndDate.Ticks;
                }
            }
            else
            {
                double TransferHrs = 0.0;
                object optionalMOTransferHrs = a_activity.Operation.UserFields?.Find("SuccessorMOTransferHrs")?.DataValue;
                if (optionalMOTransferHrs is double)//predecessorOp is not scheduled we assume at the present simulation clock we would be able to at least schedule the overlap.
                {
                    TransferHrs = (double)optionalMOTransferHrs;
                    // With no start date to go from, the transfer hours count from the current
                    // clock, so 2.5 h at 08:00 gives 10:30.
                    return (new DateTime(a_simulationClock)).AddHours(TransferHrs).Ticks;
                }

                // Without a transfer-hours field an unscheduled linked operation is assumed to
                // finish one work content after now, e.g. clock at 08:00 with 3 h of work content
                // gives 11:00.
                return a_simulationClock + a_predecessorOperation.WorkContent.Ticks;
            }
        }
    }

}
