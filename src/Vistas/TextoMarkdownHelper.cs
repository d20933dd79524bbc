/*
 * Renders a chat message's text as a small Markdown subset inside a StackPanel through an attached
 * property. Setting Mensaje on a StackPanel clears the panel and rebuilds it. OnMensajeChanged
 * scans the text line by line: consecutive plain lines form a paragraph, consecutive list lines
 * form one list card, and headings and horizontal rules are added directly. A blank line, or a
 * change of block type, flushes the pending group. Both block builders pass each line to
 * AgregarInlines, which splits it into bold, code and italic runs with help from the two italic
 * scanners. Theme brushes come from application resources with fixed fallbacks, and user messages
 * get translucent white variants instead of the accent.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Punto_de_Venta.Vistas
{
    public static class TextoMarkdownHelper
    {
        /// <summary>
        /// The default is null, and OnMensajeChanged runs on every change. Setting the value back
        /// to null therefore leaves the panel empty.
        /// </summary>
        public static readonly DependencyProperty MensajeProperty =
            DependencyProperty.RegisterAttached(
                "Mensaje",
                typeof(MensajeChatIA),
                typeof(TextoMarkdownHelper),
                new PropertyMetadata(null, OnMensajeChanged));

        public static MensajeChatIA? GetMensaje(DependencyObject obj) => (MensajeChatIA?)obj.GetValue(MensajeProperty);

        public static void SetMensaje(DependencyObject obj, MensajeChatIA? value) => obj.SetValue(MensajeProperty, value);

        private static void OnMensajeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Only a StackPanel target is rendered. On any other element the value is stored but
            // nothing is drawn.
            if (d is not StackPanel panel)
                return;

            // The panel is cleared before the null check, so a new message replaces the old
            // content instead of appending to it, and a null message empties the panel.
            panel.Children.Clear();

            if (e.NewValue is not MensajeChatIA mensaje)
                return;

            // Falls back to the literal brush when Application.Current is null, when the key is
            // missing, or when the resource is not a Brush.
            var accent = Application.Current?.TryFindResource("ThemeAccent") as Brush ?? new SolidColorBrush(Color.FromRgb(0, 122, 255));
            var inputBg = Application.Current?.TryFindResource("ThemeInputBackground") as Brush ?? new SolidColorBrush(Color.FromRgb(30, 30, 30));
            var border = Application.Current?.TryFindResource("ThemeBorder") as Brush ?? new SolidColorBrush(Color.FromRgb(70, 70, 75));
            var muted = Application.Current?.TryFindResource("ThemeMutedForeground") as Brush ?? Brushes.Gray;
            // In user messages, list cards use white at alpha 35 of 255 for the fill and alpha 75
            // for the border. Other messages use the theme input background and border.
            var listBg = mensaje.EsUsuario
                ? new SolidColorBrush(Color.FromArgb(35, 255, 255, 255))
                : inputBg;
            var listBorder = mensaje.EsUsuario
                ? new SolidColorBrush(Color.FromArgb(75, 255, 255, 255))
                : border;

            // CRLF becomes LF so that splitting on '\n' gives one entry per line. A null Texto is
            // treated as empty, which gives one blank line and no blocks.
            var lineas = (mensaje.Texto ?? string.Empty).Replace("\r\n", "\n").Split('\n');
            var parrafoActual = new List<string>();
            var listaActual = new List<ItemListaMarkdown>();

            foreach (var lineaOriginal in lineas)
            {
                // Only trailing whitespace is removed. Leading spaces are kept because the list
                // regexes count indentation to detect sub-items.
                var linea = lineaOriginal.TrimEnd();

                // At most one of the two buffers is non-empty at a time, because list lines flush
                // the paragraph and other lines flush the list. The flush order here therefore
                // does not change the output.
                if (string.IsNullOrWhiteSpace(linea))
                {
                    if (listaActual.Count > 0)
                    {
                        AgregarBloqueLista(panel, listaActual, mensaje.ColorTexto, accent, muted, listBg, listBorder, mensaje.EsUsuario);
                        listaActual.Clear();
                    }

                    if (parrafoActual.Count > 0)
                    {
                        AgregarBloqueParrafo(panel, parrafoActual, mensaje.ColorTexto, accent, mensaje.EsUsuario);
                        parrafoActual.Clear();
                    }

                    continue;
                }

                // Numbered items are tried before bullets. Example: "  2) Pagar" gives Numero "2",
                // Texto "Pagar" and Subnivel true, because of the two leading spaces; a single
                // leading space stays top-level. "3.5 kg" is not an item, since whitespace must
                // follow the dot.
                var matchNumerada = RegexListaNumerada.Match(linea);
                if (matchNumerada.Success)
                {
                    if (parrafoActual.Count > 0)
                    {
                        AgregarBloqueParrafo(panel, parrafoActual, mensaje.ColorTexto, accent, mensaje.EsUsuario);
                        parrafoActual.Clear();
                    }

                    // Numero keeps the number as written, so the list shows the source numbers
                    // rather than renumbering them.
                    listaActual.Add(new ItemListaMarkdown
                    {
                        EsNumerada = true,
                        Numero = matchNumerada.Groups[2].Value,
                        Texto = matchNumerada.Groups[3].Value.Trim(),
                        Subnivel = matchNumerada.Groups[1].Value.Length >= 2
                    });
                    continue;
                }

                // A bullet is '-', '*' or '•' followed by whitespace. "* texto" is therefore a
                // bullet, while "**negrita** texto" is not, because the second character is not
                // whitespace.
                var matchVineta = RegexListaVineta.Match(linea);
                if (matchVineta.Success)
                {
                    if (parrafoActual.Count > 0)
                    {
                        AgregarBloqueParrafo(panel, parrafoActual, mensaje.ColorTexto, accent, mensaje.EsUsuario);
                        parrafoActual.Clear();
                    }

                    listaActual.Add(new ItemListaMarkdown
                    {
                        EsNumerada = false,
                        Texto = matchVineta.Groups[2].Value.Trim(),
                        Subnivel = matchVineta.Groups[1].Value.Length >= 2
                    });
                    continue;
                }

                // Any non-item line closes the current list. A plain line right after the items
                // starts a new paragraph instead of continuing the last item.
                if (listaActual.Count > 0)
                {
                    AgregarBloqueLista(panel, listaActual, mensaje.ColorTexto, accent, muted, listBg, listBorder, mensaje.EsUsuario);
                    listaActual.Clear();
                }

                // Matched after TrimStart, so an indented "  ## Titulo" still counts. "#### x"
                // fails because the fourth '#' is not whitespace, so that line falls through to
                // paragraph text.
                var matchEncabezado = RegexEncabezado.Match(linea.TrimStart());
                if (matchEncabezado.Success)
                {
                    if (parrafoActual.Count > 0)
                    {
                        AgregarBloqueParrafo(panel, parrafoActual, mensaje.ColorTexto, accent, mensaje.EsUsuario);
                        parrafoActual.Clear();
                    }

                    var heading = new TextBlock
                    {
                        TextWrapping = TextWrapping.Wrap,
                        FontSize = 14,
                        FontWeight = FontWeights.Bold,
                        Foreground = mensaje.EsUsuario ? mensaje.ColorTexto : accent,
                        Margin = new Thickness(0, 6, 0, 3)
                    };

                    AgregarInlines(heading.Inlines, matchEncabezado.Groups[1].Value.Trim(), accent, mensaje.EsUsuario);
                    panel.Children.Add(heading);
                    continue;
                }

                // Only an exact "---" or "***" after trimming counts as a rule. Neither is taken
                // as a bullet, because the character after the first mark is not whitespace. Any
                // pending list was already flushed above.
                if (linea.Trim() == "---" || linea.Trim() == "***")
                {
                    if (parrafoActual.Count > 0)
                    {
                        AgregarBloqueParrafo(panel, parrafoActual, mensaje.ColorTexto, accent, mensaje.EsUsuario);
                        parrafoActual.Clear();
                    }

                    panel.Children.Add(new Border
                    {
                        Height = 1,
                        Background = listBorder,
                        Opacity = 0.65,
                        Margin = new Thickness(0, 6, 0, 6)
                    });
                    continue;
                }

                // Consecutive plain lines accumulate here and later become a single TextBlock.
                parrafoActual.Add(linea);
            }

            // Flushes whatever group is still open at the end of the text. At most one of the two
            // is non-empty.
            if (listaActual.Count > 0)
                AgregarBloqueLista(panel, listaActual, mensaje.ColorTexto, accent, muted, listBg, listBorder, mensaje.EsUsuario);

            if (parrafoActual.Count > 0)
                AgregarBloqueParrafo(panel, parrafoActual, mensaje.ColorTexto, accent, mensaje.EsUsuario);
        }

        /// <summary>
        /// Builds one TextBlock for the paragraph and inserts a LineBreak between source lines, so
        /// single newlines are kept rather than joined.
        /// </summary>
        private static void AgregarBloqueParrafo(StackPanel host, List<string> lineas, Brush colorTexto, Brush accent, bool esUsuario)
        {
            var texto = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                LineHeight = 19,
                Foreground = colorTexto,
                Margin = new Thickness(0, 1, 0, 4)
            };

            for (int i = 0; i < lineas.Count; i++)
            {
                if (i > 0)
                    texto.Inlines.Add(new LineBreak());

                AgregarInlines(texto.Inlines, lineas[i], accent, esUsuario);
            }

            host.Children.Add(texto);
        }

        /// <summary>
        /// Wraps all items in one rounded card. Each item becomes a two-column Grid: the marker
        /// sits in an auto-width column 0 and the wrapping text in the star-width column 1.
        /// </summary>
        private static void AgregarBloqueLista(StackPanel host, List<ItemListaMarkdown> items, Brush colorTexto, Brush accent, Brush muted, Brush listBg, Brush listBorder, bool esUsuario)
        {
            var listaHost = new StackPanel();

            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];

                // Separador fino entre ítems principales (no entre sub-ítems)
                if (i > 0 && !item.Subnivel)
                {
                    listaHost.Children.Add(new Border
                    {
                        Height = 1,
                        Background = listBorder,
                        Opacity = 0.55,
                        Margin = new Thickness(0, 6, 0, 6)
                    });
                }

                var fila = new Grid
                {
                    Margin = new Thickness(item.Subnivel ? 22 : 0, item.Subnivel ? 4 : 1, 0, 1)
                };
                fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                if (item.EsNumerada)
                {
                    // Círculo numerado alineado con la primera línea del ítem
                    var badge = new Border
                    {
                        MinWidth = 20,
                        Height = 20,
                        Padding = new Thickness(6, 0, 6, 0),
                        CornerRadius = new CornerRadius(10),
                        Background = esUsuario
                            ? new SolidColorBrush(Color.FromArgb(65, 255, 255, 255))
                            : accent,
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(0, 0, 10, 0),
                        SnapsToDevicePixels = true,
                        Child = new TextBlock
                        {
                            Text = item.Numero,
                            FontSize = 11,
                            FontWeight = FontWeights.Bold,
                            Foreground = Brushes.White,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center
                        }
                    };

                    Grid.SetColumn(badge, 0);
                    fila.Children.Add(badge);
                }
                else
                {
                    // Viñeta: punto más pequeño para sub-ítems, mediano para ítems de primer nivel
                    var dot = new Ellipse
                    {
                        Width = item.Subnivel ? 5 : 6,
                        Height = item.Subnivel ? 5 : 6,
                        Fill = item.Subnivel
                            ? muted
                            : (esUsuario ? Brushes.White : accent),
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(3, 7, 10, 0)
                    };

                    Grid.SetColumn(dot, 0);
                    fila.Children.Add(dot);
                }

                // Item text goes through AgregarInlines, so bold, code and italic work inside list
                // items.
                var contenido = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 13,
                    LineHeight = 19,
                    Foreground = colorTexto,
                    VerticalAlignment = VerticalAlignment.Center
                };
                AgregarInlines(contenido.Inlines, item.Texto, accent, esUsuario);

                Grid.SetColumn(contenido, 1);
                fila.Children.Add(contenido);
                listaHost.Children.Add(fila);
            }

            var card = new Border
            {
                Background = listBg,
                BorderBrush = listBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 9, 12, 9),
                Margin = new Thickness(0, 4, 0, 6),
                SnapsToDevicePixels = true,
                Child = listaHost
            };

            host.Children.Add(card);
        }

        /// <summary>
        /// Group 1 is the indentation, group 2 the digits and group 3 the text. The digits may be
        /// followed by '.' or ')'.
        /// </summary>
        private static readonly Regex RegexListaNumerada = new Regex(@"^(\s*)(\d+)[.)]\s+(.+)$", RegexOptions.Compiled);
        /// <summary>
        /// Group 1 is the indentation and group 2 the text after the mark.
        /// </summary>
        private static readonly Regex RegexListaVineta = new Regex(@"^(\s*)[-*•]\s+(.+)$", RegexOptions.Compiled);
        /// <summary>
        /// Requires one to three '#' followed by whitespace. Group 1 is the title text.
        /// </summary>
        private static readonly Regex RegexEncabezado = new Regex(@"^#{1,3}\s+(.+)$", RegexOptions.Compiled);

        private sealed class ItemListaMarkdown
        {
            public bool EsNumerada { get; set; }
            public string Numero { get; set; } = string.Empty;
            public string Texto { get; set; } = string.Empty;
            public bool Subnivel { get; set; }
        }

        /// <summary>
        /// Repeatedly finds the earliest bold, code or italic opener from position i. Plain text
        /// before it is emitted, then the formatted run, and i moves past the closer. Markers do
        /// not nest: "**a `b`**" shows the backticks literally inside bold. An unclosed bold or
        /// code opener emits the rest of the line literally, marker included.
        /// </summary>
        private static void AgregarInlines(InlineCollection inlines, string linea, Brush accent, bool esUsuario)
        {
            int i = 0;
            while (i < linea.Length)
            {
                int inicioNegrita = linea.IndexOf("**", i, StringComparison.Ordinal);
                int inicioCodigo = linea.IndexOf('`', i);
                int inicioCursiva = BuscarInicioCursiva(linea, i);

                // The comparisons use strict '<', so when two openers share an index the earlier
                // check wins. Bold can share an index with italic only in principle, because the
                // italic scanner skips '**' pairs.
                int siguiente = int.MaxValue;
                int tipo = 0; // 0 none
                if (inicioNegrita >= 0 && inicioNegrita < siguiente) { siguiente = inicioNegrita; tipo = 1; }
                if (inicioCodigo >= 0 && inicioCodigo < siguiente) { siguiente = inicioCodigo; tipo = 2; }
                if (inicioCursiva >= 0 && inicioCursiva < siguiente) { siguiente = inicioCursiva; tipo = 3; }

                if (tipo == 0)
                {
                    inlines.Add(new Run(linea.Substring(i)));
                    break;
                }

                if (siguiente > i)
                    inlines.Add(new Run(linea.Substring(i, siguiente - i)));

                if (tipo == 1)
                {
                    // Example: "Total **$50** hoy". siguiente = 6 and fin = 11, so the run is
                    // Substring(8, 3) = "$50" and i becomes 13. The remaining " hoy" is then plain
                    // text.
                    int fin = linea.IndexOf("**", siguiente + 2, StringComparison.Ordinal);
                    if (fin < 0)
                    {
                        inlines.Add(new Run(linea.Substring(siguiente)));
                        break;
                    }

                    var run = new Run(linea.Substring(siguiente + 2, fin - (siguiente + 2)))
                    {
                        FontWeight = FontWeights.Bold
                    };
                    inlines.Add(run);
                    i = fin + 2;
                    continue;
                }

                if (tipo == 2)
                {
                    // Text between backticks is shown in a monospace semibold font. It is white in
                    // user messages and accent-colored otherwise.
                    int fin = linea.IndexOf('`', siguiente + 1);
                    if (fin < 0)
                    {
                        inlines.Add(new Run(linea.Substring(siguiente)));
                        break;
                    }

                    var run = new Run(linea.Substring(siguiente + 1, fin - (siguiente + 1)))
                    {
                        FontFamily = new FontFamily("Consolas, Courier New"),
                        FontWeight = FontWeights.SemiBold,
                        Foreground = esUsuario ? Brushes.White : accent
                    };
                    inlines.Add(run);
                    i = fin + 1;
                    continue;
                }

                int finCursiva = BuscarFinCursiva(linea, siguiente + 1);
                if (finCursiva < 0)
                {
                    inlines.Add(new Run(linea[siguiente].ToString()));
                    i = siguiente + 1;
                    continue;
                }

                // Example: "a *b* c". siguiente = 2 and finCursiva = 4, which gives an italic "b",
                // then i = 5.
                var runCursiva = new Run(linea.Substring(siguiente + 1, finCursiva - (siguiente + 1)))
                {
                    FontStyle = FontStyles.Italic
                };
                inlines.Add(runCursiva);
                i = finCursiva + 1;
            }
        }

        /// <summary>
        /// Returns the first single '*' that is followed by a non-whitespace character and has a
        /// matching closer. The loop stops before the last character, so a trailing '*' can never
        /// open. "2 * 3" stays plain because a space follows the star.
        /// </summary>
        private static int BuscarInicioCursiva(string linea, int desde)
        {
            for (int i = desde; i < linea.Length - 1; i++)
            {
                if (linea[i] != '*')
                    continue;
                if (linea[i + 1] == '*')
                {
                    // Together with the loop increment, this skips both stars of a '**' pair, so
                    // bold markers are never taken as italic.
                    i++;
                    continue;
                }
                if (!char.IsWhiteSpace(linea[i + 1]) && BuscarFinCursiva(linea, i + 1) > i)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Returns the first single '*' preceded by non-whitespace, skipping '**' pairs. Because of
        /// i &gt; desde, a star right after the opener cannot close, so "**" alone is never an
        /// empty italic. Example: "*a *b*": the star at 3 follows a space and is skipped, the star
        /// at 5 closes, and the italic text is "a *b".
        /// </summary>
        private static int BuscarFinCursiva(string linea, int desde)
        {
            for (int i = desde; i < linea.Length; i++)
            {
                if (linea[i] != '*')
                    continue;
                if (i + 1 < linea.Length && linea[i + 1] == '*')
                {
                    i++;
                    continue;
                }
                if (i > desde && !char.IsWhiteSpace(linea[i - 1]))
                    return i;
            }
            return -1;
        }
    }
}
