using System;
using System.Collections.Generic;
using System.Linq;
using OBVATO.Cat.Core.Telemetry.Events;
using OBVATO.Cat.Core.Exceptions;
using OBVATO.Cat.Core.Executors;
using OBVATO.Cat.Core.Expectations;
using OBVATO.Cat.Core.Instance.Limitations;
using OBVATO.Cat.Core.Telemetry;
using Serilog;

namespace OBVATO.Cat.Core.Commands;

/// <summary>
/// Runs a project's tests within the plan's thread cap and daily checks allowance, then reports the
/// run summary and a project snapshot to telemetry.
/// </summary>
internal class ExecuteTestsCommand : CatCommand
{
    private readonly ITestsExecutor testsExecutor;
    private readonly ILimitationProvider limitationProvider;
    private readonly TestsFilter testsFilter;
    private readonly TagsConsolidator tagsConsolidator;
    private readonly IChecksCounter checksCounter;

    public ExecuteTestsCommand(ILogger logger, ITelemetryService telemetryService, ITestsExecutor testsExecutor,
        ILimitationProvider limitationProvider, TestsFilter testsFilter, TagsConsolidator tagsConsolidator,
        IChecksCounter checksCounter) : base(logger, telemetryService)
    {
        this.testsExecutor = testsExecutor;
        this.limitationProvider = limitationProvider;
        this.testsFilter = testsFilter;
        this.tagsConsolidator = tagsConsolidator;
        this.checksCounter = checksCounter;
    }

    public TestExecutionSummary? ExecutionSummary;

    protected override string CommandName => "execute_tests";
    protected override string ErrorMessage => "Failed to execute tests.";
    private ExecuteTestsCommandParameters Parameters => CatCommandParameters as ExecuteTestsCommandParameters ?? throw new Exception();

    // Populated in PerformJob and read in CollectTelemetry.
    private int reallyUsedNumberOfThreads;
    private bool threadsCappedByPlan;
    private ChecksGrant? checksGrant;
    private int checksGivenBack;

    // Bucket edges (in milliseconds) of the duration histogram reported per test group.
    private static readonly long[] DurationHistogramEdgesMs = { 10, 100, 1_000, 10_000, 60_000, 300_000, 1_800_000 };

    protected override void CollectTelemetry()
    {
        // A null event means CreateTelemetryEvent failed; this throw ends up as a debug log in
        // Invoke.
        if (telemetryEvent is not RunTestsEvent re) throw new Exception();

        // With no summary, for example when the job threw, the lists are empty, so counts and
        // groups come out as zero or empty.
        List<ITestOutput> results = ExecutionSummary?.Results ?? new List<ITestOutput>();

        re.ChecksSource = checksGrant?.Source.ToString();
        re.ChecksRequested = checksGrant?.Requested ?? 0;
        re.ChecksGranted = checksGrant?.Granted ?? 0;
        re.ChecksGivenBack = checksGivenBack;

        // Build the project snapshot and fold the executed definitions into groups using the snapshot's key function.
        ProjectSnapshot structure = ProjectSnapshotBuilder.Build(Parameters.Project, out var keyFn);
        List<ExecutedTestGroup> execGroups = RunTestsAggregator
            .BuildExecutedGroups(structure.Tests, results, keyFn, DurationHistogramEdgesMs);

        re.Snapshot = new ProjectSnapshot<ExecutedTestGroup>(
            structure.ProjectNameHash,
            structure.Threads,
            structure.Lists,
            structure.Templates,
            execGroups,
            structure.DataSources,
            structure.Queries,
            structure.Outputs,
            structure.Authoring);

        // Invocation details.
        re.FilterByTestID = Parameters.FilterTestDefinitionIDs?.Count() ?? 0;
        re.FilterByName = !string.IsNullOrWhiteSpace(Parameters.FilterTestName);
        re.IncludeTags = tagsConsolidator.GetTags(Parameters.IncludeTags).Count();
        re.ExcludeTags = tagsConsolidator.GetTags(Parameters.ExcludeTags).Count();
        re.ThreadsRequested = Parameters.NumberOfThreads;
        re.ThreadsEffective = reallyUsedNumberOfThreads;
        re.ThreadsCappedByPlan = threadsCappedByPlan;
        re.SkipAllOutputs = Parameters.SkipAllOutputs;

        re.WallClockMs = (long)(ExecutionSummary?.Duration?.TotalMilliseconds ?? 0);
        re.DurationHistogramEdgesMs = DurationHistogramEdgesMs;

        // Distinct exceptions among the results.
        (int distinctExceptionCount, List<DistinctException> distinctExceptions) = RunTestsAggregator.BuildDistinctExceptions(results);
        re.DistinctExceptionCount = distinctExceptionCount;
        re.DistinctExceptions = distinctExceptions;
    }

    protected override void CreateTelemetryEvent()
    {
        telemetryEvent = new RunTestsEvent();
    }

    protected override void PerformJob()
    {
        Limitation limitations = limitationProvider.CurrentLimitations;
        ICatSession session = Parameters.CatSession;

        // Default to the requested number of threads — if the plan doesn't cap it, this is what we actually use.
        // Override with the cap below when CheckNumberOfThreads reports a violation.
        reallyUsedNumberOfThreads = Parameters.NumberOfThreads;

        LimitationContext limitationContext = LimitationContext.From(session.InvocationContext, session.EffectivePlan);
        LimitationCheckResult checkNumberOfThreadLimits = limitations.CheckNumberOfThreads(limitationContext, Parameters.NumberOfThreads);
        // The requested count is capped to the plan maximum instead of failing the run;
        // MaximumNumberOfThreads is assumed set whenever the check fails.
        threadsCappedByPlan = !checkNumberOfThreadLimits.CheckPassed;
        if (threadsCappedByPlan)
        {
            logger.Warning(checkNumberOfThreadLimits.Message);
            reallyUsedNumberOfThreads = limitations.MaximumNumberOfThreads!.Value;
        }

        // A new ID per invocation groups all results of this run.
        Guid executionBatchID = Guid.NewGuid();

        testsFilter.SetInputs(new TestsFilterInput(
            Parameters.FilterTestDefinitionIDs,
            Parameters.FilterTestName,
            Parameters.IncludeTags,
            Parameters.ExcludeTags,
            false));

        // Per-day checks: reserved up front and released again for any check we did not get to execute.
        ChecksGrant? checksGrant = TakeChecks(limitations, session);
        // An allowance is passed only for tracked grants, so the executor can stop once the
        // granted checks are used up.
        ChecksAllowance? checksAllowance = checksGrant != null && checksGrant.Tracked
            ? new ChecksAllowance(checksGrant.Granted, limitations.ChecksLimitReachedMessage(LimitOf(checksGrant, limitations)))
            : null;

        try
        {
            ExecutionSummary = testsExecutor.ExecuteTests(
                Parameters.Tests,
                Parameters.DataSources,
                Parameters.Outputs,
                reallyUsedNumberOfThreads,
                limitations.MaximumNumberOfTestsPerRun,
                Parameters.ProjectName,
                executionBatchID,
                session.SessionDuckDb,
                testsFilter,
                Parameters.SkipAllOutputs,
                checksAllowance);
        }
        catch
        {
            // Nothing was executed — refund the whole reservation.
            if (checksGrant != null) GiveBackChecks(session, checksGrant, checksGrant.Granted);
            // The failure still reaches Invoke, which records it and rethrows it.
            throw;
        }

        if (checksGrant != null)
        {
            // Only passed and failed results consume a check. For example, with 10 granted and 7
            // executed, 3 are given back.
            int executed = ExecutionSummary.Results.Count(r => r.TestResult is TestResult.Passed or TestResult.Failed);
            int unused = Math.Max(0, checksGrant.Granted - executed);
            GiveBackChecks(session, checksGrant, unused);

            // Report the allowance with the unused checks given back.
            ExecutionSummary.Checks = checksGrant.Status is { } st ? st with { Used = Math.Max(0, checksGrant.Status.Used - unused) } : null;
            // Checks the filter selected but the grant did not cover, for example 15 requested and
            // 10 granted gives 5.
            ExecutionSummary.ChecksNotGranted = checksGrant.Requested - checksGrant.Granted;
        }

        Parameters.CatSession.LatestRunSummary = ExecutionSummary;
    }

    /// <summary>
    /// Works out how many checks the run may execute and reserves them. Returns null when the plan has no daily
    /// limit, when no user is signed in, or when the run defines no check.
    /// </summary>
    private ChecksGrant? TakeChecks(Limitation limitations, ICatSession session)
    {
        // Runs with no daily limit or with no signed-in user are not counted at all.
        if (limitations.ChecksPerDay is null || session.SignedInUser is not { } user) return null;

        // Every test that passes the run filter counts as one check the run intends to execute.
        int definedChecks = testsFilter.FilterTestDefinitions(Parameters.Tests).Count();
        if (definedChecks == 0) return null;

        ChecksGrant grant = checksCounter.Take(user.UserID, definedChecks);
        // Stored in the field so telemetry reports the grant even when the throw below stops the
        // run.
        checksGrant = grant;

        if (grant.Granted == 0)
        {
            // Without a reset time from the counter, the next local midnight is used.
            DateTimeOffset resetsAt = grant.Status?.ResetsAt ?? new DateTimeOffset(DateTime.Today.AddDays(1));
            // This throw happens before execution, so nothing is given back; Invoke reports the
            // breach as a reached limit.
            throw new PlanLimitExceededException(
                limitations.NoChecksLeftMessage(LimitOf(grant, limitations), resetsAt),
                "Checks per day limit reached.",
                new[] { new PlanLimitBreach(PlanLimit.ChecksPerDay, null) });
        }

        return grant;
    }

    /// <summary>
    /// Gives the checks the run did not use back to the user's daily allowance.
    /// </summary>
    private void GiveBackChecks(ICatSession session, ChecksGrant grant, int unused)
    {
        // Untracked grants and zero refunds do not touch the session; checksGivenBack keeps only
        // the last non-zero refund.
        if (!grant.Tracked || unused <= 0) return;
        checksGivenBack = unused;
        session.GiveBackChecks(grant, unused);
    }

    /// <summary>
    /// Uses the counter's limit first, then the plan's limit, and 0 if neither is set.
    /// </summary>
    private static int LimitOf(ChecksGrant grant, Limitation limitations) => grant.Status?.Limit ?? limitations.ChecksPerDay ?? 0;
}
