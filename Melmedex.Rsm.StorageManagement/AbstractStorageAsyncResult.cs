namespace Melmedex.Rsm.StorageManagement
{
    using System.Collections.Generic;

    using Melmedex.Rsm.ManagementUtilities;

    using ConfigurationManager = Melmedex.Rsm.ManagementUtilities.ConfigurationManager;
    using Melmedex.Rsm.ManagementUtilities.History;
    using Melmedex.Rsm.StorageManagement.Factories;
    using Melmedex.Rsm.Utilities;

    using ClusterConfiguration = Melmedex.Rsm.ManagementUtilities.ClusterConfiguration;
    using Queue = Melmedex.Rsm.ManagementUtilities.Queue;

    /// <summary>
    /// Base class for all management (job/workgroup) storage history classes
    /// </summary>
    /// <typeparam name="TResult">A type of condensed result that will be returned from TaskOperation.</typeparam>
    internal abstract class AbstractStorageAsyncResult<TResult> : AbstractAsyncResult<TResult>
    {
        protected AbstractStorageAsyncResult(Id id,
            string configurationDirectory,
            IHistoryManager historyManager,
            IStorageManagementFactory storageManagementFactory)
        {
            StorageId = id;
            ConfigurationDirectory = configurationDirectory;
            StorageManagementFactory = storageManagementFactory;
            HistoryManager = historyManager;
        }

        internal Id StorageId { get; private set; }

        internal string ConfigurationDirectory { get; private set; }

        protected IHistoryManager HistoryManager { get; private set; }

        protected IStorageManagementFactory StorageManagementFactory { get; private set; }

        protected sealed override TResult TaskOperation()
        {
            try
            {
                // Derived work runs here so that SetComplete in the finally always runs, even when
                // the operation throws.
                return DoTaskOperation();
            }
            finally
            {
                SetComplete();
            }
        }

        /// <summary>
        /// Derived classes have to implement this 
        /// This is needed to ensure SetComplete is always called even if derived class does a return
        /// from within the callback
        /// </summary>
        /// <returns></returns>
        protected abstract TResult DoTaskOperation();
    }
}
