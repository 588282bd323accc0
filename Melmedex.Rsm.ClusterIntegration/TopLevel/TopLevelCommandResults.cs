/*
 * Records the outcome of a top-level command: the primary operation's result, the results of the
 * operations run before and after it, and the final variable values of each scope. The constructor
 * copies the incoming sequences and dictionaries into its own collections, so later changes to the
 * caller's objects do not show here. The stopped flag is worked out once in the constructor from
 * all three result sets, while the failure flag is passed in, and success needs neither to be set.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Melmedex.Rsm.ClusterIntegration.ExternalOperations;

namespace Melmedex.Rsm.ClusterIntegration.TopLevel
{
	/// <summary>
	/// Contains information about the result of running a command in the ClusterIntegration engine.
	/// </summary>
	internal class TopLevelCommandResults : ITopLevelCommandResults
	{
		// Fields
		private readonly IExternalOperationResults m_primaryCommandResults;
		private readonly ReadOnlyCollection<IExternalOperationResults> m_preOperationResults;
		private readonly ReadOnlyCollection<IExternalOperationResults> m_postOperationResults;
		private readonly IDictionary<string, string> m_finalPrimaryVariables;
		private readonly IDictionary<string, string> m_finalPreAndPostVariables;
		private readonly bool m_wasStopped;
		private readonly bool m_failureOccurred;

		// Methods
		internal TopLevelCommandResults(IExternalOperationResults primaryCommandResults, IEnumerable<IExternalOperationResults> preOperationResults,
			IEnumerable<IExternalOperationResults> postOperationResults, IDictionary<string, string> finalPrimaryVariables,
			IDictionary<string, string> finalPreAndPostVariables, bool failureOccurred)
		{
			m_primaryCommandResults = primaryCommandResults;
			// Copying into a new list reads the sequence once, and the read-only wrapper means the
			// collection exposed through the property cannot be changed.
			m_preOperationResults = (new List<IExternalOperationResults>(preOperationResults)).AsReadOnly();
			m_postOperationResults = (new List<IExternalOperationResults>(postOperationResults)).AsReadOnly();

			// The variable dictionaries are copied, so entries the caller adds or removes
			// afterwards are not reflected.
			m_finalPrimaryVariables = new Dictionary<string, string>(finalPrimaryVariables);
			m_finalPreAndPostVariables = new Dictionary<string, string>(finalPreAndPostVariables);

			// The copied collections are passed rather than the arguments, so a lazily evaluated
			// pre or post sequence is not enumerated a second time.
			m_wasStopped = DetermineIfStopped(primaryCommandResults, m_preOperationResults, m_postOperationResults);
			m_failureOccurred = failureOccurred;
		}

		/// <summary>
		/// With no pre or post operations and empty variable sets, stopped depends only on whether
		/// the primary was killed or never started, and failure comes straight from its Failed
		/// flag.
		/// </summary>
		internal TopLevelCommandResults(IExternalOperationResults primaryCommandResults)
			: this(
				primaryCommandResults, new List<IExternalOperationResults>(), new List<IExternalOperationResults>(), new Dictionary<string, string>(),
				new Dictionary<string, string>(), primaryCommandResults.Failed)
		{
		}

		// Properties
		public bool WasStopped
		{
			get
			{
				return m_wasStopped;
			}
		}

		public bool FailureOccurred
		{
			get
			{
				return m_failureOccurred;
			}
		}

		public bool RanToSuccessfulCompletion
		{
			get
			{
				// Both operands are plain field reads, so the non-short-circuit & gives the same
				// result as &&; for example, a primary that was killed but did not fail still
				// yields false.
				return !WasStopped & !FailureOccurred;
			}
		}

		/// <summary>
		/// Checks the pre-operations, then the primary, then the post-operations, returning true at
		/// the first one killed or never started; an empty collection adds nothing. Example:
		/// pre-operations all ran, primary WasStarted is false, so true is returned without reading
		/// the post-operations.
		/// </summary>
		internal static bool DetermineIfStopped(IExternalOperationResults primaryResults, IEnumerable<IExternalOperationResults> preResults,
			IEnumerable<IExternalOperationResults> postResults)
		{
			if (WasOperationCollectionKilledOrNotRan(preResults))
			{
				return true;
			}

			if (WasOperationKilledOrNotRan(primaryResults))
			{
				return true;
			}

			if (WasOperationCollectionKilledOrNotRan(postResults))
			{
				return true;
			}

			return false;
		}

		public IExternalOperationResults PrimaryCommandResults
		{
			get { return m_primaryCommandResults; }
		}

		public IEnumerable<IExternalOperationResults> PreOperationResults
		{
			get { return m_preOperationResults; }
		}

		public IEnumerable<IExternalOperationResults> PostOperationResults
		{
			get { return m_postOperationResults; }
		}

		public IDictionary<string, string> FinalPrimaryVariables
		{
			get { return m_finalPrimaryVariables; }
		}

		public IDictionary<string, string> FinalPreAndPostVariables
		{
			get { return m_finalPreAndPostVariables; }
		}

		private static bool WasOperationCollectionKilledOrNotRan(IEnumerable<IExternalOperationResults> operationResultCollection)
		{
			foreach (IExternalOperationResults currentResults in operationResultCollection)
			{
				if (WasOperationKilledOrNotRan(currentResults))
				{
					return true;
				}
			}

			return false;
		}

		private static bool WasOperationKilledOrNotRan(IExternalOperationResults operationResults)
		{
			// An operation that never started counts the same as one that was killed.
			return operationResults.WasKilled || !operationResults.WasStarted;
		}
	}
}
