using System.Text.Json;
using System.Windows;
using Punto_de_Venta.Datos;


namespace Punto_de_Venta.Servicios;

/// <summary>
/// Motor del Asistente POS para ejecutar procedimientos en el sistema.
/// </summary>
public static partial class AsistenteHerramientasPOS
{
}
