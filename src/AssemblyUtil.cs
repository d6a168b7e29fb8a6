using System.IO;
using System.Reflection;

namespace EsyaSOAPSignature
{
    public class AssemblyUtil
    {
        /// <summary>
        /// Makes the folder of this DLL the current directory and returns the one before.
        /// </summary>
        public static string SetAssemblyPath()
        {
            string currentDirectory = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            return currentDirectory;
        }
    }
}
