/*
 * Base for data objects that serialize themselves to JSON through Serializer, either plain or
 * obscured.
 */
using Melmedex.Rsm.Web.Core;

namespace Melmedex.Rsm.Web.Data
{
    public abstract class AbstractSerializableData : ISerializableData
    {

        /// <summary>
        /// Always unobscured, whatever EnableObscuring says, and covers the runtime type's public
        /// properties; Serialize() returns the same text.
        /// </summary>
        public override string ToString()
        {
            return Serializer.Serialize(this, false);
        }

        public string Serialize()
        {
            return ToString();
        }

        public string Serialize(bool obscure)
        {
            return Serializer.Serialize(this, obscure);
        }

        public string Serialize(Melmedex.Rsm.GeneralUtilities.Strings.ObscureMethod obscureMethod)
        {
            return Serializer.Serialize(this, obscureMethod);
        }
    }
    
}
