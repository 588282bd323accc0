namespace Melmedex.Rsm.Utilities.Credentials
{
    /// <summary>
    /// How widely one stored password applies.
    /// </summary>
    public enum MachineScope
    {
        SingleMachine,

        AllWindowsMachines,

        AllLinuxMachines,

        AllMachines,

        // For an entry that carries no usable password, such as a job only loaded on this node.
        NotApplicable
    }
}
