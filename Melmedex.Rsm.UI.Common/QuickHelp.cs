using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.XPath;
using Melmedex.UI.Toolkit;
using Melmedex.UI.Toolkit.Drawing;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.UI.Common
{
	public static class QuickHelp
	{
		#region GetTextDeleagate

		/// <summary>
		/// Delegate used to retrieve help text through late binding
		/// </summary>
		public delegate string GetTextDelegate(object sender);

		#endregion GetTextDeleagate

		#region Properties

		/// <summary>
		/// A default when no help text could be found
		/// </summary>
		public static string HelpNotAvailable
		{
			// The localized text is built on first use and then cached, so a later change of
			// locale is not picked up.
			get
			{
				if (_helpNotAvailable == null)
				{
					_helpNotAvailable = Message.Format("Help not available for this section.");
				}

				return _helpNotAvailable;
			}
		}

		#endregion Properties

		#region Public instance methods

		/// <summary>
		/// Show this help text anchored to the given control
		/// </summary>
		public static void Show(string helpText, Control anchorControl)
		{
			if (anchorControl != null)
			{
				Point pt = anchorControl.Bounds.CenterPoint;
				Show(helpText, anchorControl, pt);
			}
		}

		/// <summary>
		/// Show this help text anchored to the given control and location
		/// </summary>
		public static void Show(string helpText, Control anchorControl, Point pt)
		{
			Show(helpText, anchorControl, pt, null);
		}

		/// <summary>
		/// Show this help text anchored to the given control and location
		/// </summary>
		public static void Show(string helpText, Control anchorControl, Point pt, WhatsThisLinkClickedEventDelegate linkClickedDelegate)
		{
			// Null or empty text shows no popup at all. A new popup object is created for each
			// call.
			if (!string.IsNullOrEmpty(helpText))
			{
				WhatsThis whatsThis = new WhatsThis();
				if (linkClickedDelegate != null)
				{
					whatsThis.LinkClicked += linkClickedDelegate;
                }
                whatsThis.Show(ToHtmlHelpText(helpText), anchorControl, pt);
            }
        }

        /// <summary>
        /// Form the help string for construction of a help id
        /// </summary>
        public static string FormHelpId(string quickHelpSection)
		{
            return QuickHelpIdPrefix + quickHelpSection;
        }

        /// <summary>
        /// Determine if the string is a help id
        /// </summary>
        public static bool IsHelpId(string quickHelpStr)
        {
            // Help ids are plain strings prefixed with "qh:", for example "qh:jobs" refers to the
            // section "jobs".
            return quickHelpStr != null && quickHelpStr.StartsWith(QuickHelpIdPrefix);
        }

        public static string GetHelpText(string helpId)
        {
            return GetHelpText(helpId, true);
        }

        /// <summary>
        /// Get help text associated with a help id, or the help id itself
        /// </summary>
        /// <param name="allowHelpIdOnly">set to true to return null when not found as pure text</param>
        public static string GetHelpText(string helpIdOrText, bool allowHelpIdOnly)
        {
            if (helpIdOrText == UnknownSection)
            {
                return HelpNotAvailable;
            }
            if (IsHelpId(helpIdOrText))
            {
                return GetQuickHelpMessage(helpIdOrText.Substring(QuickHelpIdPrefix.Length));
            }
            return allowHelpIdOnly ? null : helpIdOrText;
        }

        /// <summary>
        /// Get help message associated with a help section id
        /// </summary>
        public static string GetQuickHelpMessage(string quickHelpSection)
        {
            return quickHelpSection == UnknownSection ? HelpNotAvailable :
            	GetQuickHelpMessage(quickHelpSection, null);
        }

        /// <summary>
        /// Retrieves image insert for quick help rendering
        /// </summary>
        public static string GetImageInsert(string imageName, bool center = true)
        {
            Image image = SingleInstance.GetImage(imageName);
            if (image != null)
            {
                string imageFileName = SingleInstance.GetImageFile(imageName);
                if (File.Exists(imageFileName))
                {
	                string html = "<div><img src=\"{0}\" height=\"{1}\" width=\"{2}\"></div>";
	                if (center)
	                {
	                	html = "<center>" + html + "</center>";
                	}
                    Size imageSize = image.Size;
                    return string.Format(html,
                        imageFileName, imageSize.Height, imageSize.Width);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Unlike the method above, this one only checks that the file name is not null, not that
        /// the file exists. Without an image it falls back to the bare text.
        /// </summary>
        public static string GetImagePlusTextInsert(string imageName, string text)
        {
            Image image = SingleInstance.GetImage(imageName);
            if (image != null)
            {
                string imageFileName = SingleInstance.GetImageFile(imageName);
                if (imageFileName != null)
                {
                    Size imageSize = image.Size;
                    return string.Format("<div><img src=\"{0}\" height=\"{1}\" width=\"{2}\">{3}</div>",
                        imageFileName, imageSize.Height, imageSize.Width, text ?? "");
                }
            }

            return text ?? string.Empty;
        }

        /// <summary>
        /// Retrieves URL insert for quick help rendering
        /// </summary>
        /// <param name="urlRef">url to immediately go to</param>
        /// <param name="urlText">text rendered as URL</param>
        public static string GetUrlInsert(string urlRef, string urlText)
        {
            const string tmpl = "<a href=\"{0}\">{1}</a>";
            return string.Format(tmpl, urlRef, urlText);
        }

        public static string FormUrlRequest(string specialRequest)
        {
            return QuickHelpUrlPrefix + specialRequest;
        }

        public static string ExtractUrlSpecialRequest(string urlSpecialRequest)
        {
            if (string.IsNullOrEmpty(urlSpecialRequest) ||
                !urlSpecialRequest.StartsWith(QuickHelpUrlPrefix))
            {
                return null;
            }

            return urlSpecialRequest.Substring(QuickHelpUrlPrefix.Length);
        }

        /// <summary>
        /// Method used to create paragraph help
        /// </summary>
        /// <param name="paragraphTitles">paragraph titles</param>
        /// <param name="paragraphContents">paragraph content</param>
        /// <param name="numParagraphs">number of paragraphs;
        /// this many elements are assumed to be defined in both paragraphTitles and paragraphContents lists</param>
        public static string CreateHelpParagraphs(string[] paragraphTitles, string[] paragraphContents, int numParagraphs)
        {
            string paragraphHelpStr = "";
            for (int i = 0; i < numParagraphs; i++)
            {
                paragraphHelpStr += CreateHelpParagraph(paragraphTitles[i], paragraphContents[i]);
            }

            return paragraphHelpStr;
        }

        public static string CreateHelpParagraph(string paragraphTitle, string paragraphContent)
        {
            string paragraphHelpStr = "<p>";
            // A blank title is left out, so the paragraph holds only its content.
            if (!string.IsNullOrWhiteSpace(paragraphTitle))
            {
                paragraphHelpStr += "<b>" + paragraphTitle + "</b><BR>";
            }
            paragraphHelpStr += paragraphContent;
            paragraphHelpStr += "</p>";

            return paragraphHelpStr;
        }

        /// <summary>
        /// Method used to create ordered or unordered list help
        /// </summary>
        /// <param name="items">list items</param>
        /// <param name="ordered">defines if list is ordered (numbered) or unordered</param>
    	public static string CreateHtmlList(string[] items, bool ordered = false)
        {
            string listType = ordered ? "ol" : "ul";

            return "<" + listType + ">" +
            	CreateListItems(items) +
            	"</" + listType + ">";
        }

        public static string CreateListItems(string[] items)
        {
            // A null items array throws. An empty array gives just the list tags with nothing
            // inside.
            return items.Aggregate("", (current, item) => current + ("<li>" + item + "</li>"));
        }

        /// <summary>
        /// Runs only once, even when the file is missing, because the flag is set before the file
        /// check. The help file path is config/Language/&lt;locale&gt;/rsm_quickhelp.xml.
        /// </summary>
        internal static void Load()
        {
            if (_quickHelpLoaded)
            {
                return;
            }

            _quickHelpLoaded = true;
            string configDir = ApplicationConfiguration.RsmConfigDirectoryPath;
            string language = ApplicationConfiguration.GetMelmedexLocaleEnvironment();
            string quickHelpXmlFile = Path.Combine(configDir, "Language", language, "rsm_quickhelp.xml");
            if (File.Exists(quickHelpXmlFile))
            {
                _quickHelpXPathDoc = new XPathDocument(quickHelpXmlFile);
            }
        }

        /// <summary>
        /// A section id that is not found is looked up again as "rsm_nohelp", with sectionNotFound
        /// holding the original id. The non-null value stops a second fallback, so the lookup
        /// cannot recurse forever. The fallback markup is a format string whose {0} receives the
        /// missing id in brackets.
        /// </summary>
        private static string GetQuickHelpMessage(string helpId, string sectionNotFound)
        {
            if (_quickHelpXPathDoc == null || helpId == null)
            {
                return string.Empty;
            }

             XPathNavigator navigator = _quickHelpXPathDoc.CreateNavigator();

            // The help id is placed inside the XPath as is, so an id containing a quote breaks the
            // query.
            string xPathString = string.Format("/book[@id='rsm_quickhelp']/*/section[@id='{0}']", helpId);

            XPathNodeIterator iter = navigator.Select(xPathString);
            if (!iter.MoveNext())
            {
                if (sectionNotFound == null)
                {
                    string markup = GetQuickHelpMessage("rsm_nohelp", helpId);
                    if ( !string.IsNullOrEmpty(markup) )
                    {
                        string sectionMarkup = (helpId != UnknownSection) ? "<BR>"+"[ "+helpId+" ]" : "";
                        return string.Format(markup, sectionMarkup);
                    }
                }
                return string.Empty;
            }

           	// Value joins the text of all descendants of the first matching section.
           	return iter.Current.Value;
		}

        private static string ToHtmlHelpText(string helpText)
        {
            if (string.IsNullOrEmpty(helpText))
            {
                return null;
            }

            return GetHtmlBodyFontStart() + helpText + "</body>";
        }

        /// <summary>
        /// The default label font is captured once and cached. InvariantCulture keeps the decimal
        /// point in the size, for example "8.25pt", on locales that use a comma.
        /// </summary>
        private static string GetHtmlBodyFontStart()
        {
            if (_htmlBodyFontStart == null)
            {
                Label label = new Label();
                Font font = label.Font;
                string family = font.FamilyName;
                float pointSize = font.PointSize;
                string fontInfo = string.Format(CultureInfo.InvariantCulture, "font-family:{0};font-size:{1}pt;", family, pointSize);
                _htmlBodyFontStart = string.Format("<body style=\"{0}\">", fontInfo);
            }

            return _htmlBodyFontStart;
        }

        #endregion PublicInstanceMethods

        #region Private instance attributes

        /// <summary>
        /// A help id is a quick help section prefixed with this
        /// </summary>
        private const string QuickHelpIdPrefix = "qh:";

        /// <summary>
        /// Links that start with this prefix carry special requests, for example "ur:close".
        /// </summary>
        private const string QuickHelpUrlPrefix = "ur:";

        private static XPathDocument _quickHelpXPathDoc;

        private static bool _quickHelpLoaded = false;

        /// <summary>
        /// section used for formatting generic help
        /// </summary>
        public const string ArbitraryInsert = "rsm_arbitrary_insert";

        /// <summary>
        /// generic help formatting section
        /// </summary>
        public const string GenericInsert = "generic_insert";

        /// <summary>
        /// Default help section when none have been provided
        /// </summary>
        public const string UnknownSection = "unknown_section";

        /// <summary>
        /// Special link embedded in quick help indicating user has requested to close the tooltip
        /// </summary>
        public const string CloseRequest = "close";

        private static string _helpNotAvailable;

        /// <summary>
        /// cached html body start tag carrying the default label font
        /// </summary>
        private static string _htmlBodyFontStart;
        #endregion PrivateInstanceAttributes
    }
}
