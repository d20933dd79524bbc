/*
 * Declares a one-method contract, LimpiarSeleccion, with no arguments or result.
 */
namespace Punto_de_Venta;

public interface ILimpiarSeleccion
{
    void LimpiarSeleccion();
}
