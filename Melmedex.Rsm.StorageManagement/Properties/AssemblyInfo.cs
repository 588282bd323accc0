using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Melmedex.Rsm.JobManagement")]
[assembly: InternalsVisibleTo("Melmedex.Rsm.Tests")]
[assembly: InternalsVisibleTo("Melmedex.Rsm.Client")]
