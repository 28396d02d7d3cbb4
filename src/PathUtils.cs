using System;
using System.Linq;

namespace CLCore.Updater
{
    public static class PathUtils
    {
        /// <summary>Las rutas del cliente son de Windows: se comparan sin distinguir mayusculas.</summary>
        public static readonly StringComparer PathComparer = StringComparer.OrdinalIgnoreCase;

        /// <summary>
        /// Forma unica de una ruta relativa: '/' como separador, sin segmentos vacios ni ".".
        /// </summary>
        public static string Normalize(string path)
        {
            if (string.IsNullOrEmpty(path))
                return string.Empty;

            var segments = path.Replace('\\', '/').Split('/')
                .Where(s => s.Length > 0 && s != ".");
            return string.Join("/", segments);
        }
    }
}
