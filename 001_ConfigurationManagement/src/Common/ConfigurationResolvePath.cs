using System;
using System.IO;
using System.Reflection;

namespace ConfigurationManagement.Common
{
    public class ConfigurationResolvePath
    {
        /// <summary>
        /// Carpeta del ensamblado ConfigurationManagement: ahí están la plantilla, el archivo de
        /// configuración, el ini y la bitácora (CodeBase: la carpeta de instalación aunque el
        /// ensamblado se cargue de una copia)
        /// </summary>
        public static string GetPathConfiguration()
        {
            return Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
        }
    }
}
