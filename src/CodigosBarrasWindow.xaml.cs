/*
 * Builds a screen that lets the user find catalog products, queue barcode labels with quantities,
 * lay them out as A4 pages and print them. The product catalog is loaded once when the control
 * loads, and every keystroke in the search box filters it into ResultadosBusqueda. Adding a
 * selected result puts it in ColaImpresion, or raises its quantity if it is already queued.
 * Generating the preview expands the queue into one entry per label and places them on a
 * FixedDocument, drawing each barcode as Code 39 rectangles. The stored document is what the print
 * button sends, so the preview must be generated before printing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Punto_de_Venta.Datos;
using Punto_de_Venta.Modelos;
using Punto_de_Venta.Vistas;

namespace Punto_de_Venta
{
    // Clase auxiliar para vincular cantidades en el grid de cola
    public class EtiquetaImpresion
    {
        /// <summary>
        /// The product whose name, code and price are printed on each copy of this label.
        /// </summary>
        public Producto Producto { get; set; }
        /// <summary>
        /// The number of copies; merging in AddSelectedProduct adds to it, and the preview repeats
        /// the product this many times.
        /// </summary>
        public int Cantidad { get; set; }
    }

    public partial class CodigosBarrasWindow : UserControl, ILimpiarSeleccion, IManejadorEscape
    {
        /// <summary>
        /// Starts empty so searches before or after a failed load simply find nothing; it is
        /// replaced in UserControl_Loaded.
        /// </summary>
        private List<Producto> _catalogo = new List<Producto>();
        /// <summary>
        /// Set only by GeneratePreview_Click, and PrintDocument_Click refuses to print while it is
        /// null.
        /// </summary>
        private FixedDocument _documentoActual;

        // Colecciones vinculadas a la tabla
        public ObservableCollection<Producto> ResultadosBusqueda { get; set; } = new();
        /// <summary>
        /// Each product appears at most once here, because adding a queued product again raises its
        /// Cantidad instead of adding a row.
        /// </summary>
        public ObservableCollection<EtiquetaImpresion> ColaImpresion { get; set; } = new();

        public CodigosBarrasWindow()
        {
            // The lists are bound in code after InitializeComponent, since the named controls do
            // not exist before it runs.
            InitializeComponent();
            SearchResultsList.ItemsSource = ResultadosBusqueda;
            PrintQueueGrid.ItemsSource = ColaImpresion;
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Focus is handled only when the control becomes visible, not when it is hidden.
            if ((bool)e.NewValue == true)
            {
                // Deferred to Render priority so the search box is focused after the control has
                // been laid out and shown; focusing it earlier can have no effect.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, () =>
                {
                    // Asegurar que el cursor siempre muestre el I
                    this.Focus();
                    Keyboard.Focus(SearchBox);
                    SearchBox?.Focus();
                    SearchBox?.SelectAll();
                    FocusSearch();
                });
            }
        }

        /// <summary>
        /// The catalog is read once here, so the search works on this snapshot until the control is
        /// loaded again.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // A null result from the loader is turned into an empty list so the search lambda
                // never runs over null.
                _catalogo = ProductoDB.Load() ?? new List<Producto>();
                FocusSearch();
            }
            catch
            {
                CustomMessageBox.Show("Error al cargar el catalogo de productos.");
            }
        }

        /// <summary>
        /// Clicking anywhere on the background sends focus back to the search box, so the barcode
        /// scanner or keyboard always types into it.
        /// </summary>
        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            FocusSearch();
        }

        /// <summary>
        /// Queued on the application dispatcher at Render priority so the focus calls run after any
        /// pending layout.
        /// </summary>
        private void FocusSearch()
        {
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, () =>
            {
                if (SearchBox != null)
                {
                    this.Focus();
                    SearchBox.Focus();
                    Keyboard.Focus(SearchBox);
                }
            });
        }

        /// <summary>
        /// Hides this view and asks the main window to show the menu again; the same steps are
        /// repeated for the Escape key.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Visibility = Visibility.Collapsed;
            if (Application.Current.MainWindow is MainWindow mw)
            {
                mw.RegresarAlMenu();
            }
        }

        /// <summary>
        /// Returns false, so this interface gives no Escape handling; Escape is instead caught in
        /// UserControl_PreviewKeyDown.
        /// </summary>
        public bool ManejarEscape()
        {
            return false;
        }

        private void UserControl_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Handled in the Preview (tunnelling) event, so Escape closes the view even while a
            // child such as the search box has focus.
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                this.Visibility = Visibility.Collapsed;
                if (Application.Current.MainWindow is MainWindow mw)
                {
                    mw.RegresarAlMenu();
                }
                // Marking the key handled stops child controls from also reacting to this Escape.
                e.Handled = true;
            }
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Results are rebuilt from scratch on each change, so the list always matches the
            // current text.
            string query = SearchBox.Text.Trim();
            ResultadosBusqueda.Clear();

            // An empty or blank query leaves the results empty; otherwise products match if their
            // code or name contains the text, ignoring case, and only the first 20 matches are
            // shown.
            if (string.IsNullOrEmpty(query)) return;

            // Búsqueda parcial por código o por nombre
            var coincidencias = _catalogo.Where(p =>
                (!string.IsNullOrEmpty(p.Codigo) && p.Codigo.Contains(query, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrEmpty(p.Nombre) && p.Nombre.Contains(query, StringComparison.OrdinalIgnoreCase))
            ).Take(20);

            foreach (var match in coincidencias)
            {
                ResultadosBusqueda.Add(match);
            }
        }

        /// <summary>
        /// Clears the selection in both lists and sends focus back to search.
        /// </summary>
        public void LimpiarSeleccion()
        {
            SearchResultsList.SelectedItem = null;
            PrintQueueGrid.SelectedItem = null;
            SearchBox.Focus();
        }

        private void SearchResultsList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            AddSelectedProduct();
        }

        private void BtnDecreaseQty_Click(object sender, RoutedEventArgs e)
        {
            // The quantity never goes below 1 through this button; text that does not parse is
            // left unchanged.
            if (int.TryParse(QuantityBox.Text, out int current) && current > 1)
                QuantityBox.Text = (current - 1).ToString();
        }

        private void BtnIncreaseQty_Click(object sender, RoutedEventArgs e)
        {
            // Text that does not parse is reset to 1 rather than incremented.
            if (int.TryParse(QuantityBox.Text, out int current))
                QuantityBox.Text = (current + 1).ToString();
            else
                QuantityBox.Text = "1";
        }

        private void AddToList_Click(object sender, RoutedEventArgs e)
        {
            AddSelectedProduct();
        }

        /// <summary>
        /// Shared by the double click and the add button; it does nothing unless the selected item
        /// is a Producto.
        /// </summary>
        private void AddSelectedProduct()
        {
            var selected = SearchResultsList.SelectedItem;
            if (selected is Producto prod)
            {
                // Codes that are blank or shorter than 2 characters are rejected before anything
                // is queued.
                if (string.IsNullOrWhiteSpace(prod.Codigo) || prod.Codigo.Length < 2)
                {
                    CustomMessageBox.Show("Este producto no tiene un codigo de barras valido asignado.", "Codigo Invalido", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // A quantity that does not parse, or is zero or negative, falls back to 1.
                if (!int.TryParse(QuantityBox.Text, out int qty) || qty <= 0) qty = 1;

                // Buscar si ya existe en la cola para sumar antes
                var yaExiste = ColaImpresion.FirstOrDefault(x => x.Producto.Id == prod.Id);
                // Products are matched by Id, so adding one already queued with quantity 3 when it
                // holds 2 leaves one row with 5.
                if (yaExiste != null)
                {
                    yaExiste.Cantidad += qty;
                    // EtiquetaImpresion raises no change notifications, so the grid is refreshed
                    // by hand to show the new Cantidad.
                    PrintQueueGrid.Items.Refresh();
                }
                else
                {
                    ColaImpresion.Add(new EtiquetaImpresion { Producto = prod, Cantidad = qty });
                }

                // Clearing the box fires SearchBox_TextChanged, which also empties the results
                // list for the next search.
                SearchBox.Clear();
                QuantityBox.Text = "1";
                SearchBox.Focus();
            }
        }

        private void RemoveFromQueue_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is EtiquetaImpresion item)
            {
                ColaImpresion.Remove(item);
                // When the last row is removed the preview is cleared and the placeholder is shown
                // again.
                if (ColaImpresion.Count == 0)
                {
                    DocViewer.Document = null;
                    DocPlaceholder.Visibility = Visibility.Visible;
                }
            }
        }

        private void ClearQueue_Click(object sender, RoutedEventArgs e)
        {
            ColaImpresion.Clear();
            DocViewer.Document = null;
            DocPlaceholder.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Rebuilds the whole document each time from the current queue; later changes to the queue
        /// do not reach the printed document until this runs again.
        /// </summary>
        private void GeneratePreview_Click(object sender, RoutedEventArgs e)
        {
            if (ColaImpresion.Count == 0)
            {
                CustomMessageBox.Show("Agrega al menos un producto a la cola de impresion.", "Aviso");
                return;
            }

            _documentoActual = new FixedDocument();
            // Page size in device-independent units at 96 per inch, which is A4.
            Size pageSize = new Size(794, 1123); // Tamaño estándar A4 a 96 DPI

            int columnasPorFila = 3;
            int filasPorHoja = 10;
            double margenHorizontal = 20;
            double margenVertical = 30;
            // Labels fill the page inside the margins: width (794 - 40) / 3 is about 251.3, and
            // height (1123 - 60) / 10 is 106.3, giving 30 labels per page.
            double anchoEtiqueta = (pageSize.Width - margenHorizontal * 2) / columnasPorFila;
            double altoEtiqueta = (pageSize.Height - margenVertical * 2) / filasPorHoja;

            // Aplanar la lista según las cantidades pedidas
            List<Producto> listaPlanaTodas = new List<Producto>();
            // Each queued row is repeated Cantidad times, so quantities of 25 and 10 give 35
            // labels in queue order.
            foreach (var item in ColaImpresion)
            {
                for (int i = 0; i < item.Cantidad; i++)
                {
                    listaPlanaTodas.Add(item.Producto);
                }
            }

            int index = 0;
            // Each loop pass makes one page; the 35 labels above fill page one with 30 and put 5
            // on page two.
            while (index < listaPlanaTodas.Count)
            {
                var page = new FixedPage { Width = pageSize.Width, Height = pageSize.Height, Background = Brushes.White };

                for (int r = 0; r < filasPorHoja; r++)
                {
                    for (int c = 0; c < columnasPorFila; c++)
                    {
                        // Stops filling once all labels are placed; only the inner loop breaks,
                        // and the outer row loop keeps running but adds nothing more.
                        if (index >= listaPlanaTodas.Count) break;

                        var prod = listaPlanaTodas[index];

                        // Crear el contenedor de la etiqueta
                        var contenedor = new Border
                        {
                            Width = anchoEtiqueta,
                            Height = altoEtiqueta,
                            Padding = new Thickness(10),
                            
                        };

                        var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

                        // Nombre del Producto
                        var txtNombre = new TextBlock
                        {
                            Text = prod.Nombre,
                            FontSize = 11,
                            FontWeight = FontWeights.Bold,
                            Foreground = Brushes.Black,
                            TextAlignment = TextAlignment.Center,
                            TextWrapping = TextWrapping.Wrap,
                            MaxHeight = 32,
                            Margin = new Thickness(0, 0, 0, 4)
                        };

                        // Render dinámico del Código 39 Canvas vectorizado
                        var canvasCodigo = GenerarVectorCodigo39(prod.Codigo);
                        // The Viewbox scales the barcode canvas evenly into a height of 40, so
                        // long codes shrink in width to fit the label rather than spilling over.
                        var viewboxCodigo = new Viewbox
                        {
                            Child = canvasCodigo,
                            Height = 40,
                            Margin = new Thickness(0, 4, 0, 4),
                            Stretch = Stretch.Uniform
                        };

                        // Número en texto del código
                        var txtCodigo = new TextBlock
                        {
                            Text = prod.Codigo,
                            FontSize = 10,
                            Foreground = Brushes.Black,
                            TextAlignment = TextAlignment.Center,
                            FontFamily = new FontFamily("Consolas")
                        };

                        // Precio enorme y llamativo
                        var txtPrecio = new TextBlock
                        {
                            Text = prod.Precio.ToString("C2", CultureInfo.GetCultureInfo("es-MX")),
                            FontSize = 14,
                            FontWeight = FontWeights.ExtraBold,
                            Foreground = Brushes.Black,
                            TextAlignment = TextAlignment.Center,
                            Margin = new Thickness(0, 4, 0, 0)
                        };

                        panel.Children.Add(txtNombre);
                        panel.Children.Add(viewboxCodigo);
                        panel.Children.Add(txtCodigo);
                        panel.Children.Add(txtPrecio);

                        contenedor.Child = panel;

                        // Column c and row r give the label's top-left corner, for example c = 2
                        // and r = 1 give left 20 + 2 × 251.3 ≈ 522.7 and top 30 + 106.3 = 136.3.
                        FixedPage.SetLeft(contenedor, margenHorizontal + c * anchoEtiqueta);
                        FixedPage.SetTop(contenedor, margenVertical + r * altoEtiqueta);
                        page.Children.Add(contenedor);

                        index++;
                    }
                }

                PageContent pageContent = new PageContent();
                ((System.Windows.Markup.IAddChild)pageContent).AddChild(page);
                // The page is added even if it is partly filled; the while loop ends once every
                // label has been placed.
                _documentoActual.Pages.Add(pageContent);
            }

            DocPlaceholder.Visibility = Visibility.Collapsed;
            DocViewer.Document = _documentoActual;
            // Zooms the viewer so one page width fills the view.
            DocViewer.FitToWidth();
        }

        private void PrintDocument_Click(object sender, RoutedEventArgs e)
        {
            if (_documentoActual == null)
            {
                CustomMessageBox.Show("Primero genera la plantilla antes de imprimir.", "Aviso");
                return;
            }

            var printDialog = new System.Windows.Controls.PrintDialog();
            if (printDialog.ShowDialog() == true)
            {
                // Prints the document from the last preview, paginated by its own FixedDocument
                // paginator, under the given job name.
                printDialog.PrintDocument(_documentoActual.DocumentPaginator, "Impresion de Etiquetas A4");
            }
        }

        /// <summary>
        /// Dibuja el codigo de barras Code 39 de forma vectorial escalable.
        /// </summary>
        private Canvas GenerarVectorCodigo39(string textoOriginal)
        {
            // Alfabeto y configuración estándar de 9 digitos por caracter
            const string Alfabeto = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%*";
            // Each entry is matched to Alfabeto by position, so the two must keep the same order
            // and count; each pattern has 9 digits read left to right.
            string[] Codificacion = new string[]
            {
                "000110100", "100100001", "001100001", "101100000", "000110001",
                "100110000", "001110000", "000100101", "100100100", "001100100",
                "100001001", "001001001", "101001000", "000011001", "100011000",
                "001011000", "000001101", "100001100", "001001100", "000011100",
                "100000011", "001000011", "101000010", "000010011", "100010010",
                "001010010", "000000111", "100000110", "001000110", "000010110",
                "110000001", "011000001", "111000000", "010010001", "110010000",
                "011010000", "010000101", "110000100", "011000100", "010101000",
                "010100010", "010001010", "000101010", "010010100"
            };

            // Formatear texto envuelto en inicios/fines with asterisks
            string textoFinal = "*" + textoOriginal.ToUpper().Replace("*", "") + "*";

            // The height matches the bars, and the width is set only at the end, once the total is
            // known.
            var canvas = new Canvas { Height = 40, HorizontalAlignment = HorizontalAlignment.Center };

            double x = 0;
            double anchoNarrow = 1.5; // Unidad de barra delgada
            double anchoWide = 3.5;   // Unidad de barra ancha

            foreach (char c in textoFinal)
            {
                int posAlfabeto = Alfabeto.IndexOf(c);
                // Characters not in the alphabet, for example lowercase letters outside ASCII
                // after ToUpper, are skipped silently, so they leave no bars.
                if (posAlfabeto < 0) continue;

                string patrón = Codificacion[posAlfabeto];
                for (int i = 0; i < 9; i++)
                {
                    // Even positions 0, 2, 4, 6 and 8 are bars and odd positions are gaps, so each
                    // character draws five bars and four gaps.
                    bool esBarra = (i % 2 == 0);
                    // A '1' makes the element wide (3.5) and a '0' narrow (1.5), so a pattern with
                    // k ones is 9 × 1.5 + k × 2 units wide.
                    double anchoActual = (patrón[i] == '1') ? anchoWide : anchoNarrow;

                    if (esBarra)
                    {
                        var rect = new Rectangle
                        {
                            Width = anchoActual,
                            Height = 40,
                            Fill = Brushes.Black,
                            SnapsToDevicePixels = true
                        };
                        Canvas.SetLeft(rect, x);
                        canvas.Children.Add(rect);
                    }
                    // Gaps are not drawn, but they still move x forward so the next bar starts in
                    // the right place.
                    x += anchoActual;
                }

                // El espacio intercaracter mide exactamente una unidad narrow
                x += anchoNarrow;
            }

            // A Canvas does not size itself from its children, so without this width the Viewbox
            // would see zero width and show nothing.
            canvas.Width = x;
            return canvas;
        }
    }
}
