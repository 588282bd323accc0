using System;
using System.Collections.Generic;

namespace Melmedex.Rsm.Client.Core.Data.Submission
{
    /// <summary>
    /// Builder for producing instances of <see cref="JobFileHandlingDefinition"/>.  
    /// </summary>
    /// <remarks>
    /// This class includes helper functions that go beyond the normal <see cref="JobFileHandlingDefinition" /> class.
    /// </remarks>
    public class JobFileHandlingDefinitionBuilder
    {
        #region Private Variables
        private readonly List<JobFileDefinition> _inputFiles = new List<JobFileDefinition>();
        private readonly List<JobFileDefinition> _outputFiles = new List<JobFileDefinition>();

        #endregion

        #region Public Variables

        /// <summary>
        /// Method to add a file that signals a cancelled job. The file is added to the input files with the cancel tag and to the output files with the exclude tag.
        /// </summary>
        /// <param name="fileName">file name and extension only.  No wild characters.</param>
        public void AddInterruptTriggerFile(string fileName)
        {
            // A null name throws NullReferenceException here. Only "*" is checked, so other
            // wildcard characters pass.
            if (fileName.Contains("*"))
                throw new InvalidOperationException("Wilds in the file name are not supported for interrupt files");
            // One name makes two entries: a cancel-tagged input and an exclude-tagged output with
            // the same name.
            _inputFiles.Add(new JobFileDefinition(fileName, JobFileHandlingDefinition.CancelTag));
            _outputFiles.Add(new JobFileDefinition(fileName, JobFileHandlingDefinition.ExcludeTag));
        }

        /// <summary>
        /// Adds file specification to a <see cref="JobFileHandlingDefinition" /> instance, which satisfies dynamic job progress inquiries.
        /// </summary>
        /// <param name="searchPattern">Search pattern to find the files to transfer, e.g. <c>*.txt</c>.</param>
        /// <param name="tag">Inquire tag that is going to be used with "Inquire With Tag" command.</param>
        public void AddInquireTag(String searchPattern, String tag)
        {
            // The tag is stored as given, so an empty tag makes an untagged output like
            // AddOutputFile.
            _outputFiles.Add(new JobFileDefinition(searchPattern, tag));
        }

        /// <summary>
        /// Adds file specification to a <see cref="JobFileHandlingDefinition" /> instance, which is in addition to automatic input detection.
        /// </summary>
        /// <param name="searchPattern">Search pattern to find the files to transfer, e.g. <c>*.txt</c>.</param>
        public void AddInputFile(String searchPattern)
        {
            _inputFiles.Add(new JobFileDefinition(searchPattern));
        }

        /// <summary>
        /// Adds file specification to a <see cref="JobFileHandlingDefinition" /> instance, which is in addition to automatic output detection.
        /// </summary>
        /// <param name="searchPattern">Search pattern to find the files to transfer, e.g. <c>*.txt</c>.</param>
        public void AddOutputFile(String searchPattern)
        {
            _outputFiles.Add(new JobFileDefinition(searchPattern));
        }

        /// <summary>
        /// Adds file specification to a <see cref="JobFileHandlingDefinition" /> instance, which is in addition to automatic output detection.
        /// </summary>
        /// <param name="searchPattern">Search pattern to find the files to transfer, e.g. <c>*.txt</c>.</param>
        public void AddFailureFile(String searchPattern)
        {
            _outputFiles.Add(new JobFileDefinition(searchPattern, JobFileHandlingDefinition.FailureTag));
        }

        /// <summary>
        /// Adds file specification to a <see cref="JobFileHandlingDefinition" /> instance, which is in addition to automatic output detection. This file after the job successfully cancels.
        /// </summary>
        /// <param name="searchPattern">Search pattern to find the files to transfer, e.g. <c>*.txt</c>.</param>
        public void AddCancelFile(String searchPattern)
        {
            _outputFiles.Add(new JobFileDefinition(searchPattern, JobFileHandlingDefinition.CancelTag));
        }

        /// <summary>
        /// Adds file specification to a <see cref="JobFileHandlingDefinition" /> instance, which is in addition to automatic output detection. This file after the job successfully runs.
        /// </summary>
        /// <param name="searchPattern">Search pattern to find the files to transfer, e.g. <c>*.txt</c>.</param>
        public void AddSolverTranscriptFile(String searchPattern)
        {
            _outputFiles.Add(new JobFileDefinition(searchPattern, JobFileDefinition.TranscriptTag));
        }

        /// <summary>
        /// Create an instance output of current state of this builder
        /// </summary>
        public JobFileHandlingDefinition ToDefinition(Boolean automaticInputs, Boolean automaticOutputs)
        {
            // The lists are copied by the definition, so adding to the builder later does not
            // change a definition already produced.
            return new JobFileHandlingDefinition(automaticInputs, automaticOutputs, _inputFiles, _outputFiles);
        }
        #endregion
    }
}
