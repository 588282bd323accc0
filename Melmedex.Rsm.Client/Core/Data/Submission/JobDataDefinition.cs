using System;

namespace Melmedex.Rsm.Client.Core.Data.Submission
{
    /// <summary>
    /// Definition of data about the job that is going to be serialized into the Job.xml file.
    /// </summary>
    public class JobDataDefinition
    {
        private readonly string _clientDirectory;
        private readonly string _displayName;
        private readonly string _jobType;
        private readonly string _templateFileName;
        private readonly string _jobName;

        /// <summary>
        /// Instantiate a new instance of <see cref="JobDataDefinition" />.
        /// </summary>
        /// <param name="displayName">Display name, internally `job_name`</param>
        /// <param name="jobType">Job type as text, internally `job_type`</param>
        /// <param name="jobName">This jobName is used as the word RSM in various places, including log4net logging strings.  Default is "RSM"</param>
        /// <param name="templateFileName">Path to job template XML file, internally `job_template`</param>
        /// <param name="clientDirectory">Directory where application should be running from (on the client)</param>
        public JobDataDefinition(string displayName, string jobType, string jobName, string templateFileName, string clientDirectory)
        {
            // Every field must be non-empty, and an empty string throws ArgumentNullException just
            // as null does.
            if (String.IsNullOrEmpty(displayName))
                throw new ArgumentNullException("displayName");
            if (String.IsNullOrEmpty(jobName))
                throw new ArgumentNullException("jobName");
            if (String.IsNullOrEmpty(jobType))
                throw new ArgumentNullException("jobType");
            if (String.IsNullOrEmpty(templateFileName))
                throw new ArgumentNullException("templateFileName");
            if (String.IsNullOrEmpty(clientDirectory))
                throw new ArgumentNullException("clientDirectory");

            _displayName = displayName;
            _jobType = jobType;
            _jobName = jobName;
            _templateFileName = templateFileName;
            _clientDirectory = clientDirectory;
        }

        /// <summary>
        /// Instantiate a new instance of <see cref="JobDataDefinition" /> using "RSM" as the value of `jobName`.
        /// </summary>
        /// <param name="displayName">Display name, internally `job_name`</param>
        /// <param name="jobType">Job type as text, internally `job_type`</param>
        /// <param name="templateFileName">Path to job template XML file, internally `job_template`</param>
        /// <param name="clientDirectory">Directory where application should be running from (on the client)</param>
        public JobDataDefinition(string displayName, string jobType, string templateFileName, string clientDirectory)
            : this(displayName, jobType, "RSM", templateFileName, clientDirectory)
        {
        }

        /// <summary>
        /// Instantiate a new instance of <see cref="JobDataDefinition" /> with a template of GenericJob.xml (default).
        /// </summary>
        /// <param name="displayName">Display name, internally `job_name`</param>
        /// <param name="jobType">Job type as text, internally `job_type`</param>
        /// <param name="clientDirectory">Directory where application should be running from (on the client)</param>
        public JobDataDefinition(string displayName, string jobType, string clientDirectory)
            : this(displayName, jobType, "GenericJob.xml", clientDirectory)
        {
        }

        /// <summary>
        /// Display name, internally `job_name`
        /// </summary>
        public string DisplayName
        {
            get { return _displayName; }
        }

        /// <summary>
        /// Job type (e.g. "MELMEDEX Fluent") as text, internally `job_type`
        /// </summary>
        public string JobType
        {
            get { return _jobType; }
        }

        /// <summary>
        /// Job name (e.g. RSM).
        /// </summary>
        public string JobName
        {
            get { return _jobName; }
        }

        /// <summary>
        /// Path to job template XML file, internally `job_template`
        /// </summary>
        public string TemplateFileName
        {
            get { return _templateFileName; }
        }

        /// <summary>
        /// Directory where application should be running from (on the client)
        /// </summary>
        public string ClientDirectory
        {
            get { return _clientDirectory; }
        }
    }
}
