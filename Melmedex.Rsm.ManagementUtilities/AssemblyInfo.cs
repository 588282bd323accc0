using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Melmedex.Rsm.JobManagement")]
[assembly: InternalsVisibleTo("Melmedex.Rsm.StorageManagement")]
[assembly: InternalsVisibleTo("Melmedex.Rsm.Web")]
[assembly: InternalsVisibleTo("Melmedex.Rsm.Tests")]
