using System.Xml.Linq;

namespace Melmedex.Rsm.Client.CommandsXml
{

    /// <summary>
    /// Class for redirecting standard output to a file.
    /// </summary>
    public class Redirect
    {
        private readonly WriteMode writeMode;
        private readonly string fileName;


        /// <summary>
        /// fileName is not checked; a null file name makes Equals and GetHashCode throw.
        /// </summary>
        public Redirect(WriteMode writeMode, string fileName)
        {
            this.writeMode = writeMode;
            this.fileName = fileName;
        }

        /// <summary>
        /// Gets a Redirect object for no redirect
        /// </summary>
        public static Redirect NoRedirect
        {
            // A new instance is returned on each call; compare it with Equals, not by reference.
            get { return new Redirect(WriteMode.NoRedirect, string.Empty); }
        }


        /// <summary>
        /// Gets the write mode <see cref="WriteMode"/>
        /// </summary>
        public WriteMode WriteMode
        {
            get { return writeMode; }
        }

        /// <summary>
        /// Gets the redirect file name
        /// </summary>
        public string FileName
        {
            get { return fileName; }
        }

        /// <summary>
        /// Determines whether the specified object is equal to the current Redirect.
        /// </summary>
        /// <param name="obj">The object to compare with the current Redirect.</param>
        /// <returns>
        /// 	<c>true</c> if the specified object is equal to the current Redirect; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            var redirect = obj as Redirect;
            if (redirect == null)
                return false;

            if (!redirect.FileName.Equals(this.FileName, System.StringComparison.Ordinal))
                return false;

            if (redirect.WriteMode != this.WriteMode)
                return false;

            return true;
        }

        /// <summary>
        /// Serves as a hash function for a particular type. 
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object"/>.
        /// </returns>
        /// <filterpriority>2</filterpriority>
        public override int GetHashCode()
        {
            // Uses the same two fields that Equals compares, so equal redirects hash alike.
            return FileName.GetHashCode() + WriteMode.GetHashCode();
        }

        internal XElement ToXElement()
        {
            XElement retVal = null;
            
            // NoRedirect returns null, which XElement ignores when the result is added as content,
            // so no redirect element is written.
            if (WriteMode != WriteMode.NoRedirect)
            {
                bool isappend = WriteMode == WriteMode.Append;
                // bool.ToString gives "True" or "False" with a capital first letter, and that
                // exact text goes into the append attribute.
                var isappendText = isappend.ToString();
             
                retVal = new XElement("redirect", new XAttribute("append", isappendText), FileName);
            }

            return retVal;
        }
    }
}
