/*
 * Defines the data passed between manager, store and engines: statuses, a workflow with its job
 * items and their links, the job handed to an engine, and the event arguments and delegates.
 * Workflow and JobItem are written to XML by XmlSerializer, so their public settable properties
 * make up the file format, and renaming one changes the file. Engines get a Job, not a JobItem,
 * and report back through JobEventArgs.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Zensaro.WorkflowFramework
{
    #region Enums
    /// <summary>
    /// XmlSerializer writes these values by name, so renaming a member breaks files already saved;
    /// the tests compare those names, e.g. "Completed Failed".
    /// </summary>
    public enum ExecutionStatus
    {
        Unknown,
        Initialized,
        Running,
        Paused,
        Aborting,
        Aborted,
        Completed,
        Failed,
        Deleted
    }

    /// <summary>
    /// The tests show the step type decides the outcome when a job fails after a Critical job
    /// completed: a failing Critical job leaves the workflow Failed with the job's text, a failing
    /// NonCritical job leaves it Completed.
    /// </summary>
    public enum WFStepType
    {
        Unspecified,
        Critical,
        NonCritical,
        Housekeeping
    }

    /// <summary>
    /// These names are the last argument Program accepts on the command line.
    /// </summary>
    public enum WorkflowMethod
    {
        StartWorkflow,
        ResumeWorkflow,
        ReStartWorkflow,
        DeleteWorkflow
    }
    #endregion

    #region Statuses
    public class JobStatus
    {
        public ExecutionStatus StatusValue { get; set; }
        public string StatusDescription { get; set; }
    }

    public class WorkflowStatus
    {
        public ExecutionStatus StatusValue { get; set; }
        public string StatusDescription { get; set; }
    }
    #endregion

    #region Workflow and Jobs
    public class Workflow
    {
        public string WorkflowID { get; set; }
        public string AppID { get; set; }
        /// <summary>
        /// The initializers give a new Workflow a status and an empty job list, so neither is null
        /// before it is filled in.
        /// </summary>
        public WorkflowStatus Status { get; set; } = new WorkflowStatus();
        public List<JobItem> JobItemList { get; set; } = new List<JobItem>();
    }

    /// <summary>
    /// A job of a workflow and its links. A link that is empty or "0" leads nowhere.
    /// </summary>
    public class JobItem
    {
        public string JobID { get; set; }
        public string JobType { get; set; }
        public WFStepType WorkflowStepType { get; set; }
        /// <summary>
        /// Each link holds the JobID of the next job for its case; the tests start the ResumeJobID
        /// or RestartJobID job on resume and restart, and follow CancelJobID after an abort.
        /// </summary>
        public string SuccessJobID { get; set; }
        public string FailureJobID { get; set; }
        public string CancelJobID { get; set; }
        public string ResumeJobID { get; set; }
        public string RestartJobID { get; set; }
        public string DeleteJobID { get; set; }
        public JobStatus JobStatus { get; set; } = new JobStatus();

        /// <summary>
        /// The engine that runs this job while it runs; it is never stored.
        /// </summary>
        [XmlIgnore]
        public IJobExecutionEngine JobExecutionEngine { get; set; }
    }

    /// <summary>
    /// What an engine is handed to run a job.
    /// </summary>
    public class Job
    {
        public string AppID { get; set; }
        public string WorkflowID { get; set; }
        public string JobID { get; set; }
        /// <summary>
        /// XmlWorkflowDataAccess fills this with the job item's status as loaded from the file, so
        /// an engine sees "Initialized" for a job that was reset.
        /// </summary>
        public JobStatus Status { get; set; }
    }
    #endregion

    #region Event Arguments and Handlers
    public class JobEventArgs : EventArgs
    {
        public string AppID { get; set; }
        public string WorkflowID { get; set; }
        public string JobID { get; set; }
        public JobStatus Status { get; set; }
    }

    public class WorkflowEventArgs : EventArgs
    {
        public string AppID { get; set; }
        public string WorkflowID { get; set; }
        public WorkflowStatus Status { get; set; }
    }

    /// <summary>
    /// A progress message of a running job.
    /// </summary>
    public class Message
    {
        public string Text { get; set; }
    }

    public delegate void JobStartedHandler(object sender, JobEventArgs jobEventArgs);
    public delegate void JobCompletedHandler(object sender, JobEventArgs jobEventArgs);
    public delegate void JobFailedHandler(object sender, JobEventArgs jobEventArgs);
    public delegate void JobAbortedHandler(object sender, JobEventArgs jobEventArgs);
    public delegate void JobNeedsResourcesHandler(object sender, JobEventArgs jobEventArgs);
    public delegate void JobStatusChangedHandler(object sender, JobEventArgs jobEventArgs);
    public delegate void WorkflowStatusChangedHandler(object sender, WorkflowEventArgs workflowEventArgs);
    /// <summary>
    /// Unlike the other handlers it carries the progress text in a separate Message, next to the
    /// usual job arguments.
    /// </summary>
    public delegate void StatusProgressMessageHandler(object sender, JobEventArgs jobEventArgs, Message message);
    #endregion
}
