// STAND-IN for QuestPDF (see Infrastructure.cs): text styles and wrapped text.
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    /// <summary>An immutable style; unset values come from the page's default style.</summary>
    public sealed record TextStyle
    {
        internal static readonly TextStyle Default = new() { Tamano = 12, Familia = "Lato", ColorTexto = "#000000", Peso = 400, Cursiva = false };

        internal float? Tamano { get; init; }
        internal string Familia { get; init; }
        internal Color? ColorTexto { get; init; }
        internal int? Peso { get; init; }
        internal bool? Cursiva { get; init; }

        public TextStyle FontSize(float tamano) => this with { Tamano = tamano };
        public TextStyle FontFamily(string familia) => this with { Familia = familia };
        public TextStyle FontColor(Color color) => this with { ColorTexto = color };
        public TextStyle SemiBold() => this with { Peso = 600 };
        public TextStyle Bold() => this with { Peso = 700 };
        public TextStyle Italic() => this with { Cursiva = true };

        internal TextStyle Sobre(TextStyle baseEstilo) => new()
        {
            Tamano = Tamano ?? baseEstilo.Tamano,
            Familia = Familia ?? baseEstilo.Familia,
            ColorTexto = ColorTexto ?? baseEstilo.ColorTexto,
            Peso = Peso ?? baseEstilo.Peso,
            Cursiva = Cursiva ?? baseEstilo.Cursiva,
        };

        internal XFont Fuente()
        {
            // Weights of 600 and above draw with the bold face and all others with the regular
            // one, so SemiBold and Bold look the same here, unlike QuestPDF, which draws the
            // weight asked for.
            var estilo = (Peso >= 600, Cursiva == true) switch
            {
                (true, true) => XFontStyleEx.BoldItalic,
                (true, false) => XFontStyleEx.Bold,
                (false, true) => XFontStyleEx.Italic,
                _ => XFontStyleEx.Regular,
            };
            Fuentes.Instalar();
            return new XFont(Familia, Tamano ?? 12, estilo, XPdfFontOptions.UnicodeDefault);
        }
    }

    /// <summary>A piece of text: fixed, or the page number / page count known only when drawing.</summary>
    internal sealed class Tramo
    {
        public string Texto;
        public Func<Contexto, string> Dinamico;

        public string Valor(Contexto ctx) => Dinamico != null ? Dinamico(ctx) : Texto;
    }

    internal sealed class BloqueTexto : Elemento
    {
        public readonly List<Tramo> Tramos = new();
        public TextStyle Estilo = new();
        public Alineacion Alineacion;

        private (XFont Fuente, TextStyle Estilo) Resolver()
        {
            var estilo = Estilo.Sobre(Contexto.Actual.Estilo);
            return (estilo.Fuente(), estilo);
        }

        private string Completo() => string.Concat(Tramos.Select(t => t.Valor(Contexto.Actual)));

        /// <summary>Greedy word wrap; a word wider than the line is cut between characters.</summary>
        private List<string> Lineas(XFont fuente, double ancho)
        {
            var g = Contexto.Actual.Graficos;
            double Medida(string s) => g.MeasureString(s, fuente).Width;
            var lineas = new List<string>();
            foreach (var parrafo in Completo().Replace("\r\n", "\n").Split('\n'))
            {
                var actual = string.Empty;
                foreach (var palabra in parrafo.Split(' '))
                {
                    var candidata = actual.Length == 0 ? palabra : actual + " " + palabra;
                    if (Medida(candidata) <= ancho || actual.Length == 0 && Medida(palabra) <= ancho)
                    {
                        actual = candidata;
                        continue;
                    }
                    if (actual.Length > 0)
                        lineas.Add(actual);
                    actual = palabra;
                    while (actual.Length > 1 && Medida(actual) > ancho)
                    {
                        int n = actual.Length - 1;
                        while (n > 1 && Medida(actual[..n]) > ancho) n--;
                        lineas.Add(actual[..n]);
                        actual = actual[n..];
                    }
                }
                lineas.Add(actual);
            }
            return lineas;
        }

        public override double Medir(double ancho)
        {
            var (fuente, _) = Resolver();
            return Lineas(fuente, ancho).Count * fuente.GetHeight();
        }

        public override double AnchoPreferido(double ancho)
        {
            var (fuente, _) = Resolver();
            return Lineas(fuente, ancho).Max(l => Contexto.Actual.Graficos.MeasureString(l, fuente).Width);
        }

        public override void Dibujar(double x, double y, double ancho, double alto)
        {
            var (fuente, estilo) = Resolver();
            var g = Contexto.Actual.Graficos;
            var pincel = new XSolidBrush(ColorX(estilo.ColorTexto ?? "#000000"));
            double altoLinea = fuente.GetHeight();
            foreach (var linea in Lineas(fuente, ancho))
            {
                double w = g.MeasureString(linea, fuente).Width;
                double dx = Alineacion switch
                {
                    Alineacion.Fin => ancho - w,
                    Alineacion.Centro => (ancho - w) / 2,
                    _ => 0,
                };
                g.DrawString(linea, fuente, pincel, new XPoint(x + dx, y), XStringFormats.TopLeft);
                y += altoLinea;
            }
        }
    }
}
