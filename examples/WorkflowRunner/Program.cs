/*
 * Parses four arguments into a workflow file, a workflow ID, an app ID and a WorkflowMethod,
 * registers in DIContainer the text logger, the XML store and one SampleEngine per job type, then
 * builds a WorkflowExecutionManager and prints each job, progress and workflow event to the
 * console. The registrations come before the manager is built, because its constructor already
 * resolves the data access type by key. SampleEngine ends each job inside StartJob: it succeeds,
 * or fails with the text it was made with.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using Utilities;
using Zensaro.Core.Common;
using Zensaro.WorkflowFramework;

namespace WorkflowRunner
{
    /// <summary>
    /// The caller's part: registers the text logger, the XML store and the sample engine under the
    /// job types of workflow.xml, then runs one method on a stored workflow and prints its events.
    /// </summary>
    public static class Program
    {
        private const string Usage = "Usage: WorkflowRunner <workflow file> <workflow ID> <app ID> StartWorkflow|ResumeWorkflow|ReStartWorkflow|DeleteWorkflow";
        /// <summary>
        /// Serves both as the DIContainer key the XML store is registered under and as the type
        /// handed to the manager, so the two always agree.
        /// </summary>
        private const string DataAccessType = "xml";

        public static int Main(string[] args)
        {
            WorkflowMethod method;
            // Enum.TryParse also accepts numeric strings, so "9" would parse to a value that names
            // no member; Enum.IsDefined turns that away, while "ResumeWorkflow" passes both
            // checks.
            if (args.Length != 4 || !Enum.TryParse(args[3], out method) || !Enum.IsDefined(method))
            {
                Console.Error.WriteLine(Usage);
                // Exit code 1 means bad arguments only; a run whose workflow fails still returns 0
                // below, since the result of ExecuteWorkflow is not examined.
                return 1;
            }

            string workflowFile = args[0];
            // The log sits beside the workflow file, e.g. "runs/workflow.xml" logs to
            // "runs/workflow.log"; the factory captures workflowFile, so every resolve makes a new
            // TextLogger on that path.
            DIContainer.Register<ILogger>(IxmelorResource.TextLoggerKey, () => new TextLogger(Path.ChangeExtension(workflowFile, ".log")));
            DIContainer.Register<IWorkflowDataAccess>(DataAccessType, () => new XmlWorkflowDataAccess());
            // The keys "copy", "clean" and "report" must equal the JobType values in the workflow
            // file; the tests expect a job type with no registration to end the workflow Failed.
            DIContainer.Register<IJobExecutionEngine>("copy", () => new SampleEngine(null));
            DIContainer.Register<IJobExecutionEngine>("clean", () => new SampleEngine(null));
            // This engine is made with a failure text, so every "report" job raises JobFailed
            // instead of JobCompleted.
            DIContainer.Register<IJobExecutionEngine>("report", () => new SampleEngine("The report could not be written."));

            NameValueCollection workflowParams = new NameValueCollection();
            // XmlWorkflowDataAccess.Initialize reads the file path from this parameter; without it
            // the store has no path to load.
            workflowParams[XmlWorkflowDataAccess.WorkflowFileKey] = workflowFile;

            // The constructor takes the app ID (args[2]) before the workflow ID (args[1]), the
            // reverse of the command-line order.
            WorkflowExecutionManager manager = new WorkflowExecutionManager(args[2], args[1], DataAccessType, workflowParams, method);
            // Handlers are attached before ExecuteWorkflow, because SampleEngine raises its events
            // during that call.
            manager.JobStatusChanged += (sender, e) => Console.WriteLine("job {0} {1}: {2}", e.JobID, e.Status.StatusValue, e.Status.StatusDescription);
            manager.StatusProgressMessage += (sender, e, message) => Console.WriteLine("job {0} progress: {1}", e.JobID, message.Text);
            manager.WorkflowStatusChanged += (sender, e) => Console.WriteLine("workflow {0} {1}: {2}", e.WorkflowID, e.Status.StatusValue, e.Status.StatusDescription);
            manager.ExecuteWorkflow();
            return 0;
        }
    }

    /// <summary>
    /// Runs a job at once: JobStarted, one progress message, then JobCompleted, or JobFailed with
    /// the failure text it was made with.
    /// </summary>
    internal class SampleEngine : IJobExecutionEngine
    {
        /// <summary>
        /// Null makes StartJob report success; any other value becomes the description of the
        /// JobFailed event.
        /// </summary>
        private readonly string m_failure;

        public SampleEngine(string failure)
        {
            m_failure = failure;
        }

        public event JobStartedHandler JobStarted;
        public event JobCompletedHandler JobCompleted;
        public event JobFailedHandler JobFailed;
        public event JobAbortedHandler JobAborted;
        public event JobNeedsResourcesHandler JobNeedsResources;
        public event StatusProgressMessageHandler StatusProgressMessage;

        public void StartJob(Job job)
        {
            // Raises JobStarted, one progress message and then JobCompleted or JobFailed, all
            // before StartJob returns, so the job has ended by the time the call comes back.
            JobStarted?.Invoke(this, Args(job, ExecutionStatus.Running, "Started."));
            // The status text is null here because the progress text travels in the Message
            // instead.
            StatusProgressMessage?.Invoke(this, Args(job, ExecutionStatus.Running, null), new Message { Text = "Half done." });
            if (m_failure == null)
            {
                JobCompleted?.Invoke(this, Args(job, ExecutionStatus.Completed, String.Format("Job {0} done.", job.JobID)));
            }
            else
            {
                JobFailed?.Invoke(this, Args(job, ExecutionStatus.Failed, m_failure));
            }
        }

        /// <summary>
        /// A job ends within StartJob, so there is nothing left to abort.
        /// </summary>
        public void AbortJob()
        {
        }

        /// <summary>
        /// Copies the app, workflow and job IDs from the job, so a listener can tell which workflow
        /// an event belongs to; each call builds a new JobStatus.
        /// </summary>
        private static JobEventArgs Args(Job job, ExecutionStatus value, string text)
        {
            JobStatus status = new JobStatus { StatusValue = value, StatusDescription = text };
            return new JobEventArgs { AppID = job.AppID, WorkflowID = job.WorkflowID, JobID = job.JobID, Status = status };
        }
    }
}
