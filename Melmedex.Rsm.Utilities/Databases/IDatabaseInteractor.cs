/*
 * A file-backed store, named by FileName, with Load and Save.
 */
namespace Melmedex.Rsm.Utilities.Databases
{
    public interface IDatabaseInteractor
    {
        string FileName { get; }

        void Load();

        void Save();
    }
}
