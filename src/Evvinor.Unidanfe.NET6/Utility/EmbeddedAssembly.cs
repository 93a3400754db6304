/*
 * Holds a settable folder path. Load fills it with the folder of this assembly's file, but only
 * while it is null, empty or whitespace, so a value set earlier wins.
 */
using System.IO;

namespace Evvinor.Unidanfe.Utility
{
    public static class EmbeddedAssembly
    {
        /// <summary>
        /// Pasta onde está o Evvinor.Unidanfe.Console.exe
        /// </summary>
        public static string CurrentDirectory { get; set; }

        public static void Load()
        {
            if (string.IsNullOrWhiteSpace(CurrentDirectory))
            {
                CurrentDirectory = Path.GetDirectoryName(typeof(EmbeddedAssembly).Assembly.Location);
            }
        }
    }
}
