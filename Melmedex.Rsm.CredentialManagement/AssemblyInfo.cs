using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Melmedex.Rsm.Client")]
[assembly: InternalsVisibleTo("Melmedex.Rsm.Web")]
[assembly: InternalsVisibleTo("Melmedex.Rsm.JobManagement")]
[assembly: InternalsVisibleTo("Melmedex.Rsm.PortalHpc")]
[assembly: InternalsVisibleTo("Melmedex.Rsm.Tests")]
