/*
 * Holds an immutable description of one external command: its display name, the application to
 * run, its arguments, how it runs (process or Python), which output variables it is expected to
 * define, and flags for locality, always-run, variable expansion and error suppression. Every
 * constructor overload funnels through the nine-parameter constructor, which validates the inputs
 * and stores them, so the defaults for omitted flags are set by the chaining alone. After
 * construction nothing can change the stored values, and the properties only read them back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Melmedex.Rsm.ClusterIntegration.ExternalOperations
{
    /// <summary>
    /// Command data
    /// </summary>
    public class ExternalCommandData : IExternalCommandData
    {
        #region Constructors

        /// <summary>
        /// This is the only constructor that validates and assigns; every other overload reaches
        /// it, either directly or through another overload.
        /// </summary>
        internal ExternalCommandData(
            string name,
            string application,
            string arguments,
            ExternalOperationType externalOperationType,
            IEnumerable<string> expectedOutputVariables,
            bool mustRemainLocal,
            bool alwaysRunCommand,
            bool expansionNeeded,
            bool squelchErrors)
        {
            // An empty name is rejected just like a null one, and both raise
            // ArgumentNullException.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }
            // The application gets the same check as the name; the arguments are never checked, so
            // Arguments may be null or empty.
            if (string.IsNullOrEmpty(application))
            {
                throw new ArgumentNullException("application");
            }
            // A null list throws, but an empty list is accepted and yields an empty
            // ExpectedOutputVariables.
            if (expectedOutputVariables == null)
            {
                throw new ArgumentNullException("expectedOutputVariables");
            }
            _application = application;
            _arguments = arguments;
            _name = name;
            // The sequence is enumerated once here and copied into a new list, so later changes to
            // the caller's collection do not show through ExpectedOutputVariables.
            _expectedOutputVariables = expectedOutputVariables.ToList().AsReadOnly();
            _expansionNeeded = expansionNeeded;            
            _alwaysRunCommand = alwaysRunCommand;
            _mustRemainLocal = mustRemainLocal;
            _externalOperationType = externalOperationType;
            _squelchErrors = squelchErrors;
        }

        /// <summary>
        /// Supplies the default flags: not local, not always run, and expansion on; the
        /// eight-parameter overload then adds squelchErrors false.
        /// </summary>
        internal ExternalCommandData(
            string name,
            string application,
            string arguments,
            ExternalOperationType externalOperationType,
            IEnumerable<string> expectedOutputVariables)
            : this(name, application, arguments, externalOperationType, expectedOutputVariables, false, false, true)
        {
        }

        /// <summary>
        /// Adds only squelchErrors = false, so errors from the command are reported unless the full
        /// constructor is used.
        /// </summary>
        internal ExternalCommandData(
            string name,
            string application,
            string arguments,
            ExternalOperationType externalOperationType,
            IEnumerable<string> expectedOutputVariables,
            bool mustRemainLocal,
            bool alwaysRunCommand,
            bool expansionNeeded)
            : this(
                name, application, arguments, externalOperationType, expectedOutputVariables, mustRemainLocal,
                alwaysRunCommand, expansionNeeded, false)
        {
        }

        /// <summary>
        /// Expansion defaults to true here, unlike the caller-chosen value in the eight-parameter
        /// overload.
        /// </summary>
        internal ExternalCommandData(
            string name,
            string application,
            string arguments,
            ExternalOperationType externalOperationType,
            IEnumerable<string> expectedOutputVariables,
            bool mustRemainLocal,
            bool alwaysRunCommand)
            :
                this(
                name, application, arguments, externalOperationType, expectedOutputVariables, mustRemainLocal,
                alwaysRunCommand, true, false)
        {
        }

        /// <summary>
        /// Uses a fresh empty list for expected outputs and then goes through the seven-parameter
        /// overload, which gives expansion true and squelch false.
        /// </summary>
        internal ExternalCommandData(
            string name,
            string application,
            string arguments,
            ExternalOperationType externalOperationType,
            bool mustRemainLocal,
            bool alwaysRunCommand)
            : this(
                name, application, arguments, externalOperationType, new List<string>(), mustRemainLocal,
                alwaysRunCommand)
        {
        }

        /// <summary>
        /// Ends with mustRemainLocal false, alwaysRun false, expansion true and squelch false, by
        /// way of the five-parameter overload.
        /// </summary>
        internal ExternalCommandData(string name, string application, string arguments, ExternalOperationType externalOperationType)
            : this(name, application, arguments, externalOperationType, new List<string>())
        {
        }

        /// <summary>
        /// Command using the line/args
        /// </summary>
        public ExternalCommandData(string name, string application, string arguments)
            : this(name, application, arguments, ExternalOperationType.Process, new List<string>())
        {
        }
        #endregion

        /// <summary>
        /// Command display name
        /// </summary>
        public string DisplayName
        {
            get { return _name; }
        }

        /// <summary>
        /// Command application
        /// </summary>
        public string Application
        {
            get
            {
                return _application;
            }
        }

        /// <summary>
        /// Command arguments
        /// </summary>
        public string Arguments
        {
            get
            {
                return _arguments;
            }
        }

        /// <summary>
        /// External operation type
        /// </summary>
        public ExternalOperationType ExternalOperationType
        {
            get { return _externalOperationType; }
        }

        /// <summary>
        /// Expected output variables defined by the command
        /// </summary>
        public ReadOnlyCollection<string> ExpectedOutputVariables
        {
            get { return _expectedOutputVariables; }
        }

        /// <summary>
        /// If true expansion will be done, false skips the expansion
        /// </summary>
        public bool ExpansionNeeded
        {
            get { return _expansionNeeded; }
        }

        /// <summary>
        ///  Must the command be run locally, or a remotely. If file transfers between 
        /// client and server are needed this must be marked as true
        /// </summary>
        public bool MustRemainLocal
        {
            get { return _mustRemainLocal; }
        }

        /// <summary>
        /// Always run command
        /// </summary>
        public bool AlwaysRun
        {
            get { return _alwaysRunCommand; }
        }

        /// <summary>
        /// If true errors from the command are suppressed
        /// </summary>
        public bool SquelchErrors
        {
            get { return _squelchErrors; }
        }

        #region Private State
        private readonly string _application;
        private readonly string _arguments;
        private readonly string _name;
        private readonly ReadOnlyCollection<string> _expectedOutputVariables;
        private readonly bool _expansionNeeded;
        private readonly bool _mustRemainLocal;
        private readonly bool _alwaysRunCommand;
        private readonly ExternalOperationType _externalOperationType;
        private readonly bool _squelchErrors;
        #endregion
    }
}
