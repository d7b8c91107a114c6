// Stand-in for the scheduling host's API (PT.Scheduler): plain data and the members that the
// plug-ins call; the host's scheduler and simulation engine are not part of it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace PT.Scheduler
{
    /// <summary>The id of a scenario, job or operation; ids of the same value are equal.</summary>
    public sealed record BaseId(long Value)
    {
        public override string ToString() => Value.ToString();
    }

    public class ScenarioDetail
    {
        public enum SimulationType { Optimize }

        public ScenarioDetail(BaseId a_scenarioId)
        {
            Scenario = new Scenario(a_scenarioId);
        }

        public Scenario Scenario { get; }
        public JobManager JobManager { get; } = new JobManager();
    }

    public class Scenario
    {
        public Scenario(BaseId a_id)
        {
            Id = a_id;
        }

        public BaseId Id { get; }
        public ScenarioEventsLock ScenarioEventsLock { get; } = new ScenarioEventsLock();
    }

    /// <summary>Guards the scenario's events; EnterWrite holds the lock until the result is disposed.</summary>
    public class ScenarioEventsLock
    {
        private readonly ScenarioEvents m_events = new ScenarioEvents();

        public WriteLock EnterWrite()
        {
            Monitor.Enter(m_events);
            return new WriteLock(m_events);
        }

        public sealed class WriteLock : IDisposable
        {
            internal WriteLock(ScenarioEvents a_instance)
            {
                Instance = a_instance;
            }

            public ScenarioEvents Instance { get; }
            public void Dispose() => Monitor.Exit(Instance);
        }
    }

    public class ScenarioEvents
    {
        public event Action<SimulationProgress.Status, object[]> MRPStatusUpdateEvent;

        /// <summary>Called by the host as MRP reaches each stage.</summary>
        public void FireMRPStatusUpdate(SimulationProgress.Status a_status, params object[] a_detailParams)
        {
            MRPStatusUpdateEvent?.Invoke(a_status, a_detailParams);
        }
    }

    public static class SimulationProgress
    {
        public enum Status { Started, MrpFinalOptimize, Error }
    }

    public class JobManager : List<Job>
    {
        public Job GetById(BaseId a_id) => Find(j => j.Id == a_id);
    }

    public class Job
    {
        public Job(BaseId a_id, bool a_template)
        {
            Id = a_id;
            Template = a_template;
        }

        public BaseId Id { get; }
        public bool Template { get; }
        public ManufacturingOrderManager ManufacturingOrders { get; } = new ManufacturingOrderManager();

        /// <summary>Every operation of the job, order by order.</summary>
        public List<BaseOperation> GetOperations() => ManufacturingOrders.SelectMany(m => m.OperationManager).ToList();
    }

    public class ManufacturingOrderManager : List<ManufacturingOrder>
    {
        public ManufacturingOrder GetByExternalId(string a_externalId) => Find(m => m.ExternalId == a_externalId);
    }

    /// <summary>Items in the host's order, read by position.</summary>
    public class IndexedList<T> : List<T>
    {
        public T GetByIndex(int a_index) => this[a_index];
    }

    public class ManufacturingOrder
    {
        /// <summary>Creates the order and adds it to the job.</summary>
        public ManufacturingOrder(Job a_job, string a_externalId)
        {
            Job = a_job;
            ExternalId = a_externalId;
            a_job.ManufacturingOrders.Add(this);
        }

        public Job Job { get; }
        public string ExternalId { get; }
        public IndexedList<BaseOperation> OperationManager { get; } = new IndexedList<BaseOperation>();
        public int OperationCount => OperationManager.Count;
    }

    public record UserField(string Name, object DataValue);

    public class UserFieldList : List<UserField>
    {
        public UserField Find(string a_name) => Find(f => f.Name == a_name);
    }

    public abstract class BaseOperation
    {
        /// <summary>Creates the operation and adds it to the order.</summary>
        protected BaseOperation(ManufacturingOrder a_mo, BaseId a_id, string a_externalId)
        {
            ManufacturingOrder = a_mo;
            Id = a_id;
            ExternalId = a_externalId;
            a_mo.OperationManager.Add(this);
        }

        public BaseId Id { get; }
        public string ExternalId { get; }
        public ManufacturingOrder ManufacturingOrder { get; }
        public UserFieldList UserFields { get; } = new UserFieldList();
        public bool Scheduled { get; set; }
        public DateTime ScheduledStartDate { get; set; }
        public DateTime ScheduledEndDate { get; set; }
        public TimeSpan WorkContent { get; set; }
    }

    /// <summary>An operation with one activity.</summary>
    public class InternalOperation : BaseOperation
    {
        public InternalOperation(ManufacturingOrder a_mo, BaseId a_id, string a_externalId) : base(a_mo, a_id, a_externalId)
        {
            Activities.Add(new InternalActivity(this));
        }

        public bool Locked { get; set; }
        public bool Anchored { get; set; }
        public IndexedList<InternalActivity> Activities { get; } = new IndexedList<InternalActivity>();
    }

    public abstract class BaseActivity { }

    public class InternalActivity : BaseActivity
    {
        public InternalActivity(InternalOperation a_operation)
        {
            Operation = a_operation;
        }

        public InternalOperation Operation { get; }
    }

    public class BaseResource { }

    public class JobKeyList : List<BaseId>
    {
        public void AddFront(BaseId a_jobId) => Insert(0, a_jobId);
    }
}
