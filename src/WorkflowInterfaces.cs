/*
 * Declares the contracts between the parts. An engine runs jobs and reports on them only through
 * its events. The store reads and updates workflows and jobs, keyed by workflow, app and job IDs.
 * The manager runs or aborts a workflow and passes status events to listeners.
 */
using System;
using System.Collections.Specialized;

namespace Zensaro.WorkflowFramework
{
    /// <summary>
    /// Runs the jobs of one job type. The library's caller implements it and registers it in
    /// DIContainer under the job type.
    /// </summary>
    public interface IJobExecutionEngine
    {
        event JobStartedHandler JobStarted;
        event JobCompletedHandler JobCompleted;
        event JobFailedHandler JobFailed;
        event JobAbortedHandler JobAborted;
        event JobNeedsResourcesHandler JobNeedsResources;
        event StatusProgressMessageHandler StatusProgressMessage;

        /// <summary>
        /// SampleEngine ends the job before StartJob returns, while a ScriptedEngine with an empty
        /// script leaves it Running, so a manager must cope with both.
        /// </summary>
        void StartJob(Job job);
        void AbortJob();
    }

    public interface IWorkflowDataAccess
    {
        /// <summary>
        /// Must be called before the other methods: XmlWorkflowDataAccess takes the file path from
        /// it, and its reads fail without one.
        /// </summary>
        void Initialize(NameValueCollection workflowParams);
        /// <summary>
        /// The XML store throws KeyNotFoundException for an unknown workflow and never sets the out
        /// value to null.
        /// </summary>
        void GetWorkflowInstance(string workflowID, string appID, out Workflow workflow);
        void GetJobDetails(string jobID, string workflowID, string appID, out Job job);
        void UpdateJobStatus(string jobID, string workflowID, string appID, JobStatus jobStatus);
        void UpdateWorkflowStatus(string workflowID, string appID, WorkflowStatus workflowStatus);
    }

    public interface IWorkflowExecutionManager
    {
        void ExecuteWorkflow();
        void AbortWorkflow();
    }

    public interface IWorkflowEvents
    {
        event JobStatusChangedHandler JobStatusChanged;
        event WorkflowStatusChangedHandler WorkflowStatusChanged;
        event StatusProgressMessageHandler StatusProgressMessage;
        event JobNeedsResourcesHandler JobNeedsResources;
    }
}
