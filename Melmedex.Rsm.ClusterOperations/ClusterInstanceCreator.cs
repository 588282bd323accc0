/*
 * Defines the factory signature that builds an ICluster from a keyword, a configuration directory,
 * named variable values and the two top-level command callback interfaces.
 */
using System.Collections.Generic;
using Melmedex.Rsm.ClusterIntegration;
using Melmedex.Rsm.ClusterIntegration.TopLevel;
using Melmedex.Rsm.ClusterIntegration.Variables;

namespace Melmedex.Rsm.ClusterOperations
{
    public delegate ICluster ClusterInstanceCreator(string keyword,
        string configurationDirectory, IDictionary<string, VariableValue> variables,
        ITopLevelCommandCallbacks callbacks,
        ITopLevelCommandErrorNotificationCallbacks errorNotificationCallbacks);
} // ClusterInstanceCreator namespace
