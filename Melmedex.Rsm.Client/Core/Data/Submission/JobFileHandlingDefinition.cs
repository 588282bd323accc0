using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Melmedex.Rsm.Client.Core.Data.Submission
{
    /// <summary>
    /// Definition of how files should be handled when this job is submitted.
    /// </summary>
    public class JobFileHandlingDefinition
    {
        #region Public Constants and Enumerations

        /// <summary>
        /// Built in file handling tag for normal.
        /// </summary>
        public const string NormalTag = "normal";

        /// <summary>
        /// Built in file handling tag for cancel.
        /// </summary>
        public const string CancelTag = "cancel";

        /// <summary>
        /// Built in file handling tag for failure.
        /// </summary>
        public const string FailureTag = "failure";

        /// <summary>
        /// Built in file handling tag for exclude.
        /// </summary>
        public const string ExcludeTag = "exclude";

        #endregion

        #region Private Variables

        private readonly bool _automaticInputs;
        private readonly bool _automaticOutputs;
        private readonly ReadOnlyCollection<JobFileDefinition> _inputs;
        private readonly ReadOnlyCollection<JobFileDefinition> _outputs;

        #endregion

        #region Constructors
        /// <summary>
        /// Default constructor including all the input, output, and flags. 
        /// </summary>
        public JobFileHandlingDefinition(bool automaticInputs, bool automaticOutputs, IEnumerable<JobFileDefinition> inputs, IEnumerable<JobFileDefinition> outputs)
        {
            _automaticInputs = automaticInputs;
            _automaticOutputs = automaticOutputs;
            // Both sequences are copied at once, which also runs the lazy Select made by
            // ToJobFileDefinitionCollection. A null sequence throws ArgumentNullException from
            // ToList.
            _inputs = inputs.ToList().AsReadOnly();
            _outputs = outputs.ToList().AsReadOnly();
        }

        /// <summary>
        /// Default constructor including all the input, output, and enable/disable flags. 
        /// </summary>
        public JobFileHandlingDefinition(bool automaticInputs, bool automaticOutputs, IEnumerable<string> inputs, IEnumerable<string> outputs)
            : this(automaticInputs, automaticOutputs, ToJobFileDefinitionCollection(inputs), ToJobFileDefinitionCollection(outputs))
        { }

        /// <summary>
        /// Default constructor including all the input, output, and enable/disable flags. 
        /// </summary>
        public JobFileHandlingDefinition(bool automaticInputs, bool automaticOutputs)
            : this(automaticInputs, automaticOutputs, new List<JobFileDefinition>(), new List<JobFileDefinition>())
        { }

        /// <summary>
        /// Default constructor that will give the best results
        /// (<see cref="AutomaticInputs" /> and <see cref="AutomaticOutputs" /> set to true by default,
        /// and the <see cref="InputFiles" /> and <see cref="OutputFiles" /> collections initialized with no members).
        /// </summary>
        public JobFileHandlingDefinition()
            : this(true, true)
        { }
        #endregion

        #region Public Properties

        /// <summary>
        /// <code>true</code> to include the implicitly added files using automatic input files transfer mechanism.
        /// </summary>
        public bool AutomaticInputs { get { return _automaticInputs; } }

        /// <summary>
        /// <code>true</code> to include the implicitly added files using automatic output files transfer mechanism.
        /// </summary>
        public bool AutomaticOutputs { get { return _automaticOutputs; } }

        /// <summary>
        /// Additional input files to transfer.
        /// </summary>
        public ReadOnlyCollection<JobFileDefinition> InputFiles { get { return _inputs; } }

        /// <summary>
        /// Additional outputput files to transfer.
        /// </summary>
        public ReadOnlyCollection<JobFileDefinition> OutputFiles { get { return _outputs; } }
        #endregion

        #region Public Static Methods for Creating Instances of this Class

        /// <summary>
        /// Create a file handling definition with automatic files on, and additional input and output files with no tags.
        /// </summary>
        /// <param name="additionalInputs">A collection of additional inputs without tags.</param>
        /// <param name="additionalOutputs">A collection of additional inputs without tags.</param>
        /// <returns>A configured instance of <see cref="JobFileHandlingDefinition" />.</returns>
        public static JobFileHandlingDefinition CreateWithAutomatic(IEnumerable<String> additionalInputs, IEnumerable<String> additionalOutputs)
        {
            // Names added here get no tag, so they are plain inputs and outputs.
            return new JobFileHandlingDefinition(true, 
                                                 true,
                                                 ToJobFileDefinitionCollection(additionalInputs),
                                                 ToJobFileDefinitionCollection(additionalOutputs));
        }

        /// <summary>
        /// Keeps both automatic flags and replaces both file lists.
        /// </summary>
        internal JobFileHandlingDefinition Clone(IEnumerable<JobFileDefinition> newInputs, IEnumerable<JobFileDefinition> newOutputs)
        {
            return new JobFileHandlingDefinition(this.AutomaticInputs, this.AutomaticOutputs, newInputs, newOutputs);
        }

        #endregion

        #region Private Methods

        private static IEnumerable<JobFileDefinition> ToJobFileDefinitionCollection(IEnumerable<string> fileCollection)
        {
            // Deferred: each JobFileDefinition is created only when the sequence is enumerated. An
            // empty file name fails at that point.
            return fileCollection.Select((fileName) =>
                {
                    return new JobFileDefinition(fileName);
                }
            );
        }
        #endregion
    }
}
