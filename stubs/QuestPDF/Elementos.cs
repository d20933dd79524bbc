// STAND-IN for QuestPDF (see Infrastructure.cs): the layout. Every element measures its height for
// a width and draws itself into a box. Columns and tables also give "slices", the pieces a page
// break may fall between; a table's rows carry its header so that it is repeated on a new page.
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    /// <summary>What drawing needs: the page's graphics, default text style and page numbers.</summary>
    internal sealed class Contexto
    {
        [ThreadStatic] internal static Contexto Actual;

        public XGraphics Graficos;
        public TextStyle Estilo = TextStyle.Default;
        public int Pagina = 1;
        public int TotalPaginas = 1;
    }

    internal sealed class Rebanada
    {
        public double Alto;
        public Action<double, double> Dibujar;
        public Rebanada Encabezado;
        /// <summary>Padding or spacing: left out where it would open a page.</summary>
        public bool Espacio;

        public Rebanada Mover(double dx) => new()
        {
            Alto = Alto,
            Dibujar = (x, y) => Dibujar(x + dx, y),
            Encabezado = Encabezado,
            Espacio = Espacio,
        };
    }

    internal abstract class Elemento
    {
        public abstract double Medir(double ancho);
        public abstract void Dibujar(double x, double y, double ancho, double alto);
        public virtual double AnchoPreferido(double ancho) => ancho;

        /// <summary>
        /// Any element without its own slices, text among them, goes to a page whole here, unlike
        /// QuestPDF, which can break a text block between lines across pages.
        /// </summary>
        public virtual IEnumerable<Rebanada> Rebanadas(double ancho)
        {
            double alto = Medir(ancho);
            yield return new Rebanada { Alto = alto, Dibujar = (x, y) => Dibujar(x, y, ancho, alto) };
        }

        internal static XColor ColorX(Color c) => XColor.FromArgb(c.Alpha, c.Red, c.Green, c.Blue);
    }

    /// <summary>A place for one child element; wrappers derive from it.</summary>
    internal class Contenedor : Elemento, IContainer
    {
        public Elemento Hijo;

        public override double Medir(double ancho) => Hijo?.Medir(ancho) ?? 0;
        public override void Dibujar(double x, double y, double ancho, double alto) => Hijo?.Dibujar(x, y, ancho, alto);
        public override double AnchoPreferido(double ancho) => Hijo?.AnchoPreferido(ancho) ?? 0;
        public override IEnumerable<Rebanada> Rebanadas(double ancho) => Hijo?.Rebanadas(ancho) ?? Enumerable.Empty<Rebanada>();

        internal T Poner<T>(T hijo) where T : Elemento
        {
            // A second child throws InvalidOperationException in this stub, whereas QuestPDF
            // throws its own DocumentComposeException when a single-child container is given
            // another element.
            if (Hijo != null)
                throw new InvalidOperationException("Un contenedor admite un solo elemento.");
            Hijo = hijo;
            return hijo;
        }
    }

    internal sealed class Relleno : Contenedor
    {
        public double Arriba, Abajo, Izquierda, Derecha;

        public override double Medir(double ancho) => Arriba + Abajo + base.Medir(Math.Max(0, ancho - Izquierda - Derecha));
        public override void Dibujar(double x, double y, double ancho, double alto) =>
            base.Dibujar(x + Izquierda, y + Arriba, Math.Max(0, ancho - Izquierda - Derecha), Math.Max(0, alto - Arriba - Abajo));
        public override double AnchoPreferido(double ancho) => Izquierda + Derecha + base.AnchoPreferido(Math.Max(0, ancho - Izquierda - Derecha));

        public override IEnumerable<Rebanada> Rebanadas(double ancho)
        {
            if (Arriba > 0) yield return new Rebanada { Alto = Arriba, Dibujar = (_, _) => { }, Espacio = true };
            foreach (var r in base.Rebanadas(Math.Max(0, ancho - Izquierda - Derecha)))
                yield return r.Mover(Izquierda);
            if (Abajo > 0) yield return new Rebanada { Alto = Abajo, Dibujar = (_, _) => { }, Espacio = true };
        }
    }

    internal sealed class Fondo : Contenedor
    {
        public Color Color;

        public override void Dibujar(double x, double y, double ancho, double alto)
        {
            Contexto.Actual.Graficos.DrawRectangle(new XSolidBrush(ColorX(Color)), x, y, ancho, alto);
            base.Dibujar(x, y, ancho, alto);
        }

        public override IEnumerable<Rebanada> Rebanadas(double ancho) => base.Rebanadas(ancho).Select(r => new Rebanada
        {
            Alto = r.Alto,
            Encabezado = r.Encabezado,
            Dibujar = (x, y) =>
            {
                Contexto.Actual.Graficos.DrawRectangle(new XSolidBrush(ColorX(Color)), x, y, ancho, r.Alto);
                r.Dibujar(x, y);
            },
        });
    }

    internal sealed class Borde : Contenedor
    {
        public double Arriba, Abajo, Izquierda, Derecha;
        public Color Color = "#000000";

        public override void Dibujar(double x, double y, double ancho, double alto)
        {
            base.Dibujar(x, y, ancho, alto);
            var g = Contexto.Actual.Graficos;
            var color = ColorX(Color);
            if (Arriba > 0) g.DrawLine(new XPen(color, Arriba), x, y + Arriba / 2, x + ancho, y + Arriba / 2);
            if (Abajo > 0) g.DrawLine(new XPen(color, Abajo), x, y + alto - Abajo / 2, x + ancho, y + alto - Abajo / 2);
            if (Izquierda > 0) g.DrawLine(new XPen(color, Izquierda), x + Izquierda / 2, y, x + Izquierda / 2, y + alto);
            if (Derecha > 0) g.DrawLine(new XPen(color, Derecha), x + ancho - Derecha / 2, y, x + ancho - Derecha / 2, y + alto);
        }
    }

    internal enum Alineacion { Inicio, Centro, Fin }

    internal sealed class Alinear : Contenedor
    {
        public Alineacion Horizontal;

        public override void Dibujar(double x, double y, double ancho, double alto)
        {
            double preferido = Math.Min(ancho, base.AnchoPreferido(ancho));
            double dx = Horizontal switch
            {
                Alineacion.Fin => ancho - preferido,
                Alineacion.Centro => (ancho - preferido) / 2,
                _ => 0,
            };
            base.Dibujar(x + dx, y, preferido, alto);
        }

        public override IEnumerable<Rebanada> Rebanadas(double ancho)
        {
            double alto = Medir(ancho);
            yield return new Rebanada { Alto = alto, Dibujar = (x, y) => Dibujar(x, y, ancho, alto) };
        }
    }

    internal sealed class AltoFijo : Contenedor
    {
        public double Alto;

        public override double Medir(double ancho) => Alto;
        public override void Dibujar(double x, double y, double ancho, double alto) => base.Dibujar(x, y, ancho, Alto);
        public override IEnumerable<Rebanada> Rebanadas(double ancho) =>
            new[] { new Rebanada { Alto = Alto, Dibujar = (x, y) => Dibujar(x, y, ancho, Alto) } };
    }

    internal sealed class Imagen : Elemento
    {
        private readonly byte[] _datos;
        private readonly double _proporcion;

        public Imagen(byte[] datos)
        {
            _datos = datos;
            using var img = XImage.FromStream(new MemoryStream(datos));
            _proporcion = img.PointHeight / Math.Max(1, img.PointWidth);
        }

        public override double Medir(double ancho) => ancho * _proporcion;

        /// <summary>Scaled to fit the box, keeping its proportions, centred across.</summary>
        public override void Dibujar(double x, double y, double ancho, double alto)
        {
            double w = ancho, h = ancho * _proporcion;
            if (h > alto) { h = alto; w = alto / _proporcion; }
            using var img = XImage.FromStream(new MemoryStream(_datos));
            Contexto.Actual.Graficos.DrawImage(img, x + (ancho - w) / 2, y, w, h);
        }
    }

    internal sealed class Linea : Elemento
    {
        public double Grosor;
        public Color Color = "#000000";

        public override double Medir(double ancho) => Grosor;

        public override void Dibujar(double x, double y, double ancho, double alto) =>
            Contexto.Actual.Graficos.DrawLine(new XPen(ColorX(Color), Grosor), x, y + Grosor / 2, x + ancho, y + Grosor / 2);
    }

    internal sealed class Columna : Elemento
    {
        public readonly List<Contenedor> Elementos = new();
        public double Espacio;

        public override double Medir(double ancho) =>
            Elementos.Sum(e => e.Medir(ancho)) + Espacio * Math.Max(0, Elementos.Count - 1);

        public override void Dibujar(double x, double y, double ancho, double alto)
        {
            foreach (var e in Elementos)
            {
                double h = e.Medir(ancho);
                e.Dibujar(x, y, ancho, h);
                y += h + Espacio;
            }
        }

        public override IEnumerable<Rebanada> Rebanadas(double ancho)
        {
            for (int i = 0; i < Elementos.Count; i++)
            {
                if (i > 0 && Espacio > 0) yield return new Rebanada { Alto = Espacio, Dibujar = (_, _) => { }, Espacio = true };
                foreach (var r in Elementos[i].Rebanadas(ancho))
                    yield return r;
            }
        }
    }

    internal sealed class Fila : Elemento
    {
        public readonly List<Contenedor> Elementos = new();
        public double Espacio;

        private double AnchoElemento(double ancho) =>
            Elementos.Count == 0 ? 0 : Math.Max(0, ancho - Espacio * (Elementos.Count - 1)) / Elementos.Count;

        public override double Medir(double ancho)
        {
            double w = AnchoElemento(ancho);
            return Elementos.Count == 0 ? 0 : Elementos.Max(e => e.Medir(w));
        }

        public override void Dibujar(double x, double y, double ancho, double alto)
        {
            double w = AnchoElemento(ancho);
            foreach (var e in Elementos)
            {
                e.Dibujar(x, y, w, alto);
                x += w + Espacio;
            }
        }
    }

    internal sealed class Tabla : Elemento
    {
        public readonly List<(double Ancho, bool Relativa)> Columnas = new();
        public readonly List<CeldaTabla> CeldasEncabezado = new();
        public readonly List<CeldaTabla> Celdas = new();

        private double[] Anchos(double ancho)
        {
            double fijas = Columnas.Where(c => !c.Relativa).Sum(c => c.Ancho);
            double partes = Columnas.Where(c => c.Relativa).Sum(c => c.Ancho);
            double resto = Math.Max(0, ancho - fijas);
            return Columnas.Select(c => c.Relativa ? (partes > 0 ? resto * c.Ancho / partes : 0) : c.Ancho).ToArray();
        }

        /// <summary>Cells fill the columns left to right; a cell that doesn't fit starts a new row.</summary>
        private List<List<(CeldaTabla Celda, int Columna)>> Filas(List<CeldaTabla> celdas)
        {
            var filas = new List<List<(CeldaTabla, int)>>();
            List<(CeldaTabla, int)> actual = null;
            int columna = Columnas.Count;
            foreach (var celda in celdas)
            {
                int span = Math.Clamp(celda.Span, 1, Math.Max(1, Columnas.Count));
                if (actual == null || columna + span > Columnas.Count)
                {
                    actual = new List<(CeldaTabla, int)>();
                    filas.Add(actual);
                    columna = 0;
                }
                actual.Add((celda, columna));
                columna += span;
            }
            return filas;
        }

        private Rebanada Rebanada(List<(CeldaTabla Celda, int Columna)> fila, double[] anchos)
        {
            double AnchoCelda((CeldaTabla Celda, int Columna) c) =>
                anchos.Skip(c.Columna).Take(Math.Clamp(c.Celda.Span, 1, anchos.Length - c.Columna)).Sum();
            double alto = fila.Max(c => c.Celda.Medir(AnchoCelda(c)));
            return new Rebanada
            {
                Alto = alto,
                Dibujar = (x, y) =>
                {
                    foreach (var c in fila)
                        c.Celda.Dibujar(x + anchos.Take(c.Columna).Sum(), y, AnchoCelda(c), alto);
                },
            };
        }

        public override IEnumerable<Rebanada> Rebanadas(double ancho)
        {
            var anchos = Anchos(ancho);
            Rebanada encabezado = null;
            var filasEncabezado = Filas(CeldasEncabezado).Select(f => Rebanada(f, anchos)).ToList();
            if (filasEncabezado.Count > 0)
            {
                encabezado = new Rebanada
                {
                    Alto = filasEncabezado.Sum(r => r.Alto),
                    Dibujar = (x, y) =>
                    {
                        foreach (var r in filasEncabezado) { r.Dibujar(x, y); y += r.Alto; }
                    },
                };
            }

            var filas = Filas(Celdas);
            if (filas.Count == 0 && encabezado != null)
                yield return encabezado;
            foreach (var fila in filas)
            {
                var r = Rebanada(fila, anchos);
                r.Encabezado = encabezado;
                yield return r;
            }
        }

        public override double Medir(double ancho)
        {
            var rebanadas = Rebanadas(ancho).ToList();
            return rebanadas.Sum(r => r.Alto) + (Celdas.Count > 0 ? rebanadas[0].Encabezado?.Alto ?? 0 : 0);
        }

        public override void Dibujar(double x, double y, double ancho, double alto)
        {
            Rebanada encabezadoPuesto = null;
            foreach (var r in Rebanadas(ancho))
            {
                if (r.Encabezado != null && r.Encabezado != encabezadoPuesto)
                {
                    r.Encabezado.Dibujar(x, y);
                    y += r.Encabezado.Alto;
                    encabezadoPuesto = r.Encabezado;
                }
                r.Dibujar(x, y);
                y += r.Alto;
            }
        }
    }
}
