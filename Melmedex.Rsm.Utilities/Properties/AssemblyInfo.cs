using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Melmedex.Rsm.CredentialManagement")]
[assembly: InternalsVisibleTo("Melmedex.Rsm.UPUtilities")]
[assembly: InternalsVisibleTo("Melmedex.Rsm.ManagementUtilities")]
[assembly: InternalsVisibleTo("Melmedex.Rsm.Arc.Core")]
