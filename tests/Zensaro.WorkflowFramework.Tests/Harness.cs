/*
 * Gives the tests a controllable setup. ScriptedEngine raises JobStarted and then runs the test's
 * script, which can raise any further events, even ones naming another workflow. Harness makes a
 * fresh temp folder, registers the logger and XML store in DIContainer, writes a workflow file
 * with one workflow, builds managers that record every event as a text line, and reads saved state
 * back through a new store. Registrations replace earlier ones with the same key, so each test's
 * engines are the ones a manager resolves.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Xml.Serialization;
using Utilities;
using Zensaro.Core.Common;

// DIContainer is static: tests that register in it run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Zensaro.WorkflowFramework.Tests
{
    /// <summary>
    /// The caller's part in the tests: an engine that reports JobStarted, then whatever the test's
    /// script reports for the job.
    /// </summary>
    internal sealed class ScriptedEngine : IJobExecutionEngine
    {
        /// <summary>
        /// Runs inside StartJob right after JobStarted, so its events reach the manager before
        /// StartJob returns; an empty script leaves the job Running.
        /// </summary>
        private readonly Action<ScriptedEngine> m_script;

        public ScriptedEngine(Action<ScriptedEngine> script)
        {
            m_script = script;
        }

        /// <summary>
        /// Set by StartJob; Args reads it, so calling Args before StartJob throws
        /// NullReferenceException.
        /// </summary>
        public Job Job { get; private set; }

        public event JobStartedHandler JobStarted;
        public event JobCompletedHandler JobCompleted;
        public event JobFailedHandler JobFailed;
        public event JobAbortedHandler JobAborted;
        public event JobNeedsResourcesHandler JobNeedsResources;
        public event StatusProgressMessageHandler StatusProgressMessage;

        public void StartJob(Job job)
        {
            // Stored before JobStarted is raised, because Args needs the job's IDs.
            Job = job;
            // The description is the enum name "Running", which is why the tests expect "job 1
            // Running: Running".
            JobStarted?.Invoke(this, Args(ExecutionStatus.Running.ToString()));
            m_script(this);
        }

        public void AbortJob()
        {
            // The description is null; the tests still expect the saved job description to be
            // WFCanceledByUser.
            JobAborted?.Invoke(this, Args(null));
        }

        /// <summary>
        /// The status is always Running whatever event it feeds; jobID and workflowID let a script
        /// send events for another job or workflow, e.g. Args("Other.", workflowID: "other") keeps
        /// the app and job IDs but names workflow "other".
        /// </summary>
        public JobEventArgs Args(string text, string jobID = null, string workflowID = null)
        {
            JobStatus status = new JobStatus { StatusValue = ExecutionStatus.Running, StatusDescription = text };
            return new JobEventArgs { AppID = Job.AppID, WorkflowID = workflowID ?? Job.WorkflowID, JobID = jobID ?? Job.JobID, Status = status };
        }

        public void Complete(JobEventArgs args) => JobCompleted?.Invoke(this, args);
        public void Fail(JobEventArgs args) => JobFailed?.Invoke(this, args);
        public void NeedsResources(JobEventArgs args) => JobNeedsResources?.Invoke(this, args);
        public void Progress(JobEventArgs args, string text) => StatusProgressMessage?.Invoke(this, args, new Message { Text = text });
    }

    /// <summary>
    /// A workflow file in a folder of its own, the caller's registrations, and the events that a
    /// manager raised, one line each.
    /// </summary>
    internal sealed class Harness
    {
        public const string AppID = "app";
        public const string WorkflowID = "wf";
        public const string DataAccessType = "xml";

        /// <summary>
        /// Each Harness gets its own folder, so tests never share a workflow file or log.
        /// </summary>
        public readonly string WorkflowFile;
        public readonly string LogFile;
        /// <summary>
        /// One line per event, e.g. "job 1 Running: Running" or "workflow Running: " when the
        /// description is null.
        /// </summary>
        public readonly List<string> Events = new List<string>();

        public Harness()
        {
            // CreateTempSubdirectory makes a new, uniquely named folder under the system temp
            // path.
            string folder = Directory.CreateTempSubdirectory().FullName;
            WorkflowFile = Path.Combine(folder, "workflow.xml");
            LogFile = Path.Combine(folder, "workflow.log");
            // The factory captures this LogFile; because registrations replace by key, the latest
            // Harness decides where the log goes.
            DIContainer.Register<ILogger>(IxmelorResource.TextLoggerKey, () => new TextLogger(LogFile));
            DIContainer.Register<IWorkflowDataAccess>(DataAccessType, () => new XmlWorkflowDataAccess());
        }

        /// <summary>
        /// Registers under the job type and replaces any earlier engine for it; each resolve builds
        /// a new ScriptedEngine that shares the same script.
        /// </summary>
        public static void Engine(string jobType, Action<ScriptedEngine> script)
        {
            DIContainer.Register<IJobExecutionEngine>(jobType, () => new ScriptedEngine(script));
        }

        /// <summary>
        /// Links default to null and the status to Initialized with a null description, so a test
        /// names only what it needs.
        /// </summary>
        public static JobItem Item(string id, string type, WFStepType step, string success = null, string failure = null, string cancel = null,
            string resume = null, string restart = null, string delete = null, ExecutionStatus status = ExecutionStatus.Initialized)
        {
            return new JobItem
            {
                JobID = id, JobType = type, WorkflowStepType = step, SuccessJobID = success, FailureJobID = failure, CancelJobID = cancel,
                ResumeJobID = resume, RestartJobID = restart, DeleteJobID = delete, JobStatus = new JobStatus { StatusValue = status }
            };
        }

        /// <summary>
        /// Overwrites the file with one workflow, "wf" of app "app", whose status is the given
        /// value and whose jobs are in the given order.
        /// </summary>
        public void Write(ExecutionStatus status, params JobItem[] jobs)
        {
            Workflow workflow = new Workflow { WorkflowID = WorkflowID, AppID = AppID, Status = new WorkflowStatus { StatusValue = status } };
            workflow.JobItemList.AddRange(jobs);
            using (FileStream stream = File.Create(WorkflowFile))
            {
                // Must use the same type and root name as XmlWorkflowDataAccess, or the store
                // cannot read the file.
                new XmlSerializer(typeof(List<Workflow>), new XmlRootAttribute("Workflows")).Serialize(stream, new List<Workflow> { workflow });
            }
        }

        public NameValueCollection Params()
        {
            return new NameValueCollection { { XmlWorkflowDataAccess.WorkflowFileKey, WorkflowFile } };
        }

        /// <summary>
        /// workflowID can be changed so a test can ask for a workflow the file does not hold.
        /// </summary>
        public WorkflowExecutionManager Manager(WorkflowMethod method, string workflowID = WorkflowID)
        {
            WorkflowExecutionManager manager = new WorkflowExecutionManager(AppID, workflowID, DataAccessType, Params(), method);
            manager.JobStatusChanged += (s, e) => Events.Add(String.Format("job {0} {1}: {2}", e.JobID, e.Status.StatusValue, e.Status.StatusDescription));
            // The line leaves out the workflow ID, so it reads e.g. "workflow Failed: Disk full.
            // ".
            manager.WorkflowStatusChanged += (s, e) => Events.Add(String.Format("workflow {0}: {1}", e.Status.StatusValue, e.Status.StatusDescription));
            manager.StatusProgressMessage += (s, e, m) => Events.Add(String.Format("progress {0}: {1}", e.JobID, m.Text));
            manager.JobNeedsResources += (s, e) => Events.Add(String.Format("resources {0}: {1}", e.JobID, e.Status.StatusDescription));
            return manager;
        }

        /// <summary>
        /// A fresh store reloads the file, so the result shows only what the manager saved; it
        /// throws KeyNotFoundException if "wf" is gone.
        /// </summary>
        public Workflow Saved()
        {
            XmlWorkflowDataAccess store = new XmlWorkflowDataAccess();
            store.Initialize(Params());
            Workflow workflow;
            store.GetWorkflowInstance(WorkflowID, AppID, out workflow);
            return workflow;
        }

        /// <summary>
        /// The saved job statuses in list order, e.g. "Completed Failed".
        /// </summary>
        public string SavedJobs()
        {
            return String.Join(" ", Saved().JobItemList.ConvertAll(j => j.JobStatus.StatusValue.ToString()));
        }
    }
}
