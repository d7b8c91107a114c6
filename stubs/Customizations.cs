// Stand-in for the scheduling host's API (PT.Scheduler.Simulation.Customizations): the bases that
// the plug-ins derive from, each protected hook with one public member through which the host
// calls it.
using System.Collections.Generic;
using PT.Broadcasting;
using PT.Transmissions;

namespace PT.Scheduler.Simulation.Customizations
{
    public abstract class Customization
    {
        public abstract string Name { get; }
        public abstract string Description { get; }

        /// <summary>The host's on/off switch for the customization.</summary>
        public bool Enabled { get; set; } = true;
    }

    public abstract class EndOfSimulationCustomization : Customization
    {
        private readonly SortedDictionary<int, ScenarioBaseT> m_transmissions = new SortedDictionary<int, ScenarioBaseT>();

        /// <summary>The queued transmissions, in index order, for the host to process.</summary>
        public IEnumerable<ScenarioBaseT> TransmissionsToProcess => m_transmissions.Values;

        public void RunSimulationInitialization(ScenarioDetail a_sd, ScenarioDetail.SimulationType a_simulationType, ScenarioBaseT a_transmission)
            => SimulationInitialization(a_sd, a_simulationType, a_transmission);

        public void RunEndOfSimulationCleanup(ScenarioDetail.SimulationType a_simType, ScenarioBaseT a_t, ScenarioDetail a_sd)
            => EndOfSimulationCleanup(a_simType, a_t, a_sd);

        protected abstract void SimulationInitialization(ScenarioDetail a_sd, ScenarioDetail.SimulationType a_simulationType, ScenarioBaseT a_transmission);

        protected abstract void EndOfSimulationCleanup(ScenarioDetail.SimulationType a_simType, ScenarioBaseT a_t, ScenarioDetail a_sd);

        protected void CleanTransmissionsProcess() => m_transmissions.Clear();

        protected void AddTransmissionsToProcess(int a_index, ScenarioBaseT a_t) => m_transmissions[a_index] = a_t;
    }

    public abstract class SchedulabilityCustomization : Customization
    {
        public bool RunIsSchedulable(ScenarioDetail a_sd, ScenarioDetail.SimulationType a_simType, long a_clock, long a_simulationClock,
            BaseResource a_res, BaseActivity a_activity, out long o_postEventTime)
            => IsSchedulable(a_sd, a_simType, a_clock, a_simulationClock, a_res, a_activity, out o_postEventTime);

        protected abstract bool IsSchedulable(ScenarioDetail a_sd, ScenarioDetail.SimulationType a_simType, long a_clock, long a_simulationClock,
            BaseResource a_res, BaseActivity a_activity, out long o_postEventTime);
    }
}

namespace PT.Scheduler.Simulation.Customizations.TransmissionPreprocessing
{
    public abstract class TransmissionHandling : Customization
    {
        public TransmissionHandlingResult RunPreprocessing(Transmission a_t, ScenarioDetail a_sd) => Preprocessing(a_t, a_sd);

        public TransmissionHandlingResult RunPostprocessing(Transmission a_t, ScenarioDetail a_sd) => Postprocessing(a_t, a_sd);

        protected abstract TransmissionHandlingResult Preprocessing(Transmission a_t, ScenarioDetail a_sd);

        protected abstract TransmissionHandlingResult Postprocessing(Transmission a_t, ScenarioDetail a_sd);
    }

    /// <summary>The changes a transmission handler asks the host to make.</summary>
    public class TransmissionHandlingResult
    {
        public List<ActivityChange> ActivityUpdateList { get; } = new List<ActivityChange>();

        /// <summary>A flag left null is not changed.</summary>
        public class ActivityChange
        {
            public ActivityChange(InternalActivity a_activity)
            {
                Activity = a_activity;
            }

            public InternalActivity Activity { get; }
            public bool? Anchored { get; set; }
            public bool? Locked { get; set; }
        }
    }
}
