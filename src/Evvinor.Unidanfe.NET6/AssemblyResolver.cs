/*
 * Resolves assemblies the runtime cannot find. The handler takes the simple name from the
 * requested assembly's full name and appends ".dll". It then tries three folders in order: the
 * AppDomain's RelativeSearchPath, the executing assembly's CodeBase folder and the current working
 * directory. The first file that exists and loads is returned. If none does, or anything throws,
 * it returns null and the runtime reports the load failure itself.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Evvinor.Unidanfe
{
    public static class AssemblyResolver
    {
        /// <summary>
        /// Returns null when the file is missing and also when Assembly.LoadFile throws, so the
        /// caller can simply move on to the next folder.
        /// </summary>
        private static Assembly AssemblyResolve(string path)
        {
            try
            {
                var file = new FileInfo(path);

                return file.Exists ? Assembly.LoadFile(file.FullName) : null;
            }
            catch { }

            return null;
        }

        /// <summary>
        /// CodeBase is a URI, so it goes through UriBuilder and Uri.UnescapeDataString to become a
        /// local path with escapes such as %20 decoded. An empty CodeBase yields "", and
        /// Path.Combine then leaves just the bare file name.
        /// </summary>
        private static string GetCodeBaseDirectory()
        {
            var codeBase = Assembly.GetExecutingAssembly().CodeBase;

            if (string.IsNullOrWhiteSpace(codeBase))
            {
                return "";
            }

            var uri = new UriBuilder(codeBase);
            var path = Uri.UnescapeDataString(uri.Path);

            return Path.GetDirectoryName(path);
        }

        public static Assembly AssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                var splitName = args?.Name?.Split(',');
                if ((splitName?.Length ?? 0) <= 0)
                {
                    return null;
                }

                var assemblyName = $"{splitName.FirstOrDefault()}.dll";
                // A null RelativeSearchPath becomes "", so only the bare file name is probed,
                // relative to the working directory.
                var assemblyPastaRelatorios = Path.Combine(AppDomain.CurrentDomain.RelativeSearchPath ?? "", assemblyName);
                var assembly = AssemblyResolve(assemblyPastaRelatorios);

                if (assembly != null)
                {
                    return assembly;
                }

                var assemblyPastaImpressao = Path.Combine(GetCodeBaseDirectory(), assemblyName);
                assembly = AssemblyResolve(assemblyPastaImpressao);
                if (assembly != null)
                {
                    return assembly;
                }

                var assemblyPastaBin = Path.Combine(Directory.GetCurrentDirectory(), assemblyName);
                assembly = AssemblyResolve(assemblyPastaBin);
                if (assembly != null)
                {
                    return assembly;
                }
            }
            catch
            {
            }

            return null;
        }
    }
}
