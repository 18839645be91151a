/*
 * Drives one workflow instance, identified by an app ID and a workflow ID, through its chain of
 * jobs. The constructor resolves a data-access component and loads the workflow. ExecuteWorkflow
 * then picks a start, resume, restart or delete path, and each path begins a job by resolving an
 * execution engine for its job type and subscribing to that engine's events. Each job event is
 * checked against the app and workflow ID, written through the data accessor and re-raised to
 * listeners. The handler then records the result per step type and either starts the next job
 * named by the item's success, failure or cancel link, or publishes the final workflow status. The
 * per-step-type status fields are shared state that GetWorkflowCompletionStatus combines into one
 * completion status.
 */
using Zensaro.Core.Common;
using System;
using System.Collections.Specialized;
using System.Reflection;
using Utilities;

namespace Zensaro.WorkflowFramework
{
    /// <summary>
    /// Each instance serves a single workflow: every job handler compares the event's AppID and
    /// WorkflowID with the constructor's values and ignores anything else. Each new job is started
    /// from the handler of the previous job's end event, after that job's engine has been detached.
    /// </summary>
    public class WorkflowExecutionManager : IWorkflowExecutionManager, IWorkflowEvents, IDisposable
    {
        #region Private Members
        /// <summary>
        /// Resolved by the dataAccessType key in the constructor. Every job and workflow status
        /// write and every job-details lookup in this class goes through it.
        /// </summary>
        private IWorkflowDataAccess m_workflowDataAccessor;

        private string m_workflowID = null;
        private string m_appID = null;
        /// <summary>
        /// Loaded by GetWorkflowInstance in the constructor. Its JobItemList is the table that
        /// every index in this class refers to. Each item holds the engine currently attached to
        /// it, plus success, failure, cancel, resume, restart and delete links to other job IDs.
        /// </summary>
        private Workflow m_workflow = null;

        private NameValueCollection m_workflowParams = null;
        /// <summary>
        /// Fixed at construction. It selects the ExecuteWorkflow branch and, for DeleteWorkflow,
        /// makes a completed final job end the workflow as Deleted instead of Completed.
        /// </summary>
        private WorkflowMethod m_workflowMethod;

        private ILogger m_Logger = null;


        /// <summary>
        /// Set to Initialized by the constructor and to Running by each matching JobStarted event.
        /// StartNextJob sets it to Failed, with a formatted message, when it catches an exception.
        /// </summary>
        public WorkflowStatus m_workflowStartStatus = new WorkflowStatus();
        /// <summary>
        /// Final workflow status, assembled by GetWorkflowCompletionStatus and published by
        /// PublishWorkflowCompletion. GetJobIndex also sets it to Failed whenever a job ID is not
        /// found.
        /// </summary>
        private WorkflowStatus m_workflowCompletionStatus = new WorkflowStatus();
        /// <summary>
        /// These three fields hold the latest job status per step type, filled by StoreJobStatus;
        /// the abort handler also writes the Critical one directly. Unknown means no job of that
        /// type has reported yet, and GetWorkflowCompletionStatus relies on that to decide which
        /// status wins.
        /// </summary>
        private WorkflowStatus m_workflowCriticalStatus = new WorkflowStatus();
        private WorkflowStatus m_workflowNonCriticalStatus = new WorkflowStatus();
        private WorkflowStatus m_workflowHousekeepingStatus = new WorkflowStatus();

        /// <summary>
        /// PublishWorkflowCompletion writes the completion status to the data store only while this
        /// is false.
        /// </summary>
        private bool m_workflowCompletionPosted = false;
        #endregion

        #region Constructor and Destructor
        /// <summary>
        /// The constructor has two phases with different failure behaviour. If resolving the logger
        /// or the data accessor fails, a wrapped exception naming the data-access type is thrown,
        /// so no instance is returned. Failures while loading the workflow are published as a
        /// Critical failure and logged but not thrown, so the caller still receives an instance.
        /// </summary>
        public WorkflowExecutionManager(string appID, string workflowID, string dataAccessType, NameValueCollection workflowParams, WorkflowMethod workflowMethod)
        {
            string msg;

            try
            {
                // The logger is resolved first so that the catch below and every later error path
                // can write to it.
                if (Object.Equals(m_Logger, null))
                    m_Logger = DIContainer.Resolve<ILogger>(IxmelorResource.TextLoggerKey);

                m_workflowDataAccessor = DIContainer.Resolve<IWorkflowDataAccess>(dataAccessType);
            }
            catch (Exception ex)
            {
                msg = String.Format(IxmelorResource.LogFormat, MethodInfo.GetCurrentMethod().Name, ex.Message, ex.Source, ex.StackTrace);
                m_Logger.Write(msg, Category.SoftwareError, Severity.Fatal);
                throw new Exception(String.Format(ConstResource.WorkflowExecutionManagerException, dataAccessType, ex.Message));
            }

            m_appID = appID;
            m_workflowID = workflowID;
            m_workflowParams = workflowParams;
            m_workflowMethod = workflowMethod;

            try
            {
                // Initialize receives the caller's parameters before the workflow instance is
                // read.
                m_workflowDataAccessor.Initialize(m_workflowParams);

                m_workflowDataAccessor.GetWorkflowInstance(m_workflowID, m_appID, out m_workflow);

                m_workflowStartStatus.StatusDescription = ExecutionStatus.Initialized.ToString();
                m_workflowStartStatus.StatusValue = ExecutionStatus.Initialized;

                // All four status stores start as Unknown with an empty description.
                // GetWorkflowCompletionStatus treats Unknown as meaning that no job of that step
                // type has reported.
                InitWorkflowStatus(m_workflowCompletionStatus);
                InitWorkflowStatus(m_workflowCriticalStatus);
                InitWorkflowStatus(m_workflowHousekeepingStatus);
                InitWorkflowStatus(m_workflowNonCriticalStatus);
            }
            catch (Exception ex)
            {
                // Inside the constructor no listener can have subscribed to WorkflowStatusChanged
                // yet, so this publication reaches only the data store.
                PublishWorkflowCompletion(ExecutionStatus.Failed, ex.Message, WFStepType.Critical);
                msg = String.Format(IxmelorResource.LogFormat, MethodInfo.GetCurrentMethod().Name, ex.Message, ex.Source, ex.StackTrace);
                m_Logger.Write(msg, Category.SoftwareError, Severity.Fatal);
            }
        }

        ~WorkflowExecutionManager()
        {
        }
        #endregion

        public String AppID
        {
            get { return m_appID; }
        }

        public String WorkflowID
        {
            get { return m_workflowID; }
        }

        #region Job Execution Event Handlers

        private void jobExecEngine_JobNeedsResources(object sender, JobEventArgs jobEventArgs)
        {
            // A resource request is passed through unchanged to this manager's own listeners, and
            // only for events of this workflow.
            if ((jobEventArgs.AppID == m_appID) && (jobEventArgs.WorkflowID == m_workflowID) && JobNeedsResources != null)
            {
                JobNeedsResources(this, jobEventArgs);
            }
        }

        private void jobExecEngine_JobStarted(object sender, JobEventArgs jobEventArgs)
        {
            // The job status is written before JobStatusChanged is raised. The workflow start
            // status is then marked Running, and each later job start leaves it Running.
            if ((jobEventArgs.AppID == m_appID) && (jobEventArgs.WorkflowID == m_workflowID))
            {
                // write the job status to file
                UpdateDataAccessJobStatus(jobEventArgs.JobID, jobEventArgs.Status);

                if (JobStatusChanged != null)
                {
                    JobStatusChanged(this, jobEventArgs);
                }
                
                // Change the workflow-start status
                m_workflowStartStatus.StatusDescription = ExecutionStatus.Running.ToString();
                m_workflowStartStatus.StatusValue = ExecutionStatus.Running;
            }
        }

        private void jobExecEngine_JobAborted(object sender, JobEventArgs jobEventArgs)
        {
            if ((jobEventArgs.AppID == m_appID) && (jobEventArgs.WorkflowID == m_workflowID))
            {
                // The status value is forced to Aborted. An empty description is replaced by the
                // canceled-by-user text before the status is written and re-raised.
                jobEventArgs.Status.StatusValue = ExecutionStatus.Aborted;

                if (String.IsNullOrEmpty(jobEventArgs.Status.StatusDescription))
                {
                    jobEventArgs.Status.StatusDescription = ConstResource.WFCanceledByUser;
                }

                UpdateDataAccessJobStatus(jobEventArgs.JobID, jobEventArgs.Status);

                if (JobStatusChanged != null)
                {
                    JobStatusChanged(this, jobEventArgs);
                }

                // Store the job status in type specific store
                int index = 0;
                // The aborted job's status goes straight into the Critical store whatever its step
                // type. The completed and failed handlers go through StoreJobStatus instead.
                bool status = GetJobIndex(jobEventArgs.JobID, out index);
                if (status == true)
                {
                    m_workflowCriticalStatus.StatusDescription = jobEventArgs.Status.StatusDescription;
                    m_workflowCriticalStatus.StatusValue = jobEventArgs.Status.StatusValue;

                    // Remove the job attachments
                    IJobExecutionEngine jobExecEngine = m_workflow.JobItemList[index].JobExecutionEngine;
                    // Handlers are detached before any next job starts. The engine reference is
                    // cleared only when detaching succeeded, so after a failure it stays on the
                    // item, where AbortWorkflow can still find it.
                    if (RemoveJobHandlers(jobExecEngine) == true)
                    {
                        m_workflow.JobItemList[index].JobExecutionEngine = null;
                    }

                    // Start the cancel job
                    string jobID = m_workflow.JobItemList[index].CancelJobID;
                    // An empty ID or "0" means the item has no follow-on job; the same test guards
                    // every link in this class. When a cancel job is started the handler returns,
                    // and the workflow's outcome is then decided by that job's own events.
                    if (!String.IsNullOrEmpty(jobID) && jobID != "0")
                    {
                        StartNextJob(jobID);
                        return;
                    }
                }

                // The completion is published only when someone listens to WorkflowStatusChanged.
                // Otherwise nothing further is written for the aborted workflow.
                if (WorkflowStatusChanged != null)
                {

                    if (status == true)
                    {
                        // For a known item, its step type decides how GetWorkflowCompletionStatus
                        // merges this result with earlier ones. An unknown job falls back to
                        // Unspecified.
                        PublishWorkflowCompletion(ExecutionStatus.Aborted, ConstResource.WFCanceledByUser, m_workflow.JobItemList[index].WorkflowStepType);
                    }
                    else
                    {
                        PublishWorkflowCompletion(ExecutionStatus.Aborted, ConstResource.WFCanceledByUser, WFStepType.Unspecified);
                    }
                }
            }
        }

        private void jobExecEngine_StatusProgressMessage(object sender, JobEventArgs jobEventArgs, Message message)
        {
            // Progress messages are forwarded with the original event args and message, and
            // nothing is written to the data store.
            if ((jobEventArgs.AppID == m_appID) && (jobEventArgs.WorkflowID == m_workflowID) && (StatusProgressMessage != null))
            {
                StatusProgressMessage(this, jobEventArgs, message);
            }
        }

        private void jobExecEngine_JobCompleted(object sender, JobEventArgs jobEventArgs)
        {

            // Unlike the other handlers, this whole body is inside a try block. Any exception,
            // including one thrown by a listener, ends the workflow as a Critical failure.
            try
            {
                if ((jobEventArgs.AppID == m_appID) && (jobEventArgs.WorkflowID == m_workflowID))
                {
                    // Prepare the successful job status
                    JobStatus jobStatus = new JobStatus();
                    // A new status is built so that the value is Completed whatever the engine
                    // reported, while the engine's description is kept. It replaces the event's
                    // status before listeners see it.
                    jobStatus.StatusValue = ExecutionStatus.Completed;
                    jobStatus.StatusDescription = jobEventArgs.Status.StatusDescription;

                    // Write job status to file
                    UpdateDataAccessJobStatus(jobEventArgs.JobID, jobStatus);

                    jobEventArgs.Status = jobStatus;

                    if (JobStatusChanged != null)
                    {
                        JobStatusChanged(this, jobEventArgs);
                    }

                    // Store the job status in type specific store
                    int index = 0;
                    bool status = GetJobIndex(jobEventArgs.JobID, out index);
                    if (status == true)
                    {

                        // StoreJobStatus files the result under the item's step type before the
                        // success link is followed.
                        StoreJobStatus(index, jobStatus);

                        // Remove the job attachments
                        IJobExecutionEngine jobExecEngine = m_workflow.JobItemList[index].JobExecutionEngine;
                        if (RemoveJobHandlers(jobExecEngine) == true)
                        {
                            m_workflow.JobItemList[index].JobExecutionEngine = null;
                        }

                        // Start the next job
                        string jobID = m_workflow.JobItemList[index].SuccessJobID;
                        if (!String.IsNullOrEmpty(jobID) && jobID != "0")
                        {
                            StartNextJob(jobID);
                            return;
                        }
                    }

                    // unless this is a delete workflow attempt, publish a complete to the UI
                    if (WorkflowStatusChanged != null)
                    {
                        // This point is reached only when no success link was started. For
                        // DeleteWorkflow the result is always Deleted with the Critical type,
                        // which copies that value and text straight into the completion status.
                        if (m_workflowMethod == WorkflowMethod.DeleteWorkflow)
                        {
                            // publish here, since we didn't tell the delete workflow to store anything before it.
                            PublishWorkflowCompletion(ExecutionStatus.Deleted, ConstResource.WFDeleted, WFStepType.Critical);
                        }
                        else if (status == true)
                        {
                            PublishWorkflowCompletion(ExecutionStatus.Completed, ConstResource.WFCompleted, m_workflow.JobItemList[index].WorkflowStepType);
                        }
                        else
                        {
                            // When the job ID was not in the list, GetJobIndex has already set the
                            // completion status to Failed with the abort text. With Unspecified,
                            // GetWorkflowCompletionStatus keeps that Failed value and gives it the
                            // completion-failure text followed by the abort text. The published
                            // result is therefore Failed despite the Completed argument.
                            PublishWorkflowCompletion(ExecutionStatus.Completed, ConstResource.WFCompleted, WFStepType.Unspecified);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged first and then published as a Critical failure with its
                // message as the text.
                string msg = String.Format(IxmelorResource.LogFormat, MethodInfo.GetCurrentMethod().Name, ex.Message, ex.Source, ex.StackTrace);
                m_Logger.Write(msg, Category.SoftwareError, Severity.Fatal);
                PublishWorkflowCompletion(ExecutionStatus.Failed, ex.Message, WFStepType.Critical);
            }
        }

        /// <summary>
        /// Every workflow result ends here. The method merges the given status into
        /// m_workflowCompletionStatus, writes it to the data store and then raises
        /// WorkflowStatusChanged with it. A failed store write is only logged, so listeners are
        /// still notified.
        /// </summary>
        private void PublishWorkflowCompletion(ExecutionStatus statusValue, string description, WFStepType wfStepType)
        {
            GetWorkflowCompletionStatus(statusValue, description, wfStepType);

            try
            {
                if (m_workflowCompletionPosted == false)
                {
                    m_workflowDataAccessor.UpdateWorkflowStatus(m_workflowID, m_appID, m_workflowCompletionStatus);
                }
            }
            catch (Exception ex)
            {
                string msg = String.Format(IxmelorResource.LogFormat, MethodInfo.GetCurrentMethod().Name, ex.Message, ex.Source, ex.StackTrace);
                m_Logger.Write(msg, Category.SoftwareError, Severity.Fatal);
            }

            if (WorkflowStatusChanged != null)
            {
                WorkflowEventArgs workflowEventArgs = new WorkflowEventArgs();
                workflowEventArgs.AppID = m_appID;
                workflowEventArgs.Status = m_workflowCompletionStatus;
                workflowEventArgs.WorkflowID = m_workflowID;
                WorkflowStatusChanged(this, workflowEventArgs);
            }
        }

        private void jobExecEngine_JobFailed(object sender, JobEventArgs jobEventArgs)
        {
            if ((jobEventArgs.AppID == m_appID) && (jobEventArgs.WorkflowID == m_workflowID))
            {
                // Contains is case-sensitive, so only the lowercase "canceled" matches. Such a
                // failure is treated as a user pause: the value becomes Aborted and the text is
                // replaced. It still takes the failure path below, including the failure link, but
                // is reported as Aborted.
                if (jobEventArgs.Status.StatusDescription.Contains( "canceled"))  // handle mutiple things that look like cancel.
                {
                    jobEventArgs.Status.StatusValue = ExecutionStatus.Aborted;  // fix status value 
                    jobEventArgs.Status.StatusDescription = "The workflow was paused by the user.";   // and the description
                }
                else
                    jobEventArgs.Status.StatusValue = ExecutionStatus.Failed;

                // Write job failure status to file
                UpdateDataAccessJobStatus(jobEventArgs.JobID, jobEventArgs.Status);
                
                if (JobStatusChanged != null)
                {
                    JobStatusChanged(this, jobEventArgs);
                }

                // Store the job status in type specific store
                int index = 0;
                bool status = GetJobIndex(jobEventArgs.JobID, out index);
                if (status == true)
                {
                    // The job status goes into the store for the item's step type, whether it is
                    // Failed or Aborted.
                    StoreJobStatus(index, jobEventArgs.Status);

                    // Remove the job attachments
                    IJobExecutionEngine jobExecEngine = m_workflow.JobItemList[index].JobExecutionEngine;
                    if (RemoveJobHandlers(jobExecEngine) == true)
                    {
                        m_workflow.JobItemList[index].JobExecutionEngine = null;
                    }

                    // Start the failure job
                    string jobID = m_workflow.JobItemList[index].FailureJobID;
                    if (!String.IsNullOrEmpty(jobID) && jobID != "0")
                    {
                        StartNextJob(jobID);
                        return;
                    }
                }

                // The engine's failure description becomes the completion text for a Critical
                // step. For other step types, GetWorkflowCompletionStatus may let an earlier
                // Critical result win, or it prefixes the text with the completion-failure
                // message.
                if (WorkflowStatusChanged != null)
                {
                    // When the job ID is not found, index is left equal to the item count, so the
                    // step type is Unspecified then.
                    PublishWorkflowCompletion(ExecutionStatus.Failed, jobEventArgs.Status.StatusDescription, status ? m_workflow.JobItemList[index].WorkflowStepType : WFStepType.Unspecified);
                }
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Aborts at most one job: the first item with an attached engine whose stored status is
        /// Running, Paused, Initialized or Aborting. Items whose engine was detached are skipped.
        /// This method publishes nothing itself unless an exception occurs.
        /// </summary>
        public void AbortWorkflow()
        {
            try
            {
                for (int i = 0;i < m_workflow.JobItemList.Count;i++)
                {
                    IJobExecutionEngine jobExecEngine = m_workflow.JobItemList[i].JobExecutionEngine;
                    if (jobExecEngine != null)
                    {
                        string jobID = m_workflow.JobItemList[i].JobID;
                        Job job;
                        // The status is read from the data store, not from the item's in-memory
                        // JobStatus.
                        m_workflowDataAccessor.GetJobDetails(jobID, m_workflowID, m_appID, out job);
                        if (job.Status.StatusValue == ExecutionStatus.Running || job.Status.StatusValue == ExecutionStatus.Paused ||
                            job.Status.StatusValue == ExecutionStatus.Initialized || job.Status.StatusValue == ExecutionStatus.Aborting)
                        {
                            jobExecEngine.AbortJob();
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PublishWorkflowCompletion(ExecutionStatus.Failed, ex.Message, WFStepType.Critical);
                string msg = String.Format(IxmelorResource.LogFormat, MethodInfo.GetCurrentMethod().Name, ex.Message, ex.Source, ex.StackTrace);
                m_Logger.Write(msg, Category.SoftwareError, Severity.Fatal);
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Files a job status under the item's step type. Unspecified, or any other step type,
        /// stores nothing.
        /// </summary>
        private void StoreJobStatus(int index, JobStatus status)
        {
            if (m_workflow.JobItemList[index].WorkflowStepType == WFStepType.Critical)
            {
                m_workflowCriticalStatus.StatusDescription = status.StatusDescription;
                m_workflowCriticalStatus.StatusValue = status.StatusValue;
            }
            else if (m_workflow.JobItemList[index].WorkflowStepType == WFStepType.NonCritical)
            {
                m_workflowNonCriticalStatus.StatusDescription = status.StatusDescription;
                m_workflowNonCriticalStatus.StatusValue = status.StatusValue;
            }
            else if (m_workflow.JobItemList[index].WorkflowStepType == WFStepType.Housekeeping)
            {
                // Housekeeping text is cut after its last period. For example, "Cleanup done. code
                // 5" gives pos 12 and keeps "Cleanup done.". With no period, pos is -1 and the
                // text is kept whole.
                int pos = status.StatusDescription.LastIndexOf(".");
                if (pos >= 0)
                {
                    m_workflowHousekeepingStatus.StatusDescription = status.StatusDescription.Substring(0, pos + 1);
                }
                else
                {
                    m_workflowHousekeepingStatus.StatusDescription = status.StatusDescription;
                }
                // The value is stored unchanged; only the description is shortened.
                m_workflowHousekeepingStatus.StatusValue = status.StatusValue;
            }
        }

        /// <summary>
        /// Writes a job status to the data store only for job IDs present in the workflow's list.
        /// An unknown ID is skipped without an exception, although GetJobIndex has already logged
        /// it and set the completion status to Failed. A failed write is published as a Critical
        /// failure of the whole workflow.
        /// </summary>
        private void UpdateDataAccessJobStatus(string jobID, JobStatus status)
        {
            try
            {
                int index = 0;
                bool success = GetJobIndex(jobID, out index);
                if (success == false) return;
                m_workflowDataAccessor.UpdateJobStatus(jobID, m_workflowID, m_appID, status);
            }
            catch (Exception ex)
            {
                PublishWorkflowCompletion(ExecutionStatus.Failed, ex.Message, WFStepType.Critical);
                string msg = String.Format(IxmelorResource.LogFormat, MethodInfo.GetCurrentMethod().Name, ex.Message, ex.Source, ex.StackTrace);
                m_Logger.Write(msg, Category.SoftwareError, Severity.Fatal);
            }
        }

        /// <summary>
        /// Merges a step result into m_workflowCompletionStatus by precedence. A Critical step
        /// overwrites both value and text. A NonCritical step yields to an earlier Critical result,
        /// and a Housekeeping step yields to Critical first, then to NonCritical. Unspecified
        /// changes nothing here, so the switch below works on whatever value is already stored.
        /// </summary>
        private void GetWorkflowCompletionStatus(ExecutionStatus statusValue, string description, WFStepType wfStepType)
        {
            if (wfStepType == WFStepType.Critical)
            {
                m_workflowCompletionStatus.StatusValue = statusValue;
                m_workflowCompletionStatus.StatusDescription = description;
            }
            else if (wfStepType == WFStepType.NonCritical)
            {
                if (m_workflowCriticalStatus.StatusValue != ExecutionStatus.Unknown)
                {
                    m_workflowCompletionStatus.StatusValue = m_workflowCriticalStatus.StatusValue;
                    m_workflowCompletionStatus.StatusDescription = m_workflowCriticalStatus.StatusDescription;
                }
                else
                {
                    m_workflowCompletionStatus.StatusValue = statusValue;
                    m_workflowCompletionStatus.StatusDescription = description;
                }
            }
            else if (wfStepType == WFStepType.Housekeeping)
            {
                if (m_workflowCriticalStatus.StatusValue != ExecutionStatus.Unknown)
                {
                    m_workflowCompletionStatus.StatusValue = m_workflowCriticalStatus.StatusValue;
                    m_workflowCompletionStatus.StatusDescription = m_workflowCriticalStatus.StatusDescription;
                }
                else if (m_workflowNonCriticalStatus.StatusValue != ExecutionStatus.Unknown)
                {
                    // Only the value is taken from the NonCritical store; the switch below sets
                    // the text.
                    m_workflowCompletionStatus.StatusValue = m_workflowNonCriticalStatus.StatusValue;
                }
                else
                {
                    m_workflowCompletionStatus.StatusValue = statusValue;
                }
            }

            if (wfStepType != WFStepType.Critical)
            {
                // Non-critical outcomes get standard text. For example, Housekeeping with Critical
                // still Unknown and NonCritical Completed gives the value Completed and the
                // completed-successfully text. Any value other than Completed, Aborted or Failed,
                // such as Unknown or Running, is turned into Failed.
                switch (m_workflowCompletionStatus.StatusValue)
                {
                    case ExecutionStatus.Completed:
                        m_workflowCompletionStatus.StatusDescription = ConstResource.WFCompletedSuccessfully;
                        break;
                    case ExecutionStatus.Aborted:
                        m_workflowCompletionStatus.StatusDescription = ConstResource.WFCanceledByUser;
                        break;
                    case ExecutionStatus.Failed:
                        // Failed keeps the current description after the failure prefix. In the
                        // Housekeeping branch that is whatever text the completion status already
                        // held, because that branch sets no description.
                        m_workflowCompletionStatus.StatusDescription = ConstResource.WFCompletionFailure + " " + m_workflowCompletionStatus.StatusDescription;
                        break;
                    default:
                        m_workflowCompletionStatus.StatusValue = ExecutionStatus.Failed;
                        m_workflowCompletionStatus.StatusDescription = ConstResource.WFCompletionFailure;
                        break;
                }
            }

            // The Housekeeping store's text is appended after a space on every call, Critical ones
            // included. With no housekeeping result yet, that text is empty and the description
            // ends with a space.
            m_workflowCompletionStatus.StatusDescription += " " + m_workflowHousekeepingStatus.StatusDescription;
        }

        /// <summary>
        /// Starts the job with the given ID. An ID missing from the list ends the workflow as a
        /// Critical failure. An exception is logged, recorded in the start status and published as
        /// a Critical failure.
        /// </summary>
        private void StartNextJob(string jobID)
        {
            int index = 0;
            bool status = GetJobIndex(jobID, out index);
            if (status == false)
            {
                PublishWorkflowCompletion(ExecutionStatus.Failed, ConstResource.WFFailed, WFStepType.Critical);
                return;
            }
            try
            {
                StartJob(index, jobID);
            }
            catch (Exception ex)
            {
                string msg = String.Format(IxmelorResource.LogFormat, MethodInfo.GetCurrentMethod().Name, ex.Message, ex.Source, ex.StackTrace);
                m_Logger.Write(msg, Category.SoftwareError, Severity.Fatal);

                m_workflowStartStatus.StatusValue = ExecutionStatus.Failed;
                m_workflowStartStatus.StatusDescription = String.Format(ConstResource.StartNextJobException, ex.Message);
                PublishWorkflowCompletion(ExecutionStatus.Failed, m_workflowStartStatus.StatusDescription, WFStepType.Critical);
            }
        }

        /// <summary>
        /// The engine is attached to the job item and all six handlers are subscribed before
        /// StartJob. This way events raised during the start call are not missed. RemoveJobHandlers
        /// has to remove the same set.
        /// </summary>
        private void StartJob(int index, String jobID)
        {
            Job job;

            try
            {
                // Job details come from the data store. The in-memory item supplies only the job
                // type and receives the engine.
                m_workflowDataAccessor.GetJobDetails(jobID, m_workflowID, m_appID, out job);
                
                IJobExecutionEngine jobExecEngine = GetJobExecutionEngine(m_workflow.JobItemList[index].JobType);
                m_workflow.JobItemList[index].JobExecutionEngine = jobExecEngine;

                jobExecEngine.JobAborted += new JobAbortedHandler(jobExecEngine_JobAborted);
                jobExecEngine.JobCompleted += new JobCompletedHandler(jobExecEngine_JobCompleted);
                jobExecEngine.JobFailed += new JobFailedHandler(jobExecEngine_JobFailed);
                jobExecEngine.JobNeedsResources += new JobNeedsResourcesHandler(jobExecEngine_JobNeedsResources);
                jobExecEngine.JobStarted += new JobStartedHandler(jobExecEngine_JobStarted);
                jobExecEngine.StatusProgressMessage += new StatusProgressMessageHandler(jobExecEngine_StatusProgressMessage);

                jobExecEngine.StartJob(job);
            }
            catch (Exception ex)
            {
                // Any failure here, including GetJobExecutionEngine's wrapped exception, is
                // published as a Critical failure. An engine attached before the failure stays on
                // the item with its handlers.
                PublishWorkflowCompletion(ExecutionStatus.Failed, ex.Message, WFStepType.Critical);
                string msg = String.Format(IxmelorResource.LogFormat, MethodInfo.GetCurrentMethod().Name, ex.Message, ex.Source, ex.StackTrace);
                m_Logger.Write(msg, Category.SoftwareError, Severity.Fatal);
            }
        }

        /// <summary>
        /// A linear search by exact, case-sensitive string equality. On a hit, index is the item's
        /// position. On a miss, the loop leaves index equal to the item count, and the method logs
        /// the ID and sets the completion status to Failed with the abort text. Every caller that
        /// probes an unknown ID therefore changes that status.
        /// </summary>
        private bool GetJobIndex(string jobID, out int index)
        {
            for (index = 0; index < m_workflow.JobItemList.Count; index++)
            {
                if (m_workflow.JobItemList[index].JobID == jobID)
                {
                    return (true);
                }
            }
            string msg = String.Format(IxmelorResource.LogFormat, MethodInfo.GetCurrentMethod().Name, String.Format(ConstResource.NextJobError, jobID), ConstResource.WFAbort, String.Empty);
            m_Logger.Write(msg, Category.SoftwareError, Severity.Fatal);

            m_workflowCompletionStatus.StatusValue = ExecutionStatus.Failed;
            m_workflowCompletionStatus.StatusDescription = ConstResource.WFAbort;

            return (false);
        }

        /// <summary>
        /// Removal works because delegates built from the same instance method on the same target
        /// compare equal, so each -= undoes the matching += in StartJob. Returns false only when an
        /// exception is thrown; callers then keep the engine reference on the item.
        /// </summary>
        private bool RemoveJobHandlers(IJobExecutionEngine jobExecEngine)
        {
            try
            {
                jobExecEngine.JobAborted -= new JobAbortedHandler(jobExecEngine_JobAborted);
                jobExecEngine.JobCompleted -= new JobCompletedHandler(jobExecEngine_JobCompleted);
                jobExecEngine.JobFailed -= new JobFailedHandler(jobExecEngine_JobFailed);
                jobExecEngine.JobNeedsResources -= new JobNeedsResourcesHandler(jobExecEngine_JobNeedsResources);
                jobExecEngine.JobStarted -= new JobStartedHandler(jobExecEngine_JobStarted);
                jobExecEngine.StatusProgressMessage -= new StatusProgressMessageHandler(jobExecEngine_StatusProgressMessage);
                return (true);
            }
            catch (Exception ex)
            {
                string msg = String.Format(IxmelorResource.LogFormat, MethodInfo.GetCurrentMethod().Name, ex.Message, ex.Source, ex.StackTrace);
                m_Logger.Write(msg, Category.SoftwareError, Severity.Fatal);
                return (false);
            }
        }
        #endregion

        #region IWorkflowExecutionManager Members

        public void ExecuteWorkflow()
        {
            // Runs the path chosen at construction; any other method value does nothing. Listeners
            // should be attached first, because on several paths the Running status and the
            // completion result are written to the data store only when WorkflowStatusChanged has
            // subscribers.
            switch (m_workflowMethod)
            {
                case WorkflowMethod.StartWorkflow:
                    StartWorkflow();
                    break;
                case WorkflowMethod.ResumeWorkflow:
                    ResumeWorkflow();
                    break;
                case WorkflowMethod.ReStartWorkflow:
                    RestartWorkflow();
                    break;
                case WorkflowMethod.DeleteWorkflow:
                    DeleteWorkflow();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Writes and announces Running, then starts the item at position 0 directly, bypassing the
        /// ID lookup in StartNextJob. An empty job list throws on the index, and that is published
        /// as a Critical failure.
        /// </summary>
        private void StartWorkflow()
        {
            try
            {
                 if (WorkflowStatusChanged != null)
                 {
                     WorkflowStatus workflowStatus = new WorkflowStatus();
                     workflowStatus.StatusValue = ExecutionStatus.Running;
                     m_workflowDataAccessor.UpdateWorkflowStatus(m_workflowID, m_appID, workflowStatus);

                     WorkflowEventArgs workflowEventArgs = new WorkflowEventArgs();
                     workflowEventArgs.AppID = m_appID;
                     workflowEventArgs.Status = workflowStatus;
                     workflowEventArgs.WorkflowID = m_workflowID;

                     WorkflowStatusChanged(this, workflowEventArgs);
                 }
                StartJob(0, m_workflow.JobItemList[0].JobID);
            }
            catch (Exception ex)
            {
                PublishWorkflowCompletion(ExecutionStatus.Failed, ex.Message, WFStepType.Critical);
                string msg = String.Format(IxmelorResource.LogFormat, MethodInfo.GetCurrentMethod().Name, ex.Message, ex.Source, ex.StackTrace);
                m_Logger.Write(msg, Category.SoftwareError, Severity.Fatal);
            }

        }

        /// <summary>
        /// Resumes from the first Failed or Aborted item or, if there is none, from the item before
        /// the first Initialized one. That item is reset to Initialized in the store, and its
        /// resume link is started.
        /// </summary>
        private void ResumeWorkflow()
        {
            try
            {
                if (WorkflowStatusChanged != null)
                {
                    WorkflowStatus workflowStatus = new WorkflowStatus();
                    workflowStatus.StatusValue = ExecutionStatus.Running;
                    m_workflowDataAccessor.UpdateWorkflowStatus(m_workflowID, m_appID, workflowStatus);

                    WorkflowEventArgs workflowEventArgs = new WorkflowEventArgs();
                    workflowEventArgs.AppID = m_appID;
                    workflowEventArgs.Status = workflowStatus;
                    workflowEventArgs.WorkflowID = m_workflowID;

                    WorkflowStatusChanged(this, workflowEventArgs);
                }
                // Find the aborted or failed job
                int index = 0;
                for (; index < m_workflow.JobItemList.Count; index++)
                {
                    if (m_workflow.JobItemList[index].JobStatus.StatusValue == ExecutionStatus.Failed ||
                        m_workflow.JobItemList[index].JobStatus.StatusValue == ExecutionStatus.Aborted)
                    {
                        break;
                    }
                }
                if (index >= m_workflow.JobItemList.Count)
                {
                    // Otherwise find the first initialized step
                    for (int i = 0; i < m_workflow.JobItemList.Count; i++)
                    {
                        // Example: statuses Completed, Completed, Initialized give i = 2 and index
                        // 1, so the last finished item's resume link is used. If item 0 is the
                        // first Initialized item, index becomes -1 and is reset to 0. With no
                        // Initialized item, index stays at the item count.
                        if (m_workflow.JobItemList[i].JobStatus.StatusValue == ExecutionStatus.Initialized)
                        {
                            index = i - 1;
                            
                            if(index >=0 )
                                break;
                            
                            index = 0;
                            break;
                        }
                    }
                }

                // When nothing matched, index equals the item count, and the method ends without
                // starting a job or publishing a result.
                if (index < m_workflow.JobItemList.Count)
                {
                    // Update the aborted/failed job status to initialized state
                    JobStatus jobStatus = new JobStatus();
                    jobStatus.StatusValue = ExecutionStatus.Initialized;
                    m_workflowDataAccessor.UpdateJobStatus(m_workflow.JobItemList[index].JobID, m_workflowID, m_appID, jobStatus);

                    // Start the resume job
                    string jobID = m_workflow.JobItemList[index].ResumeJobID;
                    if (!String.IsNullOrEmpty(jobID) && jobID != "0")
                    {
                        StartNextJob(jobID);
                    }
                }
            }
            catch (Exception ex)
            {
                PublishWorkflowCompletion(ExecutionStatus.Failed, ex.Message, WFStepType.Critical);
                string msg = String.Format(IxmelorResource.LogFormat, MethodInfo.GetCurrentMethod().Name, ex.Message, ex.Source, ex.StackTrace);
                m_Logger.Write(msg, Category.SoftwareError, Severity.Fatal);
            }
        }

        /// <summary>
        /// Walks the success chain from item 0, resetting each item to Initialized in the store.
        /// The walk stops at a Failed or Aborted item or at a success link that names no listed
        /// job. That item, or else the one before the first Initialized item, is also reset, and
        /// its restart link is started.
        /// </summary>
        private void RestartWorkflow()
        {
            try
            {
                if (WorkflowStatusChanged != null)
                {
                    WorkflowStatus workflowStatus = new WorkflowStatus();
                    workflowStatus.StatusValue = ExecutionStatus.Running;
                    m_workflowDataAccessor.UpdateWorkflowStatus(m_workflowID, m_appID, workflowStatus);

                    WorkflowEventArgs workflowEventArgs = new WorkflowEventArgs();
                    workflowEventArgs.AppID = m_appID;
                    workflowEventArgs.Status = workflowStatus;
                    workflowEventArgs.WorkflowID = m_workflowID;

                    WorkflowStatusChanged(this, workflowEventArgs);
                }
                // Find the aborted or failed job
                int index = 0;
                string jobID;
                bool success = false;
                JobStatus jobStatus = new JobStatus();
                jobStatus.StatusValue = ExecutionStatus.Initialized;

                // Index follows SuccessJobID links, not list order. For example, if item 0 links
                // to item 2, item 1 is neither reset nor checked. A link that names no listed job
                // leaves index equal to the item count, which ends the loop.
                while (index < m_workflow.JobItemList.Count)
                {
                    if (m_workflow.JobItemList[index].JobStatus.StatusValue == ExecutionStatus.Failed ||
                        m_workflow.JobItemList[index].JobStatus.StatusValue == ExecutionStatus.Aborted)
                    {
                        break;
                    }

                    m_workflowDataAccessor.UpdateJobStatus(m_workflow.JobItemList[index].JobID, m_workflowID, m_appID, jobStatus);

                    // Find the next success job
                    jobID = m_workflow.JobItemList[index].SuccessJobID;
                    success = GetJobIndex(jobID, out index);
                    if (!success && index < m_workflow.JobItemList.Count)
                    {
                        PublishWorkflowCompletion(ExecutionStatus.Failed, ConstResource.WFFailed, WFStepType.Critical);
                        return;
                    }
                }
                if (index >= m_workflow.JobItemList.Count)
                {
                    // Otherwise find the first initialized step
                    for (int i = 0; i < m_workflow.JobItemList.Count; i++)
                    {
                        // The same fallback as in ResumeWorkflow: the item before the first
                        // Initialized one, or item 0.
                        if (m_workflow.JobItemList[i].JobStatus.StatusValue == ExecutionStatus.Initialized)
                        {
                            index = i - 1;
                            
                            if(index >=0 )
                                break;

                            index = 0;
                            break;
                        }
                    }               
                }

                // The chosen item is reset to Initialized before its restart link is started.
                m_workflowDataAccessor.UpdateJobStatus(m_workflow.JobItemList[index].JobID, m_workflowID, m_appID, jobStatus);

                jobID = m_workflow.JobItemList[index].RestartJobID;
                if (!String.IsNullOrEmpty(jobID) && jobID != "0")
                {
                    StartNextJob(jobID);
                }
            }
            catch (Exception ex)
            {
                PublishWorkflowCompletion(ExecutionStatus.Failed, ex.Message, WFStepType.Critical);
                string msg = String.Format(IxmelorResource.LogFormat, MethodInfo.GetCurrentMethod().Name, ex.Message, ex.Source, ex.StackTrace);
                m_Logger.Write(msg, Category.SoftwareError, Severity.Fatal);
            }
        }

        /// <summary>
        /// Behaviour depends on the workflow's stored status. Completed: the workflow is marked
        /// Deleted, but only when a listener exists, and no job runs. Unknown or Initialized: the
        /// job with ID "1" runs. Failed or Aborted: the delete link of the first Failed or Aborted
        /// item runs. Any other status returns without action.
        /// </summary>
        private void DeleteWorkflow()
        {
            try
            {
                if (m_workflow.Status.StatusValue == ExecutionStatus.Completed)
                {
                    if (WorkflowStatusChanged != null)
                    {
                        WorkflowStatus workflowStatus = new WorkflowStatus();
                        workflowStatus.StatusValue = ExecutionStatus.Deleted;
                        workflowStatus.StatusDescription = ConstResource.WFBeDeleted;
                        m_workflowDataAccessor.UpdateWorkflowStatus(m_workflowID, m_appID, workflowStatus);

                        WorkflowEventArgs workflowEventArgs = new WorkflowEventArgs();
                        workflowEventArgs.AppID = m_appID;
                        workflowEventArgs.Status = workflowStatus;
                        workflowEventArgs.WorkflowID = m_workflowID;
                        WorkflowStatusChanged(this, workflowEventArgs);
                    }

                    return;
                }

                // "0" stays in place when no Failed or Aborted item is found, and it is then
                // looked up like any other ID.
                string jobID = "0";
                bool status = false;

                if (m_workflow.Status.StatusValue == ExecutionStatus.Unknown ||
                    m_workflow.Status.StatusValue == ExecutionStatus.Initialized)
                {
                    jobID = "1";
                }
                else if (m_workflow.Status.StatusValue == ExecutionStatus.Failed ||
                    m_workflow.Status.StatusValue == ExecutionStatus.Aborted)
                {
                    int index = 0;

                    // Find the job which has failed or aborted
                    for (; index < m_workflow.JobItemList.Count; index++)
                    {
                        if (m_workflow.JobItemList[index].JobStatus.StatusValue == ExecutionStatus.Failed ||
                            m_workflow.JobItemList[index].JobStatus.StatusValue == ExecutionStatus.Aborted)
                        {
                            break;
                        }
                    }

                    // Find the job corresponding to the workflow finish
                    if (index < m_workflow.JobItemList.Count)
                    {
                        jobID = m_workflow.JobItemList[index].DeleteJobID;
                    }
                }
                else
                    return;

                int jobIndex = 0;
                // The ID is checked before starting, so an unknown one is published with the
                // workflow's own status value and the failed-delete text rather than the generic
                // failure that StartNextJob would report.
                status = GetJobIndex(jobID, out jobIndex);
                if (status == false)
                {
                    PublishWorkflowCompletion(m_workflow.Status.StatusValue, ConstResource.WFFailDelete, WFStepType.Critical);
                    return;
                }

                // Once the delete job completes with no success link, jobExecEngine_JobCompleted
                // publishes Deleted, because m_workflowMethod is DeleteWorkflow.
                if (!String.IsNullOrEmpty(jobID) && jobID != "0")
                {
                    StartNextJob(jobID);
                }
            }
            catch (Exception ex)
            {
                PublishWorkflowCompletion(ExecutionStatus.Failed, ex.Message, WFStepType.Critical);
                string msg = String.Format(IxmelorResource.LogFormat, MethodInfo.GetCurrentMethod().Name, ex.Message, ex.Source, ex.StackTrace);
                m_Logger.Write(msg, Category.SoftwareError, Severity.Fatal);
            }
        }

        private void InitWorkflowStatus(WorkflowStatus status)
        {
            status.StatusValue = ExecutionStatus.Unknown;
            status.StatusDescription = string.Empty;
        }

        /// <summary>
        /// Raised after each matching started, completed, failed or aborted job event, once the
        /// handler has tried to write the job status to the data store.
        /// </summary>
        public event JobStatusChangedHandler JobStatusChanged;

        /// <summary>
        /// Raised with Running when a start, resume or restart begins, with Deleted for an already
        /// completed workflow, and again for each published completion result.
        /// </summary>
        public event WorkflowStatusChangedHandler WorkflowStatusChanged;

        public event StatusProgressMessageHandler StatusProgressMessage;

        public event JobNeedsResourcesHandler JobNeedsResources;

        public String GetWorkflowID()
        {
            return m_workflowID;
        }

        public String GetAppID()
        {
            return m_appID;
        }
        #endregion

        #region private methods
        /// <summary>
        /// Resolves an engine keyed by the job type name. A failure is logged and rethrown, wrapped
        /// with the job type, and StartJob turns it into a published Critical failure.
        /// </summary>
        private IJobExecutionEngine GetJobExecutionEngine(String jobType)
        {
            try
            {
                return DIContainer.Resolve<IJobExecutionEngine>(jobType);
            }
            catch (Exception ex)
            {
                string msg = String.Format(IxmelorResource.LogFormat, MethodInfo.GetCurrentMethod().Name, ex.Message, ex.Source, ex.StackTrace);
                m_Logger.Write(msg, Category.SoftwareError, Severity.Fatal);
                throw new Exception(String.Format(ConstResource.GetJobExecutionEngineException, jobType, ex.Message));
            }
        }
        #endregion
        #region IDisposable Members

        public void Dispose()
        {

        }

        #endregion
    }

}
