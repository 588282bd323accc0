/*
 * Two job-type behaviors that inherit every default from GenericBehaviors. The servo variant
 * throws NotSupportedException from its constructor, so choosing it fails before any cluster
 * operation can run.
 */
using System;
using System.Collections.Generic;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.ClusterOperations.Behaviors
{
    class EkmBehaviors : GenericBehaviors
    {
        public EkmBehaviors(IClusterOperationsLogger logger, string workingDirectory, ClusterType cluster, IEnumerable<string> inputFiles)
            : base(logger, workingDirectory, cluster, inputFiles)
        {
        }
    }

    class EkmServoBehaviors : GenericBehaviors
    {
        public EkmServoBehaviors(IClusterOperationsLogger logger, string workingDirectory, ClusterType cluster, IEnumerable<string> inputFiles)
            : base(logger, workingDirectory, cluster, inputFiles)
        {
            // The base constructor has already stored its arguments, but because of the throw no
            // instance ever reaches the caller.
            throw new NotSupportedException(Melmedex.Rsm.Utilities.Locale.Message.Format("Should Not run EKM Servo job on new Architecture"));
        }
    }
}
