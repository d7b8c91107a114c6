/*
 * Tests the two plug-ins through the host-facing Run members of their bases, each test on a
 * scenario built from scratch, since xUnit creates a new instance of the class for every test. The
 * TransmissionProcessing tests compare the flag changes asked for before and after an MRP
 * optimize, with the host's applying step done between them, and expect null for an optimize
 * without MRP. The EndOfSimCust tests initialize it, fire MRP statuses through the scenario's
 * event lock, run cleanup and inspect the queue. The SuccessorOverlap tests link an operation to
 * an order and check schedulability and the post-event time at chosen clocks.
 */
using PT.Scheduler;
using PT.Scheduler.Simulation.Customizations.TransmissionPreprocessing;
using PT.Transmissions;
using TorviMex.MRP.NoImpact;
using TorviMex.Sample.SuccessorMOOverlap;

public class CustomizationTests
{
    private const ScenarioDetail.SimulationType Optimize = ScenarioDetail.SimulationType.Optimize;
    /// <summary>
    /// All test times are hours after this day's midnight.
    /// </summary>
    private static readonly DateTime Day = new DateTime(2026, 12, 14);
    private readonly ScenarioDetail m_sd = new ScenarioDetail(new BaseId(1));
    private readonly ScenarioDetailOptimizeT m_mrp = new ScenarioDetailOptimizeT(new BaseId(1), true, true);
    private long m_opIds;

    /// <summary>
    /// Job ids count from 1 in the order jobs are added.
    /// </summary>
    private Job AddJob(bool a_template = false)
    {
        var job = new Job(new BaseId(m_sd.JobManager.Count + 1), a_template);
        m_sd.JobManager.Add(job);
        return job;
    }

    /// <summary>
    /// Reuses the job's order with that external id or creates it; the new operation takes the next
    /// id and adds itself and its one activity to the order.
    /// </summary>
    private InternalOperation Op(Job a_job, string a_mo, string a_op, bool a_locked = false, bool a_anchored = false) =>
        new InternalOperation(a_job.ManufacturingOrders.GetByExternalId(a_mo) ?? new ManufacturingOrder(a_job, a_mo), new BaseId(++m_opIds), a_op)
        {
            Locked = a_locked,
            Anchored = a_anchored,
        };

    // TransmissionProcessing is internal: created the way the host creates plug-ins, by reflection.
    private static TransmissionHandling NewTransmissionProcessing() =>
        (TransmissionHandling)Activator.CreateInstance(typeof(EndOfSimCust).Assembly.GetType("TorviMex.MRP.NoImpact.TransmissionProcessing"), true);

    /// <summary>
    /// A flag left null prints as empty, e.g. "locked anchored=True locked=".
    /// </summary>
    private static IEnumerable<string> Changes(TransmissionHandlingResult a_result) =>
        a_result.ActivityUpdateList.Select(c => $"{c.Activity.Operation.ExternalId} anchored={c.Anchored} locked={c.Locked}");

    [Fact]
    public void TransmissionProcessing_FlagsBeforeMrpAndRevertsExactlyThoseAfter()
    {
        // An operation that is only anchored should get locked, one that is only locked should get
        // anchored, "neither" should get both as two separate changes, and "both" and the template
        // job's operation should get no change.
        var job = AddJob();
        Op(job, "M", "anchored", a_anchored: true);
        Op(job, "M", "locked", a_locked: true);
        Op(job, "M", "both", true, true);
        Op(job, "M", "neither");
        Op(AddJob(true), "M", "template");
        var handling = NewTransmissionProcessing();

        var before = handling.RunPreprocessing(m_mrp, m_sd);
        Assert.Equal(new[] { "anchored anchored= locked=True", "locked anchored=True locked=", "neither anchored=True locked=", "neither anchored= locked=True" },
            Changes(before));
        // The host applies the changes before the optimize runs.
        foreach (var change in before.ActivityUpdateList)
        {
            // A flag is only ever set to true here; a change that leaves it null does not touch
            // it.
            change.Activity.Operation.Anchored |= change.Anchored == true;
            change.Activity.Operation.Locked |= change.Locked == true;
        }
        // Postprocessing must clear exactly the flags set before, each as False, and leave "both"
        // alone.
        Assert.Equal(new[] { "anchored anchored= locked=False", "locked anchored=False locked=", "neither anchored=False locked=", "neither anchored= locked=False" },
            Changes(handling.RunPostprocessing(m_mrp, m_sd)));
    }

    [Fact]
    public void TransmissionProcessing_GivesNullForOtherTransmissions()
    {
        Op(AddJob(), "M", "both", true, true);
        var handling = NewTransmissionProcessing();
        // The last argument is false, so this optimize runs no MRP.
        var optimize = new ScenarioDetailOptimizeT(m_sd.Scenario.Id, true, false);

        Assert.Null(handling.RunPreprocessing(optimize, m_sd));
        Assert.Null(handling.RunPostprocessing(optimize, m_sd));
    }

    private void Raise(SimulationProgress.Status a_status)
    {
        // The status is fired under the write lock, as the host fires it; the lock is released
        // when the method returns.
        using var events = m_sd.Scenario.ScenarioEventsLock.EnterWrite();
        events.Instance.FireMRPStatusUpdate(a_status);
    }

    [Fact]
    public void EndOfSimCust_QueuesResetOptimizeRecalculateForJobsWithLockedOperations()
    {
        // Job 1 is locked, job 2 has no locked operation, job 3 is a locked template, and job 4
        // has locked operations in two orders.
        var locked = AddJob();
        Op(locked, "M", "10", a_locked: true);
        Op(AddJob(), "M", "10");
        Op(AddJob(true), "M", "10", a_locked: true);
        var twice = AddJob();
        Op(twice, "M", "10", a_locked: true);
        Op(twice, "N", "10", a_locked: true);
        var endOfSim = new EndOfSimCust();

        endOfSim.RunSimulationInitialization(m_sd, Optimize, m_mrp);
        Raise(SimulationProgress.Status.MrpFinalOptimize);
        endOfSim.RunEndOfSimulationCleanup(Optimize, m_mrp, m_sd);

        var queued = endOfSim.TransmissionsToProcess.ToList();
        // Expected queue order: a reset with DoNotSchedule true, an optimize without MRP, then a
        // recalculation with DoNotSchedule false.
        Assert.Equal(3, queued.Count);
        var reset = Assert.IsType<ScenarioDetailSetJobCommitmentsAndPrioritiesT>(queued[0]);
        Assert.False(Assert.IsType<ScenarioDetailOptimizeT>(queued[1]).RunMRP);
        var recalculate = Assert.IsType<ScenarioDetailSetJobCommitmentsAndPrioritiesT>(queued[2]);
        Assert.True(reset.DoNotSchedule);
        Assert.False(recalculate.DoNotSchedule);
        // The job list is sorted because its order is not checked; job 4 must appear once despite
        // its two locked operations.
        Assert.Equal(new[] { locked.Id, twice.Id }, reset.Jobs.OrderBy(id => id.Value));
        Assert.Equal(reset.Jobs, recalculate.Jobs);
    }

    [Theory]
    [InlineData("disabled")]
    [InlineData("no final-optimize status")]
    [InlineData("second cleanup")]
    public void EndOfSimCust_QueuesNothing(string a_case)
    {
        Op(AddJob(), "M", "10", a_locked: true);
        // Three ways to leave the queue empty: the customization disabled, MrpFinalOptimize never
        // fired, or a second initialization and cleanup with no status between them.
        var endOfSim = new EndOfSimCust { Enabled = a_case != "disabled" };

        endOfSim.RunSimulationInitialization(m_sd, Optimize, m_mrp);
        Raise(SimulationProgress.Status.Started);
        if (a_case != "no final-optimize status")
            Raise(SimulationProgress.Status.MrpFinalOptimize);
        endOfSim.RunEndOfSimulationCleanup(Optimize, m_mrp, m_sd);
        if (a_case == "second cleanup")
        {
            // The second round fires no status, so whatever the first round queued must not
            // remain.
            endOfSim.RunSimulationInitialization(m_sd, Optimize, m_mrp);
            endOfSim.RunEndOfSimulationCleanup(Optimize, m_mrp, m_sd);
        }

        Assert.Empty(endOfSim.TransmissionsToProcess);
    }

    /// <summary>
    /// Order P of the job holds "10", scheduled 06:00 to 14:00, and "U", not scheduled with 3 h of
    /// work; another job's order Q holds "10", scheduled the same. The successor S/10 links as given.
    /// </summary>
    private InternalOperation Successor(string a_link, object a_transferHours)
    {
        var job = AddJob();
        // Order Q belongs to another job with the same times, so a link to it shows that links do
        // not cross jobs.
        foreach (var linked in new[] { Op(job, "P", "10"), Op(AddJob(), "Q", "10") })
        {
            linked.Scheduled = true;
            linked.ScheduledStartDate = Day.AddHours(6);
            linked.ScheduledEndDate = Day.AddHours(14);
        }
        Op(job, "P", "U").WorkContent = TimeSpan.FromHours(3);
        var successor = Op(job, "S", "10");
        // A null link or null transfer hours leaves that field out.
        if (a_link != null)
            successor.UserFields.Add(new UserField("SuccessorMO", a_link));
        if (a_transferHours != null)
            successor.UserFields.Add(new UserField("SuccessorMOTransferHrs", a_transferHours));
        return successor;
    }

    private bool IsSchedulable(InternalOperation a_op, DateTime a_clock, out long o_postEventTime) =>
        new SuccessorOverlapSchedulability().RunIsSchedulable(m_sd, Optimize, a_clock.Ticks, a_clock.Ticks, new BaseResource(),
            a_op.Activities.GetByIndex(0), out o_postEventTime);

    [Fact]
    public void SuccessorOverlap_HoldsUntilLinkedStartPlusTransferHours()
    {
        // The link's start of 06:00 plus 4 h gives 10:00, so the operation is held at 09:30 and
        // schedulable from exactly 10:00.
        var successor = Successor("P,10", 4.0);

        Assert.False(IsSchedulable(successor, Day.AddHours(9.5), out long postEventTime));
        Assert.Equal(Day.AddHours(10).Ticks, postEventTime);
        Assert.True(IsSchedulable(successor, Day.AddHours(10), out _));
    }

    /// <summary>
    /// At 08:00: a null hour means schedulable with postEventTime -1, e.g. an unscheduled link
    /// gives 08:00 + 2.5 h = 10:30, or 08:00 + 3 h of work = 11:00.
    /// </summary>
    [Theory]
    [InlineData(null, null, null)] // no SuccessorMO field
    [InlineData("P", 4.0, null)] // no comma: no operation named
    [InlineData("Q,10", 4.0, null)] // order of another job
    [InlineData("P,10", null, 14.0)] // scheduled, no transfer hours: its end
    [InlineData("P,10", "4", 14.0)] // transfer hours as text: its end
    [InlineData("P,U", 2.5, 10.5)] // not scheduled: clock + transfer hours
    [InlineData("P,U", null, 11.0)] // not scheduled, no transfer hours: clock + work content
    public void SuccessorOverlap_AtEightFollowsTheLink(string a_link, object a_transferHours, double? a_heldUntilHour)
    {
        bool schedulable = IsSchedulable(Successor(a_link, a_transferHours), Day.AddHours(8), out long postEventTime);

        Assert.Equal(a_heldUntilHour == null, schedulable);
        Assert.Equal(a_heldUntilHour == null ? -1 : Day.AddHours(a_heldUntilHour.Value).Ticks, postEventTime);
    }
}
