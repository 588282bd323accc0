/*
 * Byte codes for the steps of an authentication exchange, from request to finish.
 */
namespace Melmedex.Rsm.Utilities.Communication
{
    public enum MessageIntent : byte
    {
        AuthenticationRequest = 0x01,
        AuthenticationKeyRequest = 0x02,
        AuthenticationKeyReturn = 0x03,
        AuthenticationFinished = 0x04
    }
}
