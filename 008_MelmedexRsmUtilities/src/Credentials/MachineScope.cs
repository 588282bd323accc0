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

        AllMachines
    }
}
