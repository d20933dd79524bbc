namespace Punto_de_Venta.Vistas
{
    /// <summary>
    /// Todos los UserControl que quieran reaccionar a ESC (ej. modales propios)
    /// deben implementar esta interfaz.
    /// </summary>
    public interface IManejadorEscape
    {
        /// <summary>
        /// Intenta manejar la tecla Escape.
        /// Retorna TRUE si el escape fue consumido y no debe volver al menú.
        /// Retorna FALSE si la vista no tiene nada activo que cerrar y debe volver al menú.
        /// </summary>
        bool ManejarEscape();
        /// <summary>
        /// Default member: implementers that don't override it report no active modal.
        /// </summary>
        bool TieneModalActivo => false;
    }
}
