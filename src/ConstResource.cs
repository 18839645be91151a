/*
 * Holds the format strings and fixed texts that the workflow manager and the XML store put in
 * exceptions and statuses. The format strings take positional arguments as their summaries list.
 * The tests build their expected messages from these same constants, so wording can change without
 * breaking them, but the number and order of placeholders cannot.
 */
using System;

namespace Zensaro.WorkflowFramework
{
    /// <summary>
    /// The texts of the workflow framework.
    /// </summary>
    public static class ConstResource
    {
        #region WorkflowExecutionManager
        /// <summary>
        /// {0} data access type, {1} reason.
        /// </summary>
        public const string WorkflowExecutionManagerException = "The workflow execution manager could not be created with the data access type '{0}': {1}";

        /// <summary>
        /// {0} job type, {1} reason.
        /// </summary>
        public const string GetJobExecutionEngineException = "No job execution engine could be had for the job type '{0}': {1}";

        /// <summary>
        /// {0} reason.
        /// </summary>
        public const string StartNextJobException = "The next job could not be started: {0}";

        /// <summary>
        /// {0} job ID.
        /// </summary>
        public const string NextJobError = "The job '{0}' is not in the workflow.";

        /// <summary>
        /// The tests expect this as the saved description of a job aborted through AbortWorkflow.
        /// </summary>
        public const string WFCanceledByUser = "The workflow was canceled by the user.";
        public const string WFDeleted = "The workflow was deleted.";
        /// <summary>
        /// The tests expect this as the only event when a workflow already Completed is run with
        /// DeleteWorkflow.
        /// </summary>
        public const string WFBeDeleted = "The completed workflow was marked as deleted.";
        public const string WFCompleted = "The workflow completed.";
        /// <summary>
        /// The tests expect this, followed by a space, as the workflow description when a
        /// NonCritical job fails after a Critical job completed.
        /// </summary>
        public const string WFCompletedSuccessfully = "The workflow completed successfully.";
        public const string WFCompletionFailure = "The workflow did not complete.";
        /// <summary>
        /// The tests expect this when a success link names a job ID, such as "7", that the workflow
        /// does not contain.
        /// </summary>
        public const string WFFailed = "The workflow failed: a link names no job of it.";
        public const string WFFailDelete = "The workflow could not be deleted.";
        public const string WFAbort = "The workflow was aborted.";
        #endregion

        #region XmlWorkflowDataAccess
        /// <summary>
        /// {0} workflow ID, {1} app ID.
        /// </summary>
        public const string WorkflowNotFound = "The workflow '{0}' of the app '{1}' is not in the workflow file.";

        /// <summary>
        /// {0} job ID, {1} workflow ID, {2} app ID.
        /// </summary>
        public const string JobNotFound = "The job '{0}' is not in the workflow '{1}' of the app '{2}'.";
        #endregion
    }
}
