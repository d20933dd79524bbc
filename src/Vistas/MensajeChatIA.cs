/*
 * Holds the display data for one chat message. TextoMarkdownHelper reads Texto, EsUsuario and
 * ColorTexto from it to build the rendered content.
 */
using System.Windows;
using System.Windows.Media;

namespace Punto_de_Venta.Vistas
{
    public sealed class MensajeChatIA
    {
        public string Autor { get; set; } = string.Empty;
        public string Texto { get; set; } = string.Empty;
        public bool EsUsuario { get; set; }
        public Brush Fondo { get; set; } = Brushes.Transparent;
        public Brush ColorAutor { get; set; } = Brushes.Gray;
        public Brush ColorTexto { get; set; } = Brushes.White;
        public HorizontalAlignment Alineacion { get; set; }
    }
}
