/*
 * Makes sure each module name and each module-set name is read at most once per process, with one
 * lock serialising every load. A name is recorded before its read starts, so a read that fails is
 * not retried on later calls. Failures are wrapped in TranslationFileLoadException, whose message
 * is itself built through Message.Format.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace MisaLix.ExternalLibraryWrapper
{
    [Serializable()]
    class TranslationFileLoadException : Exception
    {
        public TranslationFileLoadException()
        {
        }

        public TranslationFileLoadException(string message) : base(message)
        {
        }

        public TranslationFileLoadException(string message, Exception ex) : base(message, ex)
        {
        }

        protected TranslationFileLoadException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    internal static class TranslationFile
    {
        private static readonly HashSet<string> SeenModules = new HashSet<string>();
        private static readonly HashSet<string> SeenModuleSets = new HashSet<string>();
        private static readonly object LoadLock = new object();

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void LoadTranslation(string moduleName)
        {
            lock (LoadLock)
            {
                // Add returns false for a name already recorded; for example, a second Format from
                // module Foo returns here without reading again.
                if (!SeenModules.Add(moduleName))
                {
                    return;
                }

                try
                {
                    // since we don't want to refer to non-standard assemblies in wrapper library
                    Message.ReadModuleTranslations(moduleName);
                }
                catch (Exception ex)
                {
                    // Message.Format calls back into LoadTranslation on this same thread, and
                    // because a C# lock is re-entrant, that nested call takes LoadLock again
                    // instead of deadlocking.
                    throw new TranslationFileLoadException(Message.Format("Failed to load translation file for module {0}", moduleName), ex);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void TryLoadTranslationSet(string moduleSetName, bool inBackground)
        {
            lock (LoadLock)
            {
                // Module sets are tracked in their own set, so a module and a module set with the
                // same name are recorded separately.
                if (!SeenModuleSets.Add(moduleSetName))
                {
                    return;
                }

                try
                {
                    // since we don't want to refer to non-standard assemblies in wrapper library
                    Message.ReadModuleSetTranslationsIfExisting(moduleSetName, inBackground);
                }
                catch (Exception ex)
                {
                    throw new TranslationFileLoadException(Message.Format("Failed to load translation file for module set {0}", moduleSetName), ex);
                }
            }
        }
    }
}
