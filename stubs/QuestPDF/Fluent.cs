// STAND-IN for QuestPDF (see Infrastructure.cs): the fluent calls the reports make, and the
// document that lays the pages out and writes them through PDFsharp.
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    public sealed class Document : IDocumentContainer
    {
        private readonly List<PageDescriptor> _paginas = new();

        private Document() { }

        public static Document Create(Action<IDocumentContainer> handler)
        {
            var documento = new Document();
            handler(documento);
            return documento;
        }

        internal void AgregarPagina(PageDescriptor pagina) => _paginas.Add(pagina);

        public void GeneratePdf(string filePath)
        {
            using var flujo = File.Create(filePath);
            GeneratePdf(flujo);
        }

        /// <summary>
        /// Lays every page out first, so the page count is known, then draws. Content flows over as
        /// many pages as it needs; header and footer are drawn on each.
        /// </summary>
        public void GeneratePdf(Stream flujo)
        {
            var anterior = Contexto.Actual;
            var ctx = Contexto.Actual = new Contexto();
            try
            {
                var hojas = new List<(PageDescriptor Pagina, List<(Rebanada Rebanada, double Y)> Colocadas)>();
                foreach (var pagina in _paginas)
                {
                    ctx.Graficos = XGraphics.CreateMeasureContext(new XSize(pagina.Tamano.Width, pagina.Tamano.Height), XGraphicsUnit.Point, XPageDirection.Downwards);
                    ctx.Estilo = pagina.Estilo;
                    foreach (var colocadas in pagina.Paginar())
                        hojas.Add((pagina, colocadas));
                }

                using var pdf = new PdfDocument();
                ctx.TotalPaginas = hojas.Count;
                for (int i = 0; i < hojas.Count; i++)
                {
                    var (pagina, colocadas) = hojas[i];
                    var hoja = pdf.AddPage();
                    hoja.Width = XUnit.FromPoint(pagina.Tamano.Width);
                    hoja.Height = XUnit.FromPoint(pagina.Tamano.Height);
                    using var g = XGraphics.FromPdfPage(hoja);
                    ctx.Graficos = g;
                    ctx.Estilo = pagina.Estilo;
                    ctx.Pagina = i + 1;
                    pagina.Dibujar(colocadas);
                }
                pdf.Save(flujo, false);
            }
            finally
            {
                Contexto.Actual = anterior;
            }
        }
    }

    public static class DocumentContainerExtensions
    {
        public static void Page(this IDocumentContainer document, Action<PageDescriptor> handler)
        {
            var pagina = new PageDescriptor();
            handler(pagina);
            ((Document)document).AgregarPagina(pagina);
        }
    }

    public sealed class PageDescriptor
    {
        internal PageSize Tamano = PageSizes.A4;
        internal double Margen;
        internal Color? ColorPagina;
        internal TextStyle Estilo = TextStyle.Default;
        private readonly Contenedor _encabezado = new();
        private readonly Contenedor _contenido = new();
        private readonly Contenedor _pie = new();

        public void Size(PageSize pageSize) => Tamano = pageSize;

        /// <summary>
        /// Any unit other than centimetres is taken as points in this stub, unlike QuestPDF, which
        /// converts each of its units to points.
        /// </summary>
        public void Margin(float value, Unit unit = Unit.Point) => Margen = value * unit switch
        {
            Unit.Centimetre => 72 / 2.54,
            _ => 1,
        };

        public void PageColor(Color color) => ColorPagina = color;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Estilo = handler(new TextStyle()).Sobre(TextStyle.Default);
        public IContainer Header() => _encabezado;
        public IContainer Content() => _contenido;
        public IContainer Footer() => _pie;

        private double Ancho => Tamano.Width - 2 * Margen;

        /// <summary>The content's slices, placed page by page; a table row opening a page brings its header first.</summary>
        internal List<List<(Rebanada, double)>> Paginar()
        {
            double altoContenido = Math.Max(1, Tamano.Height - 2 * Margen - _encabezado.Medir(Ancho) - _pie.Medir(Ancho));
            var paginas = new List<List<(Rebanada, double)>> { new() };
            double y = 0;
            Rebanada encabezadoPuesto = null;
            foreach (var r in _contenido.Rebanadas(Ancho))
            {
                bool conEncabezado = r.Encabezado != null && r.Encabezado != encabezadoPuesto;
                double necesario = r.Alto + (conEncabezado ? r.Encabezado.Alto : 0);
                // A slice taller than the whole content area still goes onto a page of its own and
                // is drawn past the footer's edge, unlike QuestPDF, which throws a layout
                // exception for content that can never fit.
                if (y > 0 && y + necesario > altoContenido)
                {
                    paginas.Add(new());
                    y = 0;
                    encabezadoPuesto = null;
                    if (r.Espacio) continue;
                    conEncabezado = r.Encabezado != null;
                }
                if (conEncabezado)
                {
                    paginas[^1].Add((r.Encabezado, y));
                    y += r.Encabezado.Alto;
                    encabezadoPuesto = r.Encabezado;
                }
                paginas[^1].Add((r, y));
                y += r.Alto;
            }
            return paginas;
        }

        internal void Dibujar(List<(Rebanada Rebanada, double Y)> colocadas)
        {
            var g = Contexto.Actual.Graficos;
            if (ColorPagina is Color fondo)
                g.DrawRectangle(new XSolidBrush(Elemento.ColorX(fondo)), 0, 0, Tamano.Width, Tamano.Height);
            double altoEncabezado = _encabezado.Medir(Ancho);
            _encabezado.Dibujar(Margen, Margen, Ancho, altoEncabezado);
            foreach (var (rebanada, y) in colocadas)
                rebanada.Dibujar(Margen, Margen + altoEncabezado + y);
            double altoPie = _pie.Medir(Ancho);
            _pie.Dibujar(Margen, Tamano.Height - Margen - altoPie, Ancho, altoPie);
        }
    }

    public sealed class ColumnDescriptor
    {
        internal readonly Columna Columna = new();

        public void Spacing(float value) => Columna.Espacio = value;

        public IContainer Item()
        {
            var c = new Contenedor();
            Columna.Elementos.Add(c);
            return c;
        }
    }

    public sealed class RowDescriptor
    {
        internal readonly Fila Fila = new();

        public void Spacing(float value) => Fila.Espacio = value;

        /// <summary>
        /// No size is taken and every item gets an equal share of the row in this stub, unlike
        /// QuestPDF, whose RelativeItem takes a size (1 by default) that sets the item's share.
        /// </summary>
        public IContainer RelativeItem()
        {
            var c = new Contenedor();
            Fila.Elementos.Add(c);
            return c;
        }
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        internal readonly List<(double, bool)> Columnas = new();

        public void ConstantColumn(float width) => Columnas.Add((width, false));
        public void RelativeColumn(float width = 1) => Columnas.Add((width, true));
    }

    /// <summary>A table cell; spanning columns with ColumnSpan.</summary>
    public interface ITableCellContainer : IContainer { }

    internal sealed class CeldaTabla : Contenedor, ITableCellContainer
    {
        public int Span = 1;
    }

    public sealed class TableCellDescriptor
    {
        private readonly List<CeldaTabla> _celdas;

        internal TableCellDescriptor(List<CeldaTabla> celdas) => _celdas = celdas;

        public ITableCellContainer Cell()
        {
            var celda = new CeldaTabla();
            _celdas.Add(celda);
            return celda;
        }
    }

    public sealed class TableDescriptor
    {
        internal readonly Tabla Tabla = new();

        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler)
        {
            var definicion = new TableColumnsDefinitionDescriptor();
            handler(definicion);
            Tabla.Columnas.AddRange(definicion.Columnas);
        }

        public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Tabla.CeldasEncabezado));

        public ITableCellContainer Cell() => new TableCellDescriptor(Tabla.Celdas).Cell();
    }

    /// <summary>What Text(string) gives: style and alignment of the whole block.</summary>
    public sealed class TextBlockDescriptor
    {
        private readonly BloqueTexto _bloque;

        internal TextBlockDescriptor(BloqueTexto bloque) => _bloque = bloque;

        private TextBlockDescriptor Estilo(Func<TextStyle, TextStyle> cambio)
        {
            _bloque.Estilo = cambio(_bloque.Estilo);
            return this;
        }

        public TextBlockDescriptor FontSize(float value) => Estilo(s => s.FontSize(value));
        public TextBlockDescriptor FontColor(Color value) => Estilo(s => s.FontColor(value));
        public TextBlockDescriptor FontFamily(string value) => Estilo(s => s.FontFamily(value));
        public TextBlockDescriptor SemiBold() => Estilo(s => s.SemiBold());
        public TextBlockDescriptor Bold() => Estilo(s => s.Bold());
        public TextBlockDescriptor Italic() => Estilo(s => s.Italic());

        public TextBlockDescriptor AlignRight() { _bloque.Alineacion = Alineacion.Fin; return this; }
        public TextBlockDescriptor AlignCenter() { _bloque.Alineacion = Alineacion.Centro; return this; }
        public TextBlockDescriptor AlignLeft() { _bloque.Alineacion = Alineacion.Inicio; return this; }
        public TextBlockDescriptor AlignStart() => AlignLeft();
    }

    /// <summary>What Text(x => ...) gives: spans, the page number and the page count.</summary>
    public sealed class TextDescriptor
    {
        internal readonly BloqueTexto Bloque = new();

        public void Span(string text) => Bloque.Tramos.Add(new Tramo { Texto = text ?? string.Empty });
        public void CurrentPageNumber() => Bloque.Tramos.Add(new Tramo { Dinamico = c => c.Pagina.ToString() });
        public void TotalPages() => Bloque.Tramos.Add(new Tramo { Dinamico = c => c.TotalPaginas.ToString() });
    }

    public sealed class LineDescriptor
    {
        private readonly Linea _linea;

        internal LineDescriptor(Linea linea) => _linea = linea;

        public LineDescriptor LineColor(Color color)
        {
            _linea.Color = color;
            return this;
        }
    }

    public static class ContainerExtensions
    {
        private static Contenedor C(IContainer container) => (Contenedor)container;

        private static Contenedor Envolver(IContainer container, Contenedor envoltura) => C(container).Poner(envoltura);

        public static IContainer Padding(this IContainer c, float value) =>
            Envolver(c, new Relleno { Arriba = value, Abajo = value, Izquierda = value, Derecha = value });
        public static IContainer PaddingVertical(this IContainer c, float value) => Envolver(c, new Relleno { Arriba = value, Abajo = value });
        public static IContainer PaddingTop(this IContainer c, float value) => Envolver(c, new Relleno { Arriba = value });
        public static IContainer PaddingBottom(this IContainer c, float value) => Envolver(c, new Relleno { Abajo = value });
        public static IContainer PaddingLeft(this IContainer c, float value) => Envolver(c, new Relleno { Izquierda = value });

        public static IContainer Background(this IContainer c, Color color) => Envolver(c, new Fondo { Color = color });
        public static IContainer BorderBottom(this IContainer c, float value) => Envolver(c, new Borde { Abajo = value });

        /// <summary>Colours the border just set; on anything else it adds a border of no width.</summary>
        public static IContainer BorderColor(this IContainer c, Color color)
        {
            if (c is Borde borde)
            {
                borde.Color = color;
                return borde;
            }
            return Envolver(c, new Borde { Color = color });
        }

        public static IContainer AlignRight(this IContainer c) => Envolver(c, new Alinear { Horizontal = Alineacion.Fin });
        public static IContainer AlignCenter(this IContainer c) => Envolver(c, new Alinear { Horizontal = Alineacion.Centro });
        public static IContainer Height(this IContainer c, float value) => Envolver(c, new AltoFijo { Alto = value });

        public static ITableCellContainer ColumnSpan(this ITableCellContainer c, uint value)
        {
            ((CeldaTabla)c).Span = (int)value;
            return c;
        }

        public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
        {
            var d = new ColumnDescriptor();
            handler(d);
            C(c).Poner(d.Columna);
        }

        public static void Row(this IContainer c, Action<RowDescriptor> handler)
        {
            var d = new RowDescriptor();
            handler(d);
            C(c).Poner(d.Fila);
        }

        public static void Table(this IContainer c, Action<TableDescriptor> handler)
        {
            var d = new TableDescriptor();
            handler(d);
            C(c).Poner(d.Tabla);
        }

        public static TextBlockDescriptor Text(this IContainer c, string text)
        {
            var bloque = new BloqueTexto();
            bloque.Tramos.Add(new Tramo { Texto = text ?? string.Empty });
            C(c).Poner(bloque);
            return new TextBlockDescriptor(bloque);
        }

        public static void Text(this IContainer c, Action<TextDescriptor> content)
        {
            var d = new TextDescriptor();
            content(d);
            C(c).Poner(d.Bloque);
        }

        public static void Image(this IContainer c, byte[] imageData) => C(c).Poner(new Imagen(imageData));

        public static LineDescriptor LineHorizontal(this IContainer c, float thickness)
        {
            var linea = new Linea { Grosor = thickness };
            C(c).Poner(linea);
            return new LineDescriptor(linea);
        }
    }
}
