using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Melmedex.Rsm.Web")]
[assembly: InternalsVisibleTo("Melmedex.Rsm.Tests")]
