using Melmedex.Rsm.Client.Core.Data.Runtime;
using System;

namespace Melmedex.Rsm.Client.Core.Data.Runtime
{
    /// <summary>
    /// <para>
    /// <strong>Note:</strong> This is an abstract class which is partially or completely undefined. It is
    /// created so that an extender may override it and create new methods. If a null, empty or undefined
    /// method is called, an exception will occur.
    /// </para>
    /// <para>
    /// This is an abstraction of job information for a particular job type.
    /// </para>
    /// </summary>
    public abstract class AbstractJobInformation : IJobInformation
    {
        /// <summary>
        /// This returns the directory from where the job is located on the client.
        /// 
        /// <para>
        /// <strong>Note:</strong> This is an abstract class which is partially or completely undefined. It is
        /// created so that an extender may override it and create new methods. If a null, empty or undefined
        /// method is called, an exception will occur.
        /// </para>
        /// </summary>
        /// <returns>The client directory from where the job resides.</returns>
        public virtual string ClientDirectory
        {
            // This throws unless an override supplies a value.
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Unique ID for the job.
        /// 
        /// <para>
        /// <strong>Note:</strong> This is an abstract class which is partially or completely undefined. It is
        /// created so that an extender may override it and create new methods. If a null, empty or undefined
        /// method is called, an exception will occur.
        /// </para>
        /// </summary>
        public virtual IPersistableId Id
        {
            // This throws unless overridden.
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// If the job is submitted through a cluster, this is the configuration name.
        /// 
        /// <para>
        /// <strong>Note:</strong> This is an abstract class which is partially or completely undefined. It is
        /// created so that an extender may override it and create new methods. If a null, empty or undefined
        /// method is called, an exception will occur.
        /// </para>
        /// </summary>
        /// <returns>Cluster configuration name.</returns>
        public virtual string ClusterConfiguration
        {
            // This throws unless overridden.
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// If the job is submitted through a cluster this is the cluster job queue.
        /// 
        /// <para>
        /// <strong>Note:</strong> This is an abstract class which is partially or completely undefined. It is
        /// created so that an extender may override it and create new methods. If a null, empty or undefined
        /// method is called, an exception will occur.
        /// </para>
        /// </summary>
        /// <returns>Cluster job queue name.</returns>
        public virtual string ClusterQueue
        {
            // This throws unless overridden.
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// If the job is submitted through a cluster this is the cluster job identifier.
        /// 
        /// <para>
        /// <strong>Note:</strong> This is an abstract class which is partially or completely undefined. It is
        /// created so that an extender may override it and create new methods. If a null, empty or undefined
        /// method is called, an exception will occur.
        /// </para>
        /// </summary>
        /// <returns>Cluster job queue ID.</returns>
        public virtual string ClusterJobId
        {
            // This throws unless overridden.
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Name, such as a human readable label, for the job.
        /// 
        /// <para>
        /// <strong>Note:</strong> This is an abstract class which is partially or completely undefined. It is
        /// created so that an extender may override it and create new methods. If a null, empty or undefined
        /// method is called, an exception will occur.
        /// </para>
        /// </summary>
        /// <returns>The human-readable label name, such as title, for the job.</returns>
        public virtual string Name
        {
            // This throws unless overridden.
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// User who submitted the job.
        /// 
        /// <para>
        /// <strong>Note:</strong> This is an abstract class which is partially or completely undefined. It is
        /// created so that an extender may override it and create new methods. If a null, empty or undefined
        /// method is called, an exception will occur.
        /// </para>
        /// </summary>
        /// <returns>Identity of who submitted the job.</returns>
        public virtual string Owner
        {
            // This throws unless overridden.
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// User defined job queue on the RSM server the job is submitted to. Jobs submitted to the same
        /// queue uses the cluster behavior based on queue priority and other factors.
        /// 
        /// <para>
        /// <strong>Note:</strong> This is an abstract class which is partially or completely undefined. It is
        /// created so that an extender may override it and create new methods. If a null, empty or undefined
        /// method is called, an exception will occur.
        /// </para>
        /// </summary>
        /// <returns>The job queue name.</returns>
        public virtual string Queue
        {
            // This throws unless overridden.
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Time the job was submitted from the RSM client.
        /// 
        /// <para>
        /// <strong>Note:</strong> This is an abstract class which is partially or completely undefined. It is
        /// created so that an extender may override it and create new methods. If a null, empty or undefined
        /// method is called, an exception will occur.
        /// </para>
        /// </summary>
        /// <returns>The time the job was submitted from the RSM client.</returns>
        public virtual DateTime SubmitTime
        {
            // This throws unless overridden. There is no default time such as MinValue.
            get { throw new NotSupportedException(); }
        }
    }
}
