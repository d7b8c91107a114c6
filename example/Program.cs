// Does the host's part, and no more: loads a scenario file, creates the customizations of the two
// plug-in assemblies as a host loads plug-ins, passes one MRP optimize through their hooks and asks
// which activities may run at the given clock.
using System.Globalization;
using System.Reflection;
using PT.Scheduler;
using PT.Scheduler.Simulation.Customizations;
using PT.Scheduler.Simulation.Customizations.TransmissionPreprocessing;
using PT.Transmissions;

// The run needs exactly two arguments, the scenario file and the clock; any other count prints the
// usage and ends with exit code 1.
if (args.Length != 2)
{
    Console.Error.WriteLine("usage: example <scenario file> \"<yyyy-MM-dd HH:mm>\"");
    return 1;
}

// The start and end columns and the clock argument all use this format, read with the invariant
// culture; a text that does not match makes ParseExact throw FormatException, which ends the run.
const string DateFormat = "yyyy-MM-dd HH:mm";
DateTime ParseDate(string a_text) => DateTime.ParseExact(a_text, DateFormat, CultureInfo.InvariantCulture);

// job;template;mo;operation;locked;anchored;start;end;workHours;SuccessorMO;SuccessorMOTransferHrs
var sd = new ScenarioDetail(new BaseId(1));
// Jobs are keyed by the first column's text, so all lines with the same text share one job.
var jobs = new Dictionary<string, Job>();
long opCount = 0;
foreach (string line in File.ReadLines(args[0]))
{
    // Blank lines and lines starting with '#' are skipped.
    if (string.IsNullOrWhiteSpace(line) || line.StartsWith('#'))
        continue;
    // Every other line needs at least eleven fields, or indexing up to f[10] throws; bool.Parse
    // accepts only true or false.
    string[] f = line.Split(';');
    if (!jobs.TryGetValue(f[0], out Job job))
    {
        // Job ids follow first appearance, 1 for the first key and 2 for the next; the template
        // column is read only from a job's first line.
        job = jobs[f[0]] = new Job(new BaseId(jobs.Count + 1), bool.Parse(f[1]));
        sd.JobManager.Add(job);
    }
    // The order is found by external id within this job or created, and its constructor adds it to
    // the job, so lines repeating a job and order add operations to one order in file order.
    var mo = job.ManufacturingOrders.GetByExternalId(f[2]) ?? new ManufacturingOrder(job, f[2]);
    // opCount runs across all jobs, so operation ids go 1, 2, 3 in file order; the constructor
    // adds the operation and its one activity to the order.
    var op = new InternalOperation(mo, new BaseId(++opCount), f[3])
    {
        Locked = bool.Parse(f[4]),
        Anchored = bool.Parse(f[5]),
        Scheduled = f[6] != "",
        WorkContent = TimeSpan.FromHours(double.Parse(f[8], CultureInfo.InvariantCulture)),
    };
    // An empty start column marks the operation unscheduled, and then the end column is not read.
    if (op.Scheduled)
    {
        op.ScheduledStartDate = ParseDate(f[6]);
        op.ScheduledEndDate = ParseDate(f[7]);
    }
    // An empty column adds no field.
    if (f[9] != "")
        op.UserFields.Add(new UserField("SuccessorMO", f[9]));
    // A number is stored as a double, anything else as the text: the plug-in's type check decides.
    if (f[10] != "")
        op.UserFields.Add(new UserField("SuccessorMOTransferHrs",
            double.TryParse(f[10], NumberStyles.Float, CultureInfo.InvariantCulture, out double hours) ? hours : f[10]));
}

// Every non-abstract customization class of the plug-in assemblies, internal ones included.
var customizations = new[] { "TorviMex.MRP.NoImpact", "TorviMex.Sample.SuccessorMOOverlap" }
    .SelectMany(a_name => Assembly.Load(a_name).GetTypes())
    .Where(a_type => !a_type.IsAbstract && typeof(Customization).IsAssignableFrom(a_type))
    .Select(a_type => (Customization)Activator.CreateInstance(a_type, true))
    .ToList();
foreach (var c in customizations)
    Console.WriteLine($"Loaded {c.GetType().Name}: {c.Name} ({c.Description})");

// Names an activity by job id, order and operation, e.g. "job 1 P/10".
string Describe(InternalActivity a_activity) =>
    $"job {a_activity.Operation.ManufacturingOrder.Job.Id} {a_activity.Operation.ManufacturingOrder.ExternalId}/{a_activity.Operation.ExternalId}";

// A null result is printed as returning nothing; for each change only the flags that were set are
// shown.
void PrintChanges(string a_step, TransmissionHandlingResult a_result)
{
    Console.WriteLine($"{a_step}:{(a_result == null ? " returned nothing" : "")}");
    foreach (var change in a_result?.ActivityUpdateList ?? [])
        Console.WriteLine($"  {Describe(change.Activity)}:{(change.Anchored == null ? "" : $" Anchored = {change.Anchored}")}{(change.Locked == null ? "" : $" Locked = {change.Locked}")}");
}

var simType = ScenarioDetail.SimulationType.Optimize;
// This single MRP optimize, with its MRP flag true, is what every hook below is given.
var mrp = new ScenarioDetailOptimizeT(sd.Scenario.Id, true, true);
var handlers = customizations.OfType<TransmissionHandling>().ToList();
var endOfSims = customizations.OfType<EndOfSimulationCustomization>().ToList();

// Preprocessing changes are only printed, not applied to the operations.
foreach (var handler in handlers)
    PrintChanges($"{handler.Name} Preprocessing", handler.RunPreprocessing(mrp, sd));

// Initialization runs before the status events are fired, the same order the tests use.
foreach (var endOfSim in endOfSims)
{
    endOfSim.RunSimulationInitialization(sd, simType, mrp);
    Console.WriteLine($"{endOfSim.Name} SimulationInitialization");
}

// Started and then MrpFinalOptimize are fired in turn, each while the scenario's event write lock
// is held; using var releases the lock at the end of each pass.
foreach (var status in new[] { SimulationProgress.Status.Started, SimulationProgress.Status.MrpFinalOptimize })
{
    Console.WriteLine($"MRPStatusUpdateEvent: {status}");
    using var events = sd.Scenario.ScenarioEventsLock.EnterWrite();
    events.Instance.FireMRPStatusUpdate(status);
}

// Cleanup runs only after both statuses have been fired, and its queue is then listed in index
// order.
foreach (var endOfSim in endOfSims)
{
    endOfSim.RunEndOfSimulationCleanup(simType, mrp, sd);
    Console.WriteLine($"{endOfSim.Name} EndOfSimulationCleanup queued {endOfSim.TransmissionsToProcess.Count()}:");
    // Any queued transmission that is not a commitments one is cast to an optimize transmission,
    // so a queued transmission of some third type would throw InvalidCastException here.
    foreach (var t in endOfSim.TransmissionsToProcess)
        Console.WriteLine($"  {t.GetType().Name}: " + (t is ScenarioDetailSetJobCommitmentsAndPrioritiesT commitments
            ? $"DoNotSchedule = {commitments.DoNotSchedule}, jobs [{string.Join(", ", commitments.Jobs)}]"
            : $"RunMRP = {((ScenarioDetailOptimizeT)t).RunMRP}"));
}

// Postprocessing gets the same optimize transmission once every cleanup has run.
foreach (var handler in handlers)
    PrintChanges($"{handler.Name} Postprocessing", handler.RunPostprocessing(mrp, sd));

// The clock's ticks are passed below as both the clock and the simulation clock.
long clock = ParseDate(args[1]).Ticks;
foreach (var schedulability in customizations.OfType<SchedulabilityCustomization>())
{
    Console.WriteLine($"{schedulability.Name} at {args[1]}:");
    // Covers every activity of every job, template jobs included, in job, order and operation
    // order.
    foreach (var activity in sd.JobManager.SelectMany(j => j.GetOperations()).SelectMany(o => ((InternalOperation)o).Activities))
    {
        bool schedulable = schedulability.RunIsSchedulable(sd, simType, clock, clock, new BaseResource(), activity, out long postEventTime);
        // A held activity's postEventTime is in ticks and is printed in the input format, e.g.
        // "held until 2026-12-14 10:00".
        Console.WriteLine($"  {Describe(activity)}: {(schedulable ? "schedulable" : $"held until {new DateTime(postEventTime).ToString(DateFormat)}")}");
    }
}
return 0;
