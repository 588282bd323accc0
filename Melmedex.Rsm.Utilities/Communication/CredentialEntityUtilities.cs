/*
 * Defines the markers for the credential handshake that Communicator runs before it sends an
 * object. Each marker is a UTF-8 tag followed by one MessageIntent byte. Every getter builds a new
 * list, so callers can append to what it returns without changing what later reads get.
 */
using System.Collections.Generic;
using System.Text;

namespace Melmedex.Rsm.Utilities.Communication
{
    public class CredentialEntityUtilities
    {
        public static List<byte> RequestForAuthentication
        {
            get { return new List<byte>(Encoding.UTF8.GetBytes("<<<AUTHREQUEST>>>")) { (byte)MessageIntent.AuthenticationRequest }; }
        }

        public static List<byte> RequestForSymmetricKey
        {
            get { return new List<byte>(Encoding.UTF8.GetBytes("<<<AUTHREQUESTKEY>>>")) { (byte)MessageIntent.AuthenticationKeyRequest }; }
        }

        public static List<byte> SymmetricKeyReturn
        {
            get { return new List<byte>(Encoding.UTF8.GetBytes("<<<AUTHKEYRETURN>>>")) { (byte)MessageIntent.AuthenticationKeyReturn }; }
        }

        public static List<byte> SymmetricKeyAccepted
        {
            get { return new List<byte>(Encoding.UTF8.GetBytes("<<<AUTHFINISHED>>>")) { (byte)MessageIntent.AuthenticationFinished }; }
        }
    }
}
