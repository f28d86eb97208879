using System.Collections.Generic;
using System.Web;

namespace @global.helper
{
    public static class Utils
    {
        /// <summary>
        /// Obtener la ruta de un archivo relativa a la carpeta de la aplicación como ruta URL
        /// </summary>
        /// <param name="physicalPath"></param>
        /// <returns></returns>
        public static string GetUrlPath(string physicalPath)
        {
            return physicalPath.Substring(HttpRuntime.AppDomainAppPath.Length).Replace('\\', '/').TrimStart('/');
        }
    }

    /// <summary>
    /// Resultado del layout que entrega el servicio de temas
    /// </summary>
    public class ResultLayout
    {
        public string Html { get; set; }
        public int Code { get; set; }
        public string DetailError { get; set; }
        public string UrlTheme { get; set; }
        public string UrlCss { get; set; }
        public string UrlJs { get; set; }
    }

    /// <summary>
    /// Resultado de la vista que entrega el servicio de temas
    /// </summary>
    public class ResultView
    {
        public string Html { get; set; }
        public string DetailError { get; set; }
        public List<string> Js { get; set; }
        public List<string> Css { get; set; }
        public int Code { get; set; }
    }
}
