using System.Linq;
using System.Xml.Linq;

namespace SMKsocratesCOMDLL
{
    /// <summary>
    /// Caché de configuración: el archivo csCache.xml de la carpeta de trabajo.
    /// </summary>
    public class csCache
    {
        /// <summary>
        /// This relative path resolves against the current working directory.
        /// </summary>
        private string cacheFile = "csCache.xml";

        /// <summary>
        /// Devuelve el texto del elemento con ese nombre, "" si no existe.
        /// </summary>
        public string selectElements(string name)
        {
            // The file is reloaded on every call, and a missing or malformed file throws. Only the
            // first match in document order counts.
            XElement element = XDocument.Load(cacheFile).Descendants(name).FirstOrDefault();
            return element == null ? "" : element.Value;
        }
    }
}
