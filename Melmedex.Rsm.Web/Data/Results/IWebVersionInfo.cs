/*
 * Wraps the version value that GetRsmVersion returns from a portal.
 */
using System;

namespace Melmedex.Rsm.Web.Data.Results
{
    public interface IWebVersionInfo
    {
        Version Version { get; }
    }
}
