// Sustituto de System.Web.Optimization (Microsoft.AspNet.Web.Optimization), que ningún registro sirve aquí:
// solo da el espacio de nombres que ConvertHtmlLayout importa en cada plantilla.
namespace System.Web.Optimization
{
    /// <summary>
    /// Clase vacía para que exista el espacio de nombres
    /// </summary>
    public static class Optimization
    {
    }
}
