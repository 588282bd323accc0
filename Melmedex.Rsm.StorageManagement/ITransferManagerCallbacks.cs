/*
 * Declares a callback delegate that takes one integer id and returns nothing.
 */
namespace Melmedex.Rsm.StorageManagement
{
    public delegate void ThreadDoneCallback(int id);
}
