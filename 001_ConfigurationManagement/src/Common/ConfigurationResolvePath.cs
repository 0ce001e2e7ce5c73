using System.IO;
using System.Reflection;

namespace ConfigurationManagement.Common
{
    public class ConfigurationResolvePath
    {
        /// <summary>
        /// Carpeta del ensamblado ConfigurationManagement: ahí están la plantilla, el archivo de
        /// configuración, el ini y la bitácora
        /// </summary>
        public static string GetPathConfiguration()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }
    }
}
