/*
 * Lets the cashier bind a key or key combination to a catalog product and quantity, and adds that
 * product to the sale when the binding is used. The overlay's search box filters the catalog into
 * a combo. The capture box turns a key press into a normalized shortcut string held in
 * `_teclaCapturadaTemporal`. The add button checks that string and the quantity again before it
 * replaces or appends an entry in `_productosRapidos` and saves the list. `FormatearAtajoTecla`
 * and `EsAtajoValidoParaProductoRapido` are static and public, so other code can build and check
 * shortcuts the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Punto_de_Venta.Modelos;

namespace Punto_de_Venta.Vistas
{
    public partial class Cobro : System.Windows.Controls.UserControl
    {
        private void ProductosRapidosOverlay_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Closes only when the click lands on the overlay background itself; clicks on
            // controls inside the panel have a different OriginalSource and leave it open.
            if (e.OriginalSource == ProductosRapidosOverlay)
            {
                CloseProductosRapidos();
            }
        }

        private void QuickProdSearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            RefrescarComboProductosRapidos(QuickProdSearchBox?.Text ?? string.Empty);
        }

        private void RefrescarComboProductosRapidos(string filtro)
        {
            if (QuickProdCombo == null) return;
            
            // An all-blank filter shows the first 60 catalog items. Otherwise Nombre or Codigo
            // must contain the trimmed text, ignoring case, so "coca" matches "Coca Cola 600".
            // Results are capped at 60 either way.
            var q = filtro.Trim();
            var list = string.IsNullOrWhiteSpace(q) 
                ? _catalog.Take(60).ToList() 
                : _catalog.Where(p =>
                    (!string.IsNullOrEmpty(p.Nombre) && p.Nombre.Contains(q, System.StringComparison.OrdinalIgnoreCase)) || 
                    (!string.IsNullOrEmpty(p.Codigo) && p.Codigo.Contains(q, System.StringComparison.OrdinalIgnoreCase))
                ).Take(60).ToList();
                
            QuickProdCombo.ItemsSource = list;
            if (list.Count > 0)
            {
                // Preselects the first match so the add button has a product without an extra
                // click.
                QuickProdCombo.SelectedIndex = 0;
            }
        }

        private void QuickKeyCaptureBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // These keys are not marked handled, so Escape can close the overlay and Tab still
            // moves focus.
            if (e.Key == System.Windows.Input.Key.Escape || e.Key == System.Windows.Input.Key.Tab)
            {
                return; // Dejar pasar Escape y la navegacion con Tab
            }

            // Marking every other key handled stops it being typed into the capture box as text.
            e.Handled = true;
            // When Alt is held, WPF reports Key.System and puts the real key in SystemKey, so
            // Alt+P is read as P.
            var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
            var atajo = FormatearAtajoTecla(key, System.Windows.Input.Keyboard.Modifiers);
            // A modifier pressed on its own yields an empty string, and the previous capture is
            // kept while the user finishes the combination.
            if (string.IsNullOrEmpty(atajo)) return;

            if (!EsAtajoValidoParaProductoRapido(atajo, out var error))
            {
                // A rejected key clears any earlier capture, so an invalid press never leaves a
                // stale shortcut ready to save.
                _teclaCapturadaTemporal = string.Empty;
                if (QuickKeyCaptureBox != null) QuickKeyCaptureBox.Text = "Presiona tecla...";
                MostrarValidacionProductoRapido(error);
                return;
            }

            _teclaCapturadaTemporal = atajo;
            if (QuickKeyCaptureBox != null) QuickKeyCaptureBox.Text = atajo;
            OcultarValidacionProductoRapido();
        }

        private void BtnAgregarProductoRapido_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (QuickProdCombo?.SelectedItem is not Producto selProd)
            {
                MostrarValidacionProductoRapido("Selecciona un producto del catalogo.");
                return;
            }

            // Checked again here because the capture may be empty, for example after a previous
            // save reset it.
            if (!EsAtajoValidoParaProductoRapido(_teclaCapturadaTemporal, out var error))
            {
                MostrarValidacionProductoRapido(error);
                QuickKeyCaptureBox?.Focus();
                return;
            }

            // Tries invariant format first ("0.5"), then Mexican Spanish. If the box is missing or
            // neither parse succeeds, qty becomes 0 and the check below rejects it.
            if (!decimal.TryParse(QuickProdQtyBox?.Text.Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal qty))
            {
                if (!decimal.TryParse(QuickProdQtyBox?.Text.Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.GetCultureInfo("es-MX"), out qty))
                {
                    qty = 0m;
                }
            }

            if (qty <= 0)
            {
                MostrarValidacionProductoRapido("La cantidad debe ser mayor que cero.");
                QuickProdQtyBox?.Focus();
                return;
            }

            // Shortcuts are unique regardless of case: assigning an existing key replaces its old
            // product instead of adding a duplicate.
            var existente = _productosRapidos.FirstOrDefault(r => string.Equals(r.Tecla, _teclaCapturadaTemporal, System.StringComparison.OrdinalIgnoreCase));
            if (existente != null)
            {
                _productosRapidos.Remove(existente);
            }

            // Appending to the end is what makes Last() in the toast below return this entry. The
            // quantity is kept to three decimals, so 1.23456 is stored as 1.235.
            _productosRapidos.Add(new ProductoRapidoConfig
            {
                ProductoId = selProd.Id,
                NombreProducto = selProd.Nombre,
                Tecla = _teclaCapturadaTemporal,
                Cantidad = Math.Round(qty, 3)
            });

            GuardarProductosRapidosEnConfig();

            // Resets the form for the next assignment: the capture is cleared and the quantity
            // goes back to 1.
            _teclaCapturadaTemporal = string.Empty;
            if (QuickKeyCaptureBox != null) QuickKeyCaptureBox.Text = "Presiona tecla...";
            if (QuickProdQtyBox != null) QuickProdQtyBox.Text = "1";
            OcultarValidacionProductoRapido();

            ToastNotification.Show($"Atajo '{_productosRapidos.Last().Tecla}' asignado a {selProd.Nombre}.", ToastType.Success);
        }

        private void BtnUsarProductoRapido_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button btn && btn.Tag is ProductoRapidoConfig item)
            {
                // The overlay is closed before the product is added, so the focus and animation
                // calls in EjecutarProductoRapido act on the sale view.
                CloseProductosRapidos();
                EjecutarProductoRapido(item);
            }
        }

        private void BtnEliminarProductoRapido_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button btn && btn.Tag is ProductoRapidoConfig item)
            {
                // Removes the exact entry bound to the button's Tag, then saves the shortened
                // list.
                _productosRapidos.Remove(item);
                GuardarProductosRapidosEnConfig();
                ToastNotification.Show($"Atajo '{item.Tecla}' eliminado.", ToastType.Info);
            }
        }

        private void EjecutarProductoRapido(ProductoRapidoConfig item)
        {
            // Obtener el producto completo del catálogo cargado
            var fullProduct = _catalog.FirstOrDefault(p => p.Id == item.ProductoId);
            // The shortcut stores only Id and name, so a product no longer in the loaded catalog
            // cannot be added.
            if (fullProduct == null)
            {
                ToastNotification.Show($"No se encontro el producto '{item.NombreProducto}' en el catalogo.", ToastType.Warning);
                return;
            }

            // A stored quantity of zero or less is treated as 1.
            var targetQty = item.Cantidad > 0 ? item.Cantidad : 1m;

            // Products sold by weight, products counted as one piece, and quantity 1 all go
            // through AddSuggestion without the stored quantity. Only other quantities, such as 3,
            // are added directly with AddProduct.
            if (fullProduct.SeVendePorPeso || fullProduct.ContarComoUnaPieza || targetQty == 1)
            {
                AddSuggestion(fullProduct);
            }
            else
            {
                AddProduct(fullProduct, targetQty);
                ActualizarVisibilidadEmptyState();
                AnimarEntradaProducto();
                FocusSearch();
            }

            // The toast shows the stored quantity with up to three decimals (2.5 shows as "+2.5")
            // in both branches.
            ToastNotification.Show($"+{targetQty:0.###} {fullProduct.Nombre} ({item.Tecla})", ToastType.Success);
        }


        private void MostrarValidacionProductoRapido(string msg)
        {
            if (QuickProdValidationText != null)
            {
                QuickProdValidationText.Text = msg;
                QuickProdValidationText.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private void OcultarValidacionProductoRapido()
        {
            if (QuickProdValidationText != null)
            {
                QuickProdValidationText.Text = string.Empty;
                QuickProdValidationText.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        public static string FormatearAtajoTecla(System.Windows.Input.Key key, System.Windows.Input.ModifierKeys modifiers)
        {
            // Modifier keys alone, or no key, produce no shortcut.
            if (key == System.Windows.Input.Key.None ||
                key == System.Windows.Input.Key.LeftCtrl || key == System.Windows.Input.Key.RightCtrl ||
                key == System.Windows.Input.Key.LeftAlt || key == System.Windows.Input.Key.RightAlt ||
                key == System.Windows.Input.Key.LeftShift || key == System.Windows.Input.Key.RightShift ||
                key == System.Windows.Input.Key.LWin || key == System.Windows.Input.Key.RWin)
            {
                return string.Empty;
            }

            string keyName;
            // Top-row digits and numpad digits both map to "0"–"9", so Ctrl+D1 and Ctrl+NumPad1
            // both give "Ctrl+1". Any other key uses its enum name, such as "F3" or "P".
            if (key >= System.Windows.Input.Key.D0 && key <= System.Windows.Input.Key.D9)
                keyName = ((char)('0' + (key - System.Windows.Input.Key.D0))).ToString();
            else if (key >= System.Windows.Input.Key.NumPad0 && key <= System.Windows.Input.Key.NumPad9)
                keyName = ((char)('0' + (key - System.Windows.Input.Key.NumPad0))).ToString();
            else
                keyName = key.ToString();

            // Modifiers are always written in the order Ctrl, Alt, Shift, so a combination gives
            // the same string however it was pressed, e.g. "Ctrl+Shift+P".
            var parts = new List<string>();
            if ((modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control) parts.Add("Ctrl");
            if ((modifiers & System.Windows.Input.ModifierKeys.Alt) == System.Windows.Input.ModifierKeys.Alt) parts.Add("Alt");
            if ((modifiers & System.Windows.Input.ModifierKeys.Shift) == System.Windows.Input.ModifierKeys.Shift) parts.Add("Shift");
            parts.Add(keyName);
            return string.Join("+", parts);
        }

        public static bool EsAtajoValidoParaProductoRapido(string atajo, out string error)
        {
            error = string.Empty;
            if (string.IsNullOrWhiteSpace(atajo))
            {
                error = "Presiona una tecla o combinacion valida (ej. F3, F9, Ctrl+1, Alt+P).";
                return false;
            }

            // Matching is on the whole string, ignoring case: "F5" is reserved but "Ctrl+F5" is
            // not, and it passes through the Ctrl check below.
            var reservados = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
            {
                "Return", "Enter", "Escape", "Tab", "Delete", "Back", "Space",
                "F2", "F4", "F5", "F8", "F10", "F12",
                "Shift+Return", "Shift+Enter",
                "Ctrl+Left", "Up", "Down", "Left", "Right"
            };

            if (reservados.Contains(atajo))
            {
                error = $"La tecla '{atajo}' esta reservada por el sistema de cobro.";
                return false;
            }

            // Validar que tenga un prefijo mas (Ctrl+X, Alt+X) o que sea parte de rango F, para evitar interferencia al escribir o escanear
            bool tieneModificador = atajo.Contains("Ctrl+", System.StringComparison.OrdinalIgnoreCase) ||
                                    atajo.Contains("Alt+", System.StringComparison.OrdinalIgnoreCase);
            // Accepts only F1–F12, alone or with Shift, so "Shift+F3" passes while "F13" and
            // "Shift+P" do not. Reserved F keys were already rejected above.
            bool esFuncion = System.Text.RegularExpressions.Regex.IsMatch(atajo, @"^(Shift\+)?F([1-9]|1[0-2])$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // A plain letter or digit such as "P" fails here, because it is neither a function key
            // nor a Ctrl/Alt combination.
            if (!tieneModificador && !esFuncion)
            {
                error = "Usa una tecla de funcion (ej. F3, F9, F11) o una combinacion con Ctrl/Alt (ej. Ctrl+1, Alt+P) para no interferir al escribir o escanear.";
                return false;
            }

            return true;
        }


    }
}
