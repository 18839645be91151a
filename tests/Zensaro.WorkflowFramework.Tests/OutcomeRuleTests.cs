/*
 * Checks how the workflow manager turns job outcomes into the saved job and workflow statuses.
 * Each test writes a workflow through a Harness and scripts each job type's response with
 * Harness.Engine. It then runs ExecuteWorkflow for a start or delete request and inspects the
 * saved workflow and the recorded events.
 */
using System;
using Xunit;

namespace Zensaro.WorkflowFramework.Tests
{
    public class OutcomeRuleTests
    {
        /// <summary>
        /// A critical job that fails with text containing "canceled" should be stored as Aborted
        /// with the paused-by-user description, while the workflow itself still ends Failed.
        /// </summary>
        [Fact]
        public void FailureWithCanceledTextIsSavedAndReportedAborted()
        {
            Harness harness = new Harness();
            harness.Write(ExecutionStatus.Initialized, Harness.Item("1", "copy", WFStepType.Critical));
            Harness.Engine("copy", e => e.Fail(e.Args("Copy canceled by the operator")));

            harness.Manager(WorkflowMethod.StartWorkflow).ExecuteWorkflow();

            Workflow saved = harness.Saved();
            Assert.Equal(ExecutionStatus.Aborted, saved.JobItemList[0].JobStatus.StatusValue);
            Assert.Equal("The workflow was paused by the user.", saved.JobItemList[0].JobStatus.StatusDescription);
            Assert.Contains("job 1 Aborted: The workflow was paused by the user.", harness.Events);
            Assert.Equal(ExecutionStatus.Failed, saved.Status.StatusValue);
        }

        [Fact]
        public void FailureOfAJobNotInTheWorkflowEndsWithTheLookupFailure()
        {
            Harness harness = new Harness();
            harness.Write(ExecutionStatus.Initialized, Harness.Item("1", "copy", WFStepType.Critical));
            // The failure names job 9, which matches no job in a workflow holding only job 1, so
            // the description should start with the completion-failure text followed by the abort
            // text.
            Harness.Engine("copy", e => e.Fail(e.Args("Disk full.", jobID: "9")));

            harness.Manager(WorkflowMethod.StartWorkflow).ExecuteWorkflow();

            Workflow saved = harness.Saved();
            Assert.Equal(ExecutionStatus.Failed, saved.Status.StatusValue);
            Assert.StartsWith(ConstResource.WFCompletionFailure + " " + ConstResource.WFAbort, saved.Status.StatusDescription);
        }

        /// <summary>
        /// In the first row the text after the last period, " code 5", is dropped; the second row
        /// has no period and is kept whole.
        /// </summary>
        [Theory]
        [InlineData("Cleanup done. code 5", "Cleanup done.")]
        [InlineData("Cleanup done", "Cleanup done")]
        public void HousekeepingTextIsCutAfterItsLastPeriodOrKeptWhole(string text, string kept)
        {
            Harness harness = new Harness();
            harness.Write(ExecutionStatus.Initialized, Harness.Item("1", "clean", WFStepType.Housekeeping));
            Harness.Engine("clean", e => e.Complete(e.Args(text)));

            harness.Manager(WorkflowMethod.StartWorkflow).ExecuteWorkflow();

            Assert.Equal(ConstResource.WFCompletedSuccessfully + " " + kept, harness.Saved().Status.StatusDescription);
        }

        [Fact]
        public void DeleteOfAFailedWorkflowRunsTheDeleteLinkAndEndsDeleted()
        {
            Harness harness = new Harness();
            // Job 1 has already failed and names job 2 as its delete link, so the delete request
            // should run job 2, leaving the jobs Failed and Completed.
            harness.Write(ExecutionStatus.Failed,
                Harness.Item("1", "copy", WFStepType.Critical, delete: "2", status: ExecutionStatus.Failed),
                Harness.Item("2", "clean", WFStepType.Housekeeping));
            Harness.Engine("clean", e => e.Complete(e.Args("Removed.")));

            harness.Manager(WorkflowMethod.DeleteWorkflow).ExecuteWorkflow();

            Workflow saved = harness.Saved();
            Assert.Equal("Failed Completed", harness.SavedJobs());
            Assert.Equal(ExecutionStatus.Deleted, saved.Status.StatusValue);
            Assert.Equal(ConstResource.WFDeleted + " Removed.", saved.Status.StatusDescription);
        }
    }
}
