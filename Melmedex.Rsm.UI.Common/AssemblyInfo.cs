using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Melmedex.Rsm.UI.Core")]
[assembly: InternalsVisibleTo("Melmedex.Rsm.Tests")]
