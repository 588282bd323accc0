/*
 * Resolves assemblies the runtime cannot find by loading a same-named .dll from a "bin" folder two
 * directory levels above the executing assembly's folder. LoadFromRsmFolder has the
 * ResolveEventHandler signature, so it can be attached to an AppDomain AssemblyResolve event;
 * returning null lets resolution fail as usual.
 */
using System;
using System.Reflection;
using System.IO;

namespace Melmedex.Rsm.Arc.Core
{
    public static class AssemblyResolver
    {

        public static Assembly LoadFromRsmFolder(object sender, ResolveEventArgs args)
        {
            string assemblyName = new AssemblyName(args.Name).Name + ".dll";

            string rsmBinDir = GetRsmBinDirectory();
            string assemblyPath = Path.Combine(rsmBinDir, assemblyName);

            if (!File.Exists(assemblyPath))
            {
                return null;
            }

            return Assembly.LoadFrom(assemblyPath);
        }

        private static string GetRsmBinDirectory()
        {

            var codebase = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // check 2 levels above
            int levelsUp = 2;
            for (int i = 0; i < levelsUp; i++)
            {
                if (!string.IsNullOrEmpty(codebase))
                {
                    // Two passes turn C:\a\b\c into C:\a.
                    codebase = Directory.GetParent(codebase).FullName;
                }
            }

            if (!string.IsNullOrEmpty(codebase))
            {
                return Path.Combine(codebase, "bin");
            }

            throw new DirectoryNotFoundException("RSM bin directory cannot be located");
        }
    }
}
