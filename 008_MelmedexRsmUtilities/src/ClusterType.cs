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
        XMLRPC
    }
}
