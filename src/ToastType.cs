/*
 * Names four toast kinds, from Success through Error.
 */
namespace Punto_de_Venta
{
    public enum ToastType { Success, Info, Warning, Error }
}
