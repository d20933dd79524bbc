/*
 * Runs the promotions screen. Promotions are read from PromocionDbStore into an observable list
 * bound to a grid, next to a form whose visible panels depend on the promotion type. The field
 * _promocionEnEdicion decides whether a save creates a record or updates one. The edit button
 * fills the form from a grid row, and saving validates by type and writes with Save or Update,
 * then clears the form and reloads the list. Without a premium license, at most 5 promotions may
 * exist and at most 5 may be active. Focus is sent to the name box through the dispatcher after
 * loading and after each time the screen becomes visible.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Punto_de_Venta.Datos;
using Punto_de_Venta.Modelos;
using Punto_de_Venta.Servicios;
using Punto_de_Venta.Vistas;

namespace Punto_de_Venta
{
    public partial class Promociones : UserControl, ILimpiarSeleccion, IManejadorEscape
    {
        /// <summary>
        /// The collection instance is never replaced; it is cleared and refilled so the grid keeps
        /// the same source object.
        /// </summary>
        public ObservableCollection<Promocion> ListaPromociones { get; } = new ObservableCollection<Promocion>();

        // Referencias en edición
        private Promocion? _promocionEnEdicion = null;

        // Primera vez visible: el constructor ya cargó los datos, no recargar.
        private bool _primeraVisibilidad = true;

        public Promociones()
        {
            InitializeComponent();

            // Inicializar fechas por defecto
            FechaInicioPicker.SelectedDate = DateTime.Today;
            // The default range is one week, from today through today plus 7 days.
            FechaFinPicker.SelectedDate = DateTime.Today.AddDays(7);
            // Loading here is why the first visibility change skips its reload.
            CargarPromociones();
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            FocusSearch();
        }

        private void CargarPromociones()
        {
            // Clearing first keeps repeated calls from duplicating rows.
            ListaPromociones.Clear();
            var promos = PromocionDbStore.LoadAll();
            foreach (var p in promos)
            {
                ListaPromociones.Add(p);
            }
            PromocionesGrid.ItemsSource = ListaPromociones;

            // Only updates the title in new mode, so an open edit keeps "Editar Promocion".
            // Without premium, 3 loaded promotions give "Nueva Promocion (3/5)".
            if (_promocionEnEdicion == null && TituloFormularioText != null)
            {
                TituloFormularioText.Text = LicenciaService.EsPremium()
                    ? "Nueva Promocion"
                    : $"Nueva Promocion ({ListaPromociones.Count}/5)";
            }
        }

        public void RecargarDesdeBD()
        {
            CargarPromociones();
        }

        // Cada vez que la pantalla se hace visible, recarga (salvo la primera vez) y manda el foco al formulario.
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                // The flag is read before it is cleared, so the first show gives recargar = false
                // and every later show reloads.
                bool recargar = !_primeraVisibilidad;
                _primeraVisibilidad = false;
                // Loaded priority defers the work until after layout, so the focus calls act on
                // rendered controls.
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                {
                    if (!IsVisible) return; // si el usuario salio rapido, no toques el foco
                    if (recargar) RecargarDesdeBD();
                    Focus();
                    FocusSearch();
                    Keyboard.Focus(this);
                }));
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            FocusSearch();
        }

        public bool ManejarEscape()
        {
            // Esc no cierra la pantalla y nunca debe borrar nada.
            return false;
        }

        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // PreviewKeyDown tunnels, so this runs before the focused child control. Enter in any
            // field returns to the menu, and Handled keeps the child from seeing the key.
            if (e.Key == Key.Enter)
            {
                // Enter regresa al menú principal

                Visibility = Visibility.Collapsed;
                // When the main window is not a MainWindow, the screen is only collapsed.
                if (Application.Current.MainWindow is MainWindow mw)
                {
                    mw.RegresarAlMenu();
                }

                e.Handled = true;
            }
        }

        private void ChkTiempoLimite_Changed(object sender, RoutedEventArgs e)
        {
            // Returns early while PanelFechas is still unassigned, for example if the event fires
            // while the XAML is loading.
            if (PanelFechas == null) return;
            bool mostrar = ChkTiempoLimite.IsChecked == true;
            PanelFechas.Visibility = mostrar ? Visibility.Visible : Visibility.Collapsed;
            if (mostrar)
            {
                // Defaults are filled only when both dates are empty; a single chosen date is left
                // as it is.
                if (!FechaInicioPicker.SelectedDate.HasValue && !FechaFinPicker.SelectedDate.HasValue)
                {
                    FechaInicioPicker.SelectedDate = DateTime.Today;
                    FechaFinPicker.SelectedDate = DateTime.Today.AddDays(7);
                }
            }
        }

        // ---- Lógica dinámica de UI del formulario ----

        private void TipoPromoCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(TipoPromoCombo.SelectedItem is ComboBoxItem selectedItem)) return;
            // An item without a Tag is treated as Volumen.
            string? tag = selectedItem.Tag?.ToString() ?? "Volumen";
            if (PanelProducto2 == null || PanelVolumen == null || PanelPrecioCombo == null || PanelPorcentaje == null) return;

            // Volumen and Mayoreo share one layout: minimum quantity plus special price.
            if (tag == "Volumen" || tag == "Mayoreo")
            {
                LabelProd1.Text = "ID Producto Principal";
                PanelProducto2.Visibility = Visibility.Collapsed;
                PanelVolumen.Visibility = Visibility.Visible;
                PanelPrecioCombo.Visibility = Visibility.Collapsed;
                PanelPorcentaje.Visibility = Visibility.Collapsed;
            }
            else if (tag == "Combo")
            {
                LabelProd1.Text = "ID Primer Producto (A)";
                PanelProducto2.Visibility = Visibility.Visible;
                PanelVolumen.Visibility = Visibility.Collapsed;
                PanelPrecioCombo.Visibility = Visibility.Visible;
                PanelPorcentaje.Visibility = Visibility.Collapsed;
            }
            else if (tag == "PorcentajeSegundo")
            {
                LabelProd1.Text = "ID Producto";
                PanelProducto2.Visibility = Visibility.Collapsed;
                PanelVolumen.Visibility = Visibility.Collapsed;
                PanelPrecioCombo.Visibility = Visibility.Collapsed;
                PanelPorcentaje.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Tries the invariant culture first, then es-MX. Any other text returns 0, which every
        /// caller rejects with a &lt;= 0 check. Example: "12.50" gives 12.50m and "abc" gives 0m.
        /// </summary>
        private static decimal ParseDecimalSeguro(string text)
        {
            if (decimal.TryParse(text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal val))
                return val;
            if (decimal.TryParse(text.Trim(), NumberStyles.Number, CultureInfo.GetCultureInfo("es-MX"), out val))
                return val;
            return 0m;
        }

        private void FocusSearch()
        {
            // Queued at Loaded priority so the name box exists and is laid out; each call queues
            // its own focus attempt.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                if (NombrePromoBox != null)
                {
                    // Enfoca primero el control y luego la caja del nombre
                    this.Focus();
                    NombrePromoBox.Focus();
                    Keyboard.Focus(NombrePromoBox);
                }
            }));
        }

        private void ToggleActiva_Click(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox cb && cb.DataContext is Promocion p)
            {
                // The checkbox has already toggled; the model is updated first, so the count below
                // includes this row.
                p.Activa = cb.IsChecked == true;
                // An expired promotion can't be reactivated from the grid; both the model and the
                // checkbox are reverted.
                if (p.Activa && p.EstaVencida)
                {
                    p.Activa = false;
                    cb.IsChecked = false;
                    ToastNotification.Show("Esta promocion ya vencio. Edita su fecha limite para reactivarla.", ToastType.Warning);
                    return;
                }
                if (!LicenciaService.EsPremium() && p.Activa)
                {
                    // The count includes p itself, so more than 5 means this would be the sixth.
                    // Example: 5 already active plus this one gives 6, so it is reverted.
                    if (ListaPromociones.Count(x => x.Activa) > 5)
                    {
                        p.Activa = false;
                        cb.IsChecked = false;
                        LicenciaService.MostrarMensajePremium("Limite de 5 promociones activas");
                        return;
                    }
                }
                if (PromocionDbStore.Update(p, out var err)) ToastNotification.Show(p.Activa ? "Promocion Activada" : "Promocion Desactivada", ToastType.Info);
                else ToastNotification.Show("Error al cambiar estado: " + err, ToastType.Error);
            }
        }

        private void EliminarPromo_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is Promocion p)
            {
                // Falls back to the main window as owner when this control is not inside a window.
                var result = CustomMessageBox.Show(Window.GetWindow(this) ?? Application.Current.MainWindow, $"¿Estas seguro de eliminar la promocion '{p.Nombre}'?", "Eliminar Promocion", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result == MessageBoxResult.Yes)
                {
                    if (PromocionDbStore.Delete(p.Id))
                    {
                        ToastNotification.Show("Promocion eliminada", ToastType.Success);
                        // Reloads from the database instead of removing the row locally.
                        CargarPromociones();
                    }
                    else ToastNotification.Show("Error al eliminar la promocion de la base de datos.", ToastType.Error);
                }
            }
        }

        private void EditarPromo_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is Promocion p)
            {
                // Holds the same object shown in the list; saving mutates it and then calls
                // Update.
                _promocionEnEdicion = p;
                TituloFormularioText.Text = "Editar Promocion";
                BtnGuardarPromo.Content = "Actualizar Cambios";
                BtnCancelarEdicion.Visibility = Visibility.Visible;

                NombrePromoBox.Text = p.Nombre;
                ProdId1Box.Text = p.ProductoIdPrincipal.ToString();

                // Matches each item's Tag to the enum name; selecting it raises SelectionChanged,
                // which switches the visible panels.
                foreach (ComboBoxItem item in TipoPromoCombo.Items)
                {
                    if (item.Tag?.ToString() == p.Tipo.ToString())
                    {
                        TipoPromoCombo.SelectedItem = item;
                        break;
                    }
                }

                if (p.Tipo == TipoPromocion.Volumen || p.Tipo == TipoPromocion.Mayoreo)
                {
                    CantidadMinBox.Text = p.CantidadMinima.ToString();
                    PrecioEspecialBox.Text = p.PrecioEspecial.ToString("F2");
                }
                else if (p.Tipo == TipoPromocion.Combo)
                {
                    ProdId2Box.Text = p.ProductoIdSecundario.ToString();
                    PrecioComboTotalBox.Text = p.PrecioComboTotal.ToString("F2");
                }
                else if (p.Tipo == TipoPromocion.PorcentajeSegundo)
                {
                    // The value is stored as a fraction and shown as a percent; 0.5 becomes "50".
                    PorcentajeDescuentoBox.Text = (p.PorcentajeDescuento * 100).ToString("F0");
                }

                // Either date alone turns the time limit on.
                bool tieneFechas = p.FechaInicio.HasValue || p.FechaFin.HasValue;
                ChkTiempoLimite.IsChecked = tieneFechas;
                PanelFechas.Visibility = tieneFechas ? Visibility.Visible : Visibility.Collapsed;
                // Assigned even when null, so a promotion without dates clears the default
                // pickers.
                FechaInicioPicker.SelectedDate = p.FechaInicio;
                FechaFinPicker.SelectedDate = p.FechaFin;
            }
        }

        private void CancelarEdicion_Click(object sender, RoutedEventArgs e)
        {
            LimpiarFormulario();
        }

        public void LimpiarSeleccion()
        {
            // Clears the grid selection, then resets the form to new mode.
            PromocionesGrid.SelectedItem = null;
            LimpiarFormulario();
        }

        private void LimpiarFormulario()
        {
            // Leaving edit mode makes the next save create a new record.
            _promocionEnEdicion = null;
            TituloFormularioText.Text = LicenciaService.EsPremium()
                ? "Nueva Promocion"
                : $"Nueva Promocion ({ListaPromociones.Count}/5)";
            BtnGuardarPromo.Content = "Guardar Promocion";
            BtnCancelarEdicion.Visibility = Visibility.Collapsed;

            NombrePromoBox.Clear();
            ProdId1Box.Clear();
            if (ProdId2Box != null) ProdId2Box.Clear();
            // Form defaults: price 0.00, minimum quantity 3, discount 50, and a one-week date
            // range.
            PrecioEspecialBox.Text = "0.00";
            CantidadMinBox.Text = "3";
            if (PrecioComboTotalBox != null) PrecioComboTotalBox.Text = "0.00";
            if (PorcentajeDescuentoBox != null) PorcentajeDescuentoBox.Text = "50";
            if (ChkTiempoLimite != null) ChkTiempoLimite.IsChecked = false;
            if (PanelFechas != null) PanelFechas.Visibility = Visibility.Collapsed;
            if (FechaInicioPicker != null) FechaInicioPicker.SelectedDate = DateTime.Today;
            if (FechaFinPicker != null) FechaFinPicker.SelectedDate = DateTime.Today.AddDays(7);
        }

        private void GuardarPromo_Click(object sender, RoutedEventArgs e)
        {
            // Each failed check shows a toast, focuses the offending field and returns without
            // saving.
            if (string.IsNullOrWhiteSpace(NombrePromoBox.Text))
            {
                ToastNotification.Show("Ingresa un nombre para la promocion", ToastType.Warning);
                NombrePromoBox.Focus();
                return;
            }

            // The product ID must be a positive integer.
            if (!int.TryParse(ProdId1Box.Text.Trim(), out int id1) || id1 <= 0)
            {
                ToastNotification.Show("Ingresa un ID valido para el primer producto", ToastType.Warning);
                ProdId1Box.Focus();
                return;
            }

            string tipoStr = (TipoPromoCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Volumen";
            // The tag must match a TipoPromocion member name; a missing selection falls back to
            // Volumen.
            var tipo = Enum.Parse<TipoPromocion>(tipoStr);

            // In edit mode the existing object is changed in place; new promotions start active.
            var p = _promocionEnEdicion ?? new Promocion { Activa = true };
            p.Nombre = NombrePromoBox.Text.Trim();
            p.Tipo = tipo;
            p.ProductoIdPrincipal = id1;

            if (tipo == TipoPromocion.Volumen || tipo == TipoPromocion.Mayoreo)
            {
                // A failed parse leaves minCant at 0, which the < 2 check rejects.
                int.TryParse(CantidadMinBox.Text.Trim(), out int minCant);
                decimal precio = ParseDecimalSeguro(PrecioEspecialBox.Text);

                if (minCant < 2)
                {
                    ToastNotification.Show("La cantidad minima debe ser al menos 2", ToastType.Warning);
                    CantidadMinBox.Focus();
                    return;
                }
                if (precio <= 0)
                {
                    ToastNotification.Show("El precio especial debe ser mayor a $0.00", ToastType.Warning);
                    PrecioEspecialBox.Focus();
                    return;
                }
                if (tipo == TipoPromocion.Mayoreo)
                {
                    // Looks the product up by its ID as text. If none is found, the price
                    // comparison is skipped. Example: a normal price of 20.00 rejects a special
                    // price of 20.00 or more.
                    var prodM = ProductoDB.BuscarPorCodigoOId(id1.ToString());
                    if (prodM != null && precio >= prodM.Precio)
                    {
                        ToastNotification.Show($"En Mayoreo el precio especial unitario debe ser menor al precio normal ({prodM.Precio:C2})", ToastType.Warning);
                        PrecioEspecialBox.Focus();
                        return;
                    }
                }
                p.CantidadMinima = minCant;
                p.PrecioEspecial = precio;
                // Fields of the other types are zeroed so a type change leaves no stale values.
                p.ProductoIdSecundario = 0;
                p.PrecioComboTotal = 0m;
                p.PorcentajeDescuento = 0m;
            }
            else if (tipo == TipoPromocion.Combo)
            {
                if (!int.TryParse(ProdId2Box.Text.Trim(), out int id2) || id2 <= 0)
                {
                    ToastNotification.Show("Ingresa el ID valido para el segundo producto del combo", ToastType.Warning);
                    ProdId2Box.Focus();
                    return;
                }
                decimal precioTotal = ParseDecimalSeguro(PrecioComboTotalBox.Text);
                if (precioTotal <= 0)
                {
                    ToastNotification.Show("El precio del combo debe ser mayor a $0.00", ToastType.Warning);
                    PrecioComboTotalBox.Focus();
                    return;
                }
                p.ProductoIdSecundario = id2;
                p.PrecioComboTotal = precioTotal;
                p.CantidadMinima = 0;
                p.PrecioEspecial = 0m;
                p.PorcentajeDescuento = 0m;
            }
            else if (tipo == TipoPromocion.PorcentajeSegundo)
            {
                decimal porcentajeInput = ParseDecimalSeguro(PorcentajeDescuentoBox.Text);
                // Accepts values above 0 up to 100; 150 or 0 is rejected.
                if (porcentajeInput <= 0 || porcentajeInput > 100)
                {
                    ToastNotification.Show("El porcentaje debe ser entre 1 y 100", ToastType.Warning);
                    PorcentajeDescuentoBox.Focus();
                    return;
                }
                // Values of 1 or more are read as percents and values below 1 as fractions, e.g. 50 ->
                // 0.50 and 0.25 -> 0.25.
                p.PorcentajeDescuento = porcentajeInput >= 1 ? porcentajeInput / 100m : porcentajeInput;
                p.CantidadMinima = 0;
                p.PrecioEspecial = 0m;
                p.ProductoIdSecundario = 0;
                p.PrecioComboTotal = 0m;
            }

            if (ChkTiempoLimite.IsChecked == true)
            {
                // .Date drops any time part so comparisons are by day.
                DateTime? inicio = FechaInicioPicker.SelectedDate?.Date;
                DateTime? fin = FechaFinPicker.SelectedDate?.Date;

                if (!inicio.HasValue && !fin.HasValue)
                {
                    ToastNotification.Show("Selecciona al menos una fecha de inicio o de fin", ToastType.Warning);
                    return;
                }

                if (inicio.HasValue && fin.HasValue && fin.Value < inicio.Value)
                {
                    ToastNotification.Show("La fecha de fin no puede ser menor a la fecha de inicio", ToastType.Warning);
                    return;
                }
                // Only the end date must not be in the past; a past start date is allowed.
                if (fin.HasValue && fin.Value < DateTime.Today)
                {
                    ToastNotification.Show("La fecha limite no puede ser una fecha pasada", ToastType.Warning);
                    return;
                }

                // Read before the new dates are assigned.
                bool estabaVencida = p.EstaVencida;
                p.FechaInicio = inicio;
                p.FechaFin = fin;
                // A valid date range reactivates a promotion that had expired; the checks above guarantee
                // the end is not in the past.
                if (estabaVencida) p.Activa = true;
            }
            else
            {
                bool estabaVencida = p.EstaVencida;
                p.FechaInicio = null;
                p.FechaFin = null;
                // Si estaba vencida y el usuario ahora la quiere permanente, la reactiva.
                if (estabaVencida) p.Activa = true;
            }

            bool ok;
            string detalle = string.Empty;
            // Edit mode updates the existing record; otherwise a new one is saved.
            if (_promocionEnEdicion != null)
            {
                ok = PromocionDbStore.Update(p, out detalle);
            }
            else
            {
                // Chequeo de límite freemium justo antes de guardar en BD.
                if (!LicenciaService.EsPremium() && ListaPromociones.Count >= 5)
                {
                    // Counts every listed promotion, active or not; with 5 already loaded, a sixth
                    // is refused.
                    LicenciaService.MostrarMensajePremium("Limite de 5 promociones");
                    return;
                }
                ok = PromocionDbStore.Save(p, out detalle);
            }

            if (ok)
            {
                // The message is chosen before LimpiarFormulario clears _promocionEnEdicion, so
                // this order matters.
                ToastNotification.Show(_promocionEnEdicion == null ? "Promocion guardada con exito" : "Promocion actualizada", ToastType.Success);
                LimpiarFormulario();
                // Reloading after the clear refreshes the title counter with the new total, since
                // LimpiarFormulario used the old count.
                CargarPromociones();
                FocusSearch();
            }
            else
            {
                // The form is left filled so the user can retry.
                ToastNotification.Show("Error al guardar en BD: " + detalle, ToastType.Error);
            }
        }
    }
}
