namespace Melmedex.Rsm.Utilities
{
    public enum ClusterType
    {
        NONE,
        LSF,
        PBS,
        TORQUE,
        SGE,
        MSCC,
        CUSTOM,
        ARC,
        PORTAL,
        A365,
        XMLRPC,
        XmlRpcCloud,
        Azure,
        Undefined,
        Null,
        // Cloud cluster types that only the console's create command names.
        EKS,
        ABS,

        // Cluster types that the configuration UI names (kept apart from the values above).
        PbsCommercial = Null + 16,
        Plugin,
        Ssh,
        Slurm,

        // Mixed-case names used by callers; each is the same type as its upper-case name.
        None = NONE,
        Custom = CUSTOM,
        Portal = PORTAL,
        XmlRpc = XMLRPC
    }
}
