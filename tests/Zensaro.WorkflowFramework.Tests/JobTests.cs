using System;
using System.Collections.Generic;
using System.IO;
using Utilities;
using Xunit;

namespace Zensaro.WorkflowFramework.Tests
{
    /// <summary>
    /// Each test builds its own Harness and registers its engines again, because DIContainer keeps
    /// the last registration for each key.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Registers "copy", whose engine notes the status that each job was handed, then completes it.
        /// </summary>
        private static List<string> RegisterCopy()
        {
            // Each entry is "<job ID> <status handed to the engine>", e.g. "3 Initialized", and
            // shows whether a job was reset before it ran.
            List<string> handed = new List<string>();
            // Completes the job inside StartJob with the description "Done.".
            Harness.Engine("copy", e => { handed.Add(e.Job.JobID + " " + e.Job.Status.StatusValue); e.Complete(e.Args("Done.")); });
            return handed;
        }

        [Fact]
        public void ResumeResetsTheFailedJobAndStartsItsResumeLink()
        {
            Harness harness = new Harness();
            // Saved state before the resume: job 1 Completed, job 2 Failed with resume link "3",
            // then 3 and 4 not yet run.
            harness.Write(ExecutionStatus.Failed,
                Harness.Item("1", "copy", WFStepType.Critical, success: "2", status: ExecutionStatus.Completed),
                Harness.Item("2", "copy", WFStepType.Critical, resume: "3", status: ExecutionStatus.Failed),
                Harness.Item("3", "copy", WFStepType.NonCritical, success: "4"),
                Harness.Item("4", "copy", WFStepType.Housekeeping));
            List<string> handed = RegisterCopy();

            harness.Manager(WorkflowMethod.ResumeWorkflow).ExecuteWorkflow();

            // Only the resume link "3" and its success link "4" are handed to the engine; job 2 is
            // not run again.
            Assert.Equal(new[] { "3 Initialized", "4 Initialized" }, handed);
            // Job 2 is expected back at Initialized while 1, 3 and 4 end Completed.
            Assert.Equal("Completed Initialized Completed Completed", harness.SavedJobs());
            Assert.Equal(ExecutionStatus.Completed, harness.Saved().Status.StatusValue);
        }

        [Fact]
        public void RestartResetsTheSuccessChainUpToTheFailedJobAndStartsItsRestartLink()
        {
            Harness harness = new Harness();
            harness.Write(ExecutionStatus.Failed,
                Harness.Item("1", "copy", WFStepType.Critical, success: "2", status: ExecutionStatus.Completed),
                Harness.Item("2", "copy", WFStepType.Critical, restart: "1", status: ExecutionStatus.Failed));
            List<string> handed = RegisterCopy();

            harness.Manager(WorkflowMethod.ReStartWorkflow).ExecuteWorkflow();

            // Job 1 is handed over Initialized although it was saved Completed, so a restart
            // resets the success chain from 1 up to the failed job 2.
            Assert.Equal(new[] { "1 Initialized", "2 Initialized" }, handed);
            Assert.Equal("Completed Completed", harness.SavedJobs());
            Assert.Equal(ExecutionStatus.Completed, harness.Saved().Status.StatusValue);
        }

        [Fact]
        public void DeleteOfACompletedWorkflowOnlyMarksItDeleted()
        {
            Harness harness = new Harness();
            // The workflow is already Completed and its job has a delete link to itself.
            harness.Write(ExecutionStatus.Completed, Harness.Item("1", "copy", WFStepType.Critical, delete: "1", status: ExecutionStatus.Completed));
            List<string> handed = RegisterCopy();

            harness.Manager(WorkflowMethod.DeleteWorkflow).ExecuteWorkflow();

            // No engine is handed a job, and the single event is the workflow marked Deleted.
            Assert.Empty(handed);
            Assert.Equal(new[] { "workflow Deleted: " + ConstResource.WFBeDeleted }, harness.Events);
            Assert.Equal(ExecutionStatus.Deleted, harness.Saved().Status.StatusValue);
        }

        [Theory]
        [InlineData("2", "Aborted Completed")]
        [InlineData(null, "Aborted Initialized")]
        public void AbortAbortsTheRunningJobAndFollowsItsCancelLink(string cancel, string savedJobs)
        {
            Harness harness = new Harness();
            harness.Write(ExecutionStatus.Initialized,
                Harness.Item("1", "hold", WFStepType.Critical, success: "2", cancel: cancel),
                Harness.Item("2", "copy", WFStepType.Housekeeping));
            // The empty script leaves job 1 Running after ExecuteWorkflow returns, so
            // AbortWorkflow finds a running job to abort.
            Harness.Engine("hold", e => { });
            RegisterCopy();
            WorkflowExecutionManager manager = harness.Manager(WorkflowMethod.StartWorkflow);
            manager.ExecuteWorkflow();

            manager.AbortWorkflow();

            Workflow saved = harness.Saved();
            Assert.Equal(savedJobs, harness.SavedJobs());
            // The engine's JobAborted carries a null description, yet the saved one is expected to
            // be WFCanceledByUser.
            Assert.Equal(ConstResource.WFCanceledByUser, saved.JobItemList[0].JobStatus.StatusDescription);
            Assert.Equal(ExecutionStatus.Aborted, saved.Status.StatusValue);
        }

        [Fact]
        public void EngineEventsReachTheListenersForThisWorkflowOnly()
        {
            Harness harness = new Harness();
            harness.Write(ExecutionStatus.Initialized, Harness.Item("1", "busy", WFStepType.Critical));
            Harness.Engine("busy", e =>
            {
                e.Progress(e.Args(null), "Half done.");
                e.NeedsResources(e.Args("Need disk."));
                // From here on every event names workflow "other"; none of them may be recorded,
                // and even the Fail and Complete calls must leave job 1 Running.
                e.Progress(e.Args(null, workflowID: "other"), "Other.");
                e.NeedsResources(e.Args("Other.", workflowID: "other"));
                e.Fail(e.Args("Other.", workflowID: "other"));
                e.Complete(e.Args("Other.", workflowID: "other"));
            });

            harness.Manager(WorkflowMethod.StartWorkflow).ExecuteWorkflow();

            // The workflow line has an empty description, and "Running" after the job status comes
            // from ScriptedEngine's JobStarted text.
            Assert.Equal(new[] { "workflow Running: ", "job 1 Running: Running", "progress 1: Half done.", "resources 1: Need disk." }, harness.Events);
            Assert.Equal("Running", harness.SavedJobs());
        }

        [Fact]
        public void UnregisteredDataAccessTypeFailsTheConstructorAndIsLogged()
        {
            Harness harness = new Harness();

            // xUnit's Assert.Throws<Exception> requires exactly Exception, not a subclass such as
            // KeyNotFoundException.
            Exception ex = Assert.Throws<Exception>(() => new WorkflowExecutionManager(Harness.AppID, Harness.WorkflowID, "none", harness.Params(), WorkflowMethod.StartWorkflow));

            // The expected message wraps DIContainer's NotRegistered text for "none" in
            // WorkflowExecutionManagerException.
            Assert.Equal(String.Format(ConstResource.WorkflowExecutionManagerException, "none", String.Format(UtilitiesResource.NotRegistered, "none")), ex.Message);
            // Exactly one log line is expected, holding the severity Fatal.
            Assert.Contains("Fatal", Assert.Single(File.ReadAllLines(harness.LogFile)));
        }

        [Fact]
        public void MissingWorkflowUnregisteredJobTypeAndDanglingLinkEndTheWorkflowFailed()
        {
            // Uses a fresh Harness for each case and returns the last recorded event, which should
            // be the workflow's final status.
            Func<string, JobItem, string> outcome = (workflowID, item) =>
            {
                Harness harness = new Harness();
                harness.Write(ExecutionStatus.Initialized, item);
                RegisterCopy();
                harness.Manager(WorkflowMethod.StartWorkflow, workflowID).ExecuteWorkflow();
                return harness.Events[harness.Events.Count - 1];
            };

            // The store's KeyNotFoundException text for workflow "missing" becomes the workflow
            // description, followed by a space.
            Assert.Equal("workflow Failed: " + String.Format(ConstResource.WorkflowNotFound, "missing", Harness.AppID) + " ",
                outcome("missing", Harness.Item("1", "copy", WFStepType.Critical)));
            Assert.Equal("workflow Failed: " + String.Format(ConstResource.GetJobExecutionEngineException, "none", String.Format(UtilitiesResource.NotRegistered, "none")) + " ",
                outcome(Harness.WorkflowID, Harness.Item("1", "none", WFStepType.Critical)));
            // Success link "7" names no job of the workflow, so the run is expected to end with
            // WFFailed.
            Assert.Equal("workflow Failed: " + ConstResource.WFFailed + " ",
                outcome(Harness.WorkflowID, Harness.Item("1", "copy", WFStepType.Critical, success: "7")));
        }

        [Theory]
        [InlineData(WFStepType.Critical, ExecutionStatus.Failed, "Disk full. ")]
        [InlineData(WFStepType.NonCritical, ExecutionStatus.Completed, ConstResource.WFCompletedSuccessfully + " ")]
        public void FailureAfterACompletedCriticalJobEndsAsItsStepTypeSays(WFStepType failedStep, ExecutionStatus outcome, string text)
        {
            Harness harness = new Harness();
            harness.Write(ExecutionStatus.Initialized,
                Harness.Item("1", "copy", WFStepType.Critical, success: "2"),
                Harness.Item("2", "fail", failedStep));
            RegisterCopy();
            // Fails the job inside StartJob with the description "Disk full.".
            Harness.Engine("fail", e => e.Fail(e.Args("Disk full.")));

            harness.Manager(WorkflowMethod.StartWorkflow).ExecuteWorkflow();

            Workflow saved = harness.Saved();
            // Job 2 is saved Failed in both cases; only the workflow's status and description
            // depend on its step type.
            Assert.Equal("Completed Failed", harness.SavedJobs());
            Assert.Equal(outcome, saved.Status.StatusValue);
            Assert.Equal(text, saved.Status.StatusDescription);
        }
    }
}
