/*
 * Keeps workflows in one XML file that holds a List<Workflow>. Every call loads the whole file,
 * finds the workflow by both its workflow ID and app ID, and for job calls the job by its ID.
 * Updates change that one object and write the whole list back. Only the path is kept between
 * calls, so each update is seen by the next read, even from another instance. Initialize must run
 * first: with no path, File.OpenRead throws.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Xml.Serialization;

namespace Zensaro.WorkflowFramework
{
    /// <summary>
    /// Keeps workflow instances in an XML file: a Workflows root with one Workflow element each.
    /// Every read loads the file and every update rewrites it, so a manager made later sees what
    /// was saved.
    /// </summary>
    public class XmlWorkflowDataAccess : IWorkflowDataAccess
    {
        /// <summary>
        /// The parameter that holds the path of the workflow file.
        /// </summary>
        public const string WorkflowFileKey = "WorkflowFile";

        #region Private Members
        /// <summary>
        /// One serializer is shared by all instances; the root name "Workflows" must match what
        /// Harness.Write uses, or neither side can read the other's file.
        /// </summary>
        private static readonly XmlSerializer m_serializer = new XmlSerializer(typeof(List<Workflow>), new XmlRootAttribute("Workflows"));

        private string m_workflowFile = null;
        #endregion

        #region IWorkflowDataAccess Members
        public void Initialize(NameValueCollection workflowParams)
        {
            // NameValueCollection returns null for a missing key, so a missing WorkflowFile leaves
            // the path null and the first load throws.
            m_workflowFile = workflowParams[WorkflowFileKey];
        }

        public void GetWorkflowInstance(string workflowID, string appID, out Workflow workflow)
        {
            // FindWorkflow throws KeyNotFoundException rather than returning null, so the out
            // value is always a workflow.
            workflow = FindWorkflow(Load(), workflowID, appID);
        }

        public void GetJobDetails(string jobID, string workflowID, string appID, out Job job)
        {
            // Both lookups throw before a Job is built, so the out value is never partly filled.
            JobItem jobItem = FindJobItem(FindWorkflow(Load(), workflowID, appID), jobID);

            job = new Job();
            job.AppID = appID;
            job.WorkflowID = workflowID;
            job.JobID = jobID;
            // The status object comes from this load alone; changing it does not touch the file,
            // only UpdateJobStatus does.
            job.Status = jobItem.JobStatus;
        }

        public void UpdateJobStatus(string jobID, string workflowID, string appID, JobStatus jobStatus)
        {
            List<Workflow> workflows = Load();
            // Load, change and save: the whole file is rewritten even when one job status changes.
            FindJobItem(FindWorkflow(workflows, workflowID, appID), jobID).JobStatus = jobStatus;
            Save(workflows);
        }

        public void UpdateWorkflowStatus(string workflowID, string appID, WorkflowStatus workflowStatus)
        {
            List<Workflow> workflows = Load();
            FindWorkflow(workflows, workflowID, appID).Status = workflowStatus;
            Save(workflows);
        }
        #endregion

        #region Private Methods
        private List<Workflow> Load()
        {
            // A missing file or a malformed document surfaces here as an exception to the caller.
            using (FileStream stream = File.OpenRead(m_workflowFile))
            {
                return (List<Workflow>)m_serializer.Deserialize(stream);
            }
        }

        private void Save(List<Workflow> workflows)
        {
            // File.Create truncates an existing file, so the saved list replaces all earlier
            // content.
            using (FileStream stream = File.Create(m_workflowFile))
            {
                m_serializer.Serialize(stream, workflows);
            }
        }

        private static Workflow FindWorkflow(List<Workflow> workflows, string workflowID, string appID)
        {
            // Both IDs must match, so the same workflow ID under another app is a different
            // workflow; with duplicates, List.Find returns the first.
            Workflow workflow = workflows.Find(w => w.WorkflowID == workflowID && w.AppID == appID);
            if (workflow == null)
            {
                throw new KeyNotFoundException(String.Format(ConstResource.WorkflowNotFound, workflowID, appID));
            }
            return workflow;
        }

        private static JobItem FindJobItem(Workflow workflow, string jobID)
        {
            // With duplicate job IDs, the first match in list order is used.
            JobItem jobItem = workflow.JobItemList.Find(j => j.JobID == jobID);
            if (jobItem == null)
            {
                throw new KeyNotFoundException(String.Format(ConstResource.JobNotFound, jobID, workflow.WorkflowID, workflow.AppID));
            }
            return jobItem;
        }
        #endregion
    }
}
