/*
 * Reads the connection string named "conexion" from application configuration once, when first
 * used.
 */
namespace Punto_de_Venta.Logica
{
    internal class Conexion
    {
        public static string CN = System.Configuration.ConfigurationManager.ConnectionStrings["conexion"].ToString();
    }
}
