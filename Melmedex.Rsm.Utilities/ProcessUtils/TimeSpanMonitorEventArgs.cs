/*
 * Event data that carries a command, a monitor name, a time period and the AsyncProcessRunner
 * involved. The constructor sets all four, and the class exposes them only through read-only
 * properties.
 */
using System;

namespace Melmedex.Rsm.Utilities.ProcessUtils;

public class TimeSpanMonitorEventArgs : EventArgs
{
    private string command;
    private string monitorName;

    private TimeSpan timePeriod;

    private AsyncProcessRunner apr;

    public TimeSpanMonitorEventArgs(string command, string monitorName, TimeSpan timePeriod, AsyncProcessRunner apr)
    {
        this.command = command;
        this.monitorName = monitorName;
        this.timePeriod = timePeriod;
        this.apr = apr;
    }

    public AsyncProcessRunner Apr => apr;

    public string Command => command;

    public string MonitorName => monitorName;

    public TimeSpan TimePeriod => timePeriod;
}
