using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Resources;
using System.Reflection;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

using Melmedex.Rsm.GeneralUtilities;

namespace Melmedex.Rsm.Utilities.Locale
{
    static class AssemblyResolver
    {
        internal static Assembly LoadFromFrameworkFolder(object sender, ResolveEventArgs args)
        {
            string buildConfiguration = "Release";
            string bitness = "Win64";
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                bitness = "Linux64";
            }

            string assemblyName = new AssemblyName(args.Name).Name + ".dll";
            string frameworkFolder = ApplicationConfiguration.LocateTargetFolder(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Framework", 4);

            string assemblyFolder;
            //try with the Localization assembly first.
            assemblyFolder = Path.Combine(frameworkFolder, "Localization", "bin", bitness,
                                              buildConfiguration);

            if (!File.Exists(Path.Combine(assemblyFolder, assemblyName)))
            {
                //we'll now try the bin folder
                assemblyFolder = Path.Combine(frameworkFolder, "bin", bitness);
            }

            string assemblyFullPath = Path.Combine(assemblyFolder, assemblyName);
            if (!File.Exists(assemblyFullPath))
            {
                return null;
            }

            return Assembly.LoadFrom(assemblyFullPath);
        }
    }

    /// <summary>
    /// Provide access to Message Library API.
    /// </summary>
    public static class Message
    {
        static Message()
        {
            AppDomain currentDomain = AppDomain.CurrentDomain;
            currentDomain.AssemblyResolve += AssemblyResolver.LoadFromFrameworkFolder;

            Setup();
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1811")]
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void Setup()
        {
            MisaLix.ExternalLibraryWrapper.Message.InitilizeMessage(
                ApplicationConfiguration.GetMelmedexLocaleEnvironment() ?? "en-us");
            MisaLix.ExternalLibraryWrapper.Message.MarkMissingTranslations
                = ApplicationConfiguration.EnableDevelopmentFunctionality;
        }

        /// <summary>
        /// Sets the language forcefully.\nIdeal to set language through the environment.
        /// </summary>
        /// <param name="newLanguage">The new language.</param>
        public static void SetLanguage(string newLanguage)
        {
            Language = newLanguage;
        }

        /// <summary>
        /// Sets if the missing translations should be marked.
        /// </summary>
        /// <param name="shouldMark">if set to <c>true</c> [should mark].</param>
        public static void SetMarkMissingTranslations(bool shouldMark)
        {
            MarkMissingTranslations = shouldMark;
        }

        /// <summary>
        /// Formats the specified message and sends
        /// the message for translation.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="arguments">The arguments.</param>
        /// <returns></returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1055:UriReturnValuesShouldNotBeStrings")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Format(string message, params object[] arguments)
        {
            return Format(Assembly.GetCallingAssembly(), message, arguments);
        }

        /// <summary>
        /// Formats the specified message and sends
        /// the message from the specified assembly for
        /// translation.
        /// </summary>
        /// <param name="callingAssembly">The calling assembly.</param>
        /// <param name="message">The message.</param>
        /// <param name="arguments">The arguments.</param>
        /// <returns></returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1055:UriReturnValuesShouldNotBeStrings")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Format(Assembly callingAssembly, string message, params object[] arguments)
        {
            return MisaLix.ExternalLibraryWrapper.Message.Format(callingAssembly, message, arguments);
        }

        /// <summary>
        /// Marks the specified message for translation but do not format it.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns></returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1055:UriReturnValuesShouldNotBeStrings")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string MarkAsTranslatable(string message)
        {
            return message;
        }

        /// <summary>
        /// Path of the current translation file.
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string CurrentTranslationFilePath()
        {
            return MisaLix.ExternalLibraryWrapper.Message.CurrentTranslationFilePath(
                Assembly.GetCallingAssembly().GetName().Name);
        }

        /// <summary>
        /// Gets or sets the language.
        /// </summary>
        /// <value>The language.</value>
        static string Language
        {
            get { return MisaLix.ExternalLibraryWrapper.Message.Language; }
            set { MisaLix.ExternalLibraryWrapper.Message.Language = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [mark missing translations].
        /// </summary>
        /// <value>
        /// <c>true</c> if [mark missing translations]; otherwise, <c>false</c>.
        /// </value>
        static bool MarkMissingTranslations
        {
            get { return MisaLix.ExternalLibraryWrapper.Message.MarkMissingTranslations; }
            set { MisaLix.ExternalLibraryWrapper.Message.MarkMissingTranslations = value; }
        }
    }

    /// <summary>
    /// Provides access to system messages that are just format-localized
    /// but not language-localized
    /// </summary>
    [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "Melmedex.Rsm.Utilities.Locale.SystemMessage.Format(System.String,System.Object[])")]
    public static class SystemMessage
    {
        /// <summary>
        /// Formats the string the same way as
        /// <see cref="Melmedex.Rsm.Utilities.Locale.Message"/> formats,
        /// but without help of language localization.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="arguments">The arguments.</param>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        public static string Format(string message, params object[] arguments)
        {
            return string.Format(message, arguments);
        }
    }

    [Serializable]
    public class TranslationFileLoadException : Exception
    {
        public TranslationFileLoadException() { }
        public TranslationFileLoadException(string message) : base(message) { }
        public TranslationFileLoadException(string message, Exception ex) : base(message, ex) { }
        protected TranslationFileLoadException(
            SerializationInfo info,
            StreamingContext context) : base(info, context) { }
    }
}
