using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Melmedex.Rsm.Tests")]
