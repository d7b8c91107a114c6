// Stand-in for the scheduling host's API (PT.Broadcasting, PT.Transmissions): the transmissions
// that the plug-ins read and queue, as plain data.
using PT.Scheduler;

namespace PT.Broadcasting
{
    /// <summary>The base of every transmission.</summary>
    public abstract class Transmission { }
}

namespace PT.Transmissions
{
    /// <summary>A transmission to one scenario.</summary>
    public abstract class ScenarioBaseT : PT.Broadcasting.Transmission
    {
        protected ScenarioBaseT(BaseId a_scenarioId)
        {
            ScenarioId = a_scenarioId;
        }

        public BaseId ScenarioId { get; }
    }

    public class ScenarioDetailOptimizeT : ScenarioBaseT
    {
        /// <param name="a_hostOption">An option of the host's optimize that no plug-in here reads.</param>
        public ScenarioDetailOptimizeT(BaseId a_scenarioId, bool a_hostOption, bool a_runMrp) : base(a_scenarioId)
        {
            RunMRP = a_runMrp;
        }

        public bool RunMRP { get; }
    }

    public class ScenarioDetailSetJobCommitmentsAndPrioritiesT : ScenarioBaseT
    {
        public ScenarioDetailSetJobCommitmentsAndPrioritiesT(BaseId a_scenarioId, JobKeyList a_jobs) : base(a_scenarioId)
        {
            Jobs = a_jobs;
        }

        public JobKeyList Jobs { get; }
        public bool DoNotSchedule { get; set; }
    }
}
