using System.Runtime.CompilerServices;

// The XML-RPC services of the web part use the job ids' internal ids and the configuration
// manager's single-configuration save.
[assembly: InternalsVisibleTo("Melmedex.Rsm.Web")]
