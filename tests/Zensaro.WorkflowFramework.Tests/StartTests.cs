/*
 * Runs a three-job chain read from a hand-written workflow file, then checks the saved statuses,
 * the final description and the exact order of status events.
 */
using System;
using System.IO;
using Xunit;

namespace Zensaro.WorkflowFramework.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartRunsTheChainAndSavesEveryStatus()
        {
            Harness harness = new Harness();
            // The jobs link through SuccessJobID from 1 to 2 to 3, and job 3 has SuccessJobID 0;
            // the steps cover the Critical, NonCritical and Housekeeping types.
            File.WriteAllText(harness.WorkflowFile,
                "<Workflows><Workflow><WorkflowID>wf</WorkflowID><AppID>app</AppID><JobItemList>" +
                "<JobItem><JobID>1</JobID><JobType>copy</JobType><WorkflowStepType>Critical</WorkflowStepType><SuccessJobID>2</SuccessJobID></JobItem>" +
                "<JobItem><JobID>2</JobID><JobType>copy</JobType><WorkflowStepType>NonCritical</WorkflowStepType><SuccessJobID>3</SuccessJobID></JobItem>" +
                "<JobItem><JobID>3</JobID><JobType>clean</JobType><WorkflowStepType>Housekeeping</WorkflowStepType><SuccessJobID>0</SuccessJobID></JobItem>" +
                "</JobItemList></Workflow></Workflows>");
            Harness.Engine("copy", e => e.Complete(e.Args("Copied.")));
            Harness.Engine("clean", e => e.Complete(e.Args("Cleanup done.")));

            harness.Manager(WorkflowMethod.StartWorkflow).ExecuteWorkflow();

            Workflow saved = harness.Saved();
            Assert.Equal("Completed Completed Completed", harness.SavedJobs());
            Assert.Equal(ExecutionStatus.Completed, saved.Status.StatusValue);
            // The final description joins the success text with the Housekeeping job's message,
            // not with the copy jobs' "Copied.".
            Assert.Equal(ConstResource.WFCompletedSuccessfully + " Cleanup done.", saved.Status.StatusDescription);
            // Each job should report Running with the text "Running" before its own result, and
            // the workflow's starting event carries an empty text.
            Assert.Equal(new[]
            {
                "workflow Running: ",
                "job 1 Running: Running", "job 1 Completed: Copied.",
                "job 2 Running: Running", "job 2 Completed: Copied.",
                "job 3 Running: Running", "job 3 Completed: Cleanup done.",
                "workflow Completed: " + saved.Status.StatusDescription
            }, harness.Events);
        }
    }
}
