/*
 * Lets an implementing object render itself as one string.
 */
namespace Melmedex.Rsm.Web.Data
{
    public interface ISerializableData
    {
        string Serialize();
    }
}
