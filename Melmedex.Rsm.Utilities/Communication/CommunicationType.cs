/*
 * Kinds of communication, each a separate bit: secure, normal and incomplete.
 */
namespace Melmedex.Rsm.Utilities.Communication
{
    public enum CommunicationType
    {
        Secure = 0x01,
        Normal = 0x02,
        Incomplete = 0x04,
    }
}
