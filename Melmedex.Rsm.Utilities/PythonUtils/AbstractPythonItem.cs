/*
 * Base for XML-serialized items that always use the top-level tag "data"; subclasses supply a type
 * attribute value, which the two checks compare with "dictionary" and "list".
 */
namespace Melmedex.Rsm.Utilities.PythonUtils
{
    public abstract class AbstractPythonItem : AbstractXmlSerializer
    {
        public const string TypeAttributeName = "type";
        public const string ValueElementName = "value";
        public abstract string TypeAttributeValue();
        /// <summary>
        /// Sealed, so every subclass serializes under the same tag that PythonItemXmlTag exposes.
        /// </summary>
        protected sealed override string TopLevelXmlTag
        {
            get { return "data"; }
        }

        public string PythonItemXmlTag
        {
            get { return TopLevelXmlTag; }
        }

        public bool IsPythonDictionary()
        {
            return TypeAttributeValue() == "dictionary";
        }

        public bool IsPythonList()
        {
            return TypeAttributeValue() == "list";
        }
    }
}
