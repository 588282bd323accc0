namespace Melmedex.Rsm.Client.Core.Data.Runtime
{
    /// <summary>
    /// A persistable id that tells which client architecture made it.
    /// </summary>
    internal interface IPersistableIdInternal : IPersistableId
    {
        ClientArchitecture Architecture { get; }
    }
}
