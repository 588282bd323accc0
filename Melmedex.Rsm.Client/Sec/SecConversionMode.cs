namespace Melmedex.Rsm.Client.Sec
{
    /// <summary>
    /// Which jobs are turned into jobs run by the solver execution controller (setting "SecConversionMode").
    /// </summary>
    public enum SecConversionMode
    {
        None,
        Local,
        ForceAll
    }
}
