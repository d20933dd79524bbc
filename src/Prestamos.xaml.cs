/*
 * Keeps a ledger of customer debts: it loads debtors from PrestamoDB into an observable
 * collection, shows them through a filtered collection view, and lets the user add, modify, delete
 * and record payments against them. The grid selection is mirrored in _selectedDebtor, which fills
 * the form, enables the buttons and feeds the payment, history, print and reminder actions. The
 * add, modify and payment paths copy the selected Deudor, change the copy, persist it, and only
 * then swap it into Debtors by index. A failed save therefore leaves the displayed object as it
 * was. A product price catalog from ProductoDB is used only to show unit prices in the history
 * overlay, and a _loadFailed flag blocks writes after a failed load.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Punto_de_Venta.Datos;
using Punto_de_Venta.Modelos;
using Punto_de_Venta.Servicios;
using Punto_de_Venta.Vistas;

namespace Punto_de_Venta
{
    public partial class Prestamos : UserControl, ILimpiarSeleccion, IManejadorEscape
    {
        /// <summary>
        /// Ticks once a second to write the current time into ClockText. It is stopped on Unloaded
        /// and restarted in UserControl_Loaded, so the control can be shown again without being
        /// rebuilt.
        /// </summary>
        private readonly DispatcherTimer _clockTimer;
        /// <summary>
        /// Mirrors the grid's selected row. Null means the form is in new-loan mode, where
        /// SetNextId shows the next id instead of the debtor's id. Most handlers read this field
        /// rather than DebtorGrid.SelectedItem.
        /// </summary>
        private Deudor? _selectedDebtor;
        /// <summary>
        /// Maps trimmed product names to catalog prices without regard to case. When two products
        /// share a name, the one loaded last wins. It is read only by ConstruirVistaDeudas.
        /// </summary>
        private Dictionary<string, decimal> _preciosCatalogo = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set when the debtor load throws, either in CargarDeudoresDesdeBaseDatos or during the
        /// reload after a failed payment. CanWrite and UpdateSelectionButtons read it to block
        /// every write until a later load succeeds.
        /// </summary>
        private bool _loadFailed;
        /// <summary>
        /// True only while StatusText holds a success message from ShowStatus.
        /// UserControl_PreviewKeyDown then lets Enter dismiss the message.
        /// </summary>
        private bool _successStatusVisible;
        /// <summary>
        /// Holds the Tag of the clicked filter radio button. MatchesSearch acts only on "Pending"
        /// and "Settled"; "All" and any other value let every state through.
        /// </summary>
        private string _currentFilter = "All";

        public Prestamos()
        {
            InitializeComponent();
            // Makes XAML bindings on this control format numbers and dates with es-MX conventions.
            // Code-behind formatting still passes cultures explicitly.
            Language = System.Windows.Markup.XmlLanguage.GetLanguage("es-MX");
            // The default view wraps Debtors, so every add, remove or replace in the collection
            // reaches the grid through this view.
            DebtorsView = CollectionViewSource.GetDefaultView(Debtors);
            // The filter runs on each item whenever the view is refreshed. Search, filter-button
            // and reload paths call Refresh for that reason.
            DebtorsView.Filter = MatchesSearch;
            DataContext = this; // Simplifica bindings indirectos
            // Debtors must be filled before the KPIs and the next id are computed, because both
            // read the collection.
            CargarDeudoresDesdeBaseDatos();
            try
            {
                // If the catalog load throws here, the exception is swallowed so the control still
                // opens. Prices in the history view then show "-" or the one-item estimate.
                foreach (var p in ProductoDB.Load())
                {
                    // Products with blank names are skipped, because they cannot be matched
                    // against concept text.
                    if (string.IsNullOrWhiteSpace(p.Nombre)) continue;
                    _preciosCatalogo[p.Nombre.Trim()] = p.Precio;
                }
            }
            catch { }
            // The initial dashboard, id box and buttons reflect whatever the loads above produced,
            // including a failed load that disabled the buttons.
            UpdateDashboardKPIs();
            SetNextId();
            UpdateSelectionButtons();

            _clockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // The en-US culture makes the "tt" designator print AM/PM.
            _clockTimer.Tick += (_, _) => ClockText.Text = DateTime.Now.ToString("h:mm tt", CultureInfo.GetCultureInfo("en-US"));
            _clockTimer.Start();
            // While the history overlay is open, this handler hands focus changes to
            // ModalFocusHelper.
            PreviewGotKeyboardFocus += Prestamos_PreviewGotKeyboardFocus;

            Unloaded += (_, _) => _clockTimer.Stop();
        }

        /// <summary>
        /// Rebuilds Debtors from PrestamoDB and refreshes the price catalog. On success it clears
        /// _loadFailed. On a failed debtor load it raises the flag and shows an error toast instead
        /// of throwing, so callers carry on with whatever the collection holds.
        /// </summary>
        private void CargarDeudoresDesdeBaseDatos()
        {
            try
            {
                Debtors.Clear();
                foreach (var d in PrestamoDB.Load())
                {
                    Debtors.Add(d);
                }
                // Reload price catalog
                try
                {
                    // The catalog is reloaded on each debtor reload, so price changes made
                    // elsewhere appear the next time this control becomes visible.
                    _preciosCatalogo.Clear();
                    foreach (var p in ProductoDB.Load())
                    {
                        if (string.IsNullOrWhiteSpace(p.Nombre)) continue;
                        _preciosCatalogo[p.Nombre.Trim()] = p.Precio;
                    }
                }
                catch { }
                // This is reached only when the debtor load finished without throwing. A catalog
                // failure alone does not block writes.
                _loadFailed = false;
            }
            catch (Exception ex)
            {
                _loadFailed = true;
                ToastNotification.Show("Error al cargar la libreta: " + ex.Message, ToastType.Error);
            }
        }

        /// <summary>
        /// Public reload used when the control becomes visible again. The order is: load, then KPIs
        /// and next id (both read Debtors), then Refresh, so the filter is applied to the new
        /// items.
        /// </summary>
        public void RecargarDesdeBD()
        {
            CargarDeudoresDesdeBaseDatos();
            UpdateDashboardKPIs();
            SetNextId();
            DebtorsView.Refresh();
        }

        /// <summary>
        /// The source collection for the grid. Replacing an item by index, rather than editing it
        /// in place, is how updated debtors reach the UI.
        /// </summary>
        public ObservableCollection<Deudor> Debtors { get; } = new ObservableCollection<Deudor>();
        /// <summary>
        /// The filtered view over Debtors; its filter predicate is MatchesSearch.
        /// </summary>
        public ICollectionView DebtorsView { get; }

        /// <summary>
        /// The constructor has already loaded the data, so the first time the control is shown it
        /// skips the reload. Every later showing reloads from the database.
        /// </summary>
        private bool _primeraVisibilidad = true;

        /// <summary>
        /// Runs when the control becomes visible. The work is deferred to Input priority, so it
        /// happens after the visibility change has been processed.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                bool recargar = !_primeraVisibilidad;
                _primeraVisibilidad = false;
                Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                {
                    // Visibility may have flipped back before the deferred action ran; in that
                    // case nothing is done.
                    if (!IsVisible) return;
                    if (recargar)
                        RecargarDesdeBD();
                    Focus();
                    FocusSearch();
                    // This runs before FocusSearch's own queued action. The control gets keyboard
                    // focus first, and the phone box receives it a moment later.
                    Keyboard.Focus(this);
                }));
            }
        }

        /// <summary>
        /// A click on empty grid space sends focus back to the phone box, the first field of the
        /// loan form.
        /// </summary>
        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            FocusSearch();
        }

        /// <summary>
        /// Restarts the clock that Unloaded stopped, so a control that is re-added to the tree
        /// keeps updating its time.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (_clockTimer is not null && !_clockTimer.IsEnabled)
            {
                _clockTimer.Start();
            }

            FocusSearch();
        }

        /// <summary>
        /// True only while the history overlay is on screen.
        /// </summary>
        public bool TieneModalActivo => HistorialOverlay != null && HistorialOverlay.Visibility == Visibility.Visible;

        /// <summary>
        /// Returns true when it consumed Escape by closing the history overlay. False tells the
        /// caller that nothing modal was open.
        /// </summary>
        public bool ManejarEscape()
        {
            if (HistorialOverlay != null && HistorialOverlay.Visibility == Visibility.Visible)
            {
                HistorialOverlay.Visibility = Visibility.Collapsed;
                FocusSearch();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only acts while the overlay is visible; otherwise focus moves freely.
        /// </summary>
        private void Prestamos_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (HistorialOverlay != null && HistorialOverlay.Visibility == Visibility.Visible)
            {
                ModalFocusHelper.ProtegerFoco(e, HistorialOverlay);
            }
        }

        /// <summary>
        /// Escape first closes the overlay when one is open. Otherwise it hides this control and
        /// asks MainWindow to return to the menu. Either way the key is marked handled.
        /// </summary>
        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                if (ManejarEscape())
                {
                    e.Handled = true;
                    return;
                }

                Visibility = Visibility.Collapsed;
                if (Application.Current.MainWindow is MainWindow mainWindow)
                {
                    mainWindow.RegresarAlMenu();
                }
                e.Handled = true;
                return;
            }

            // Because this is a Preview handler, marking Enter handled stops the bubbling KeyDown.
            // After a successful add, the first Enter in the phone box only clears the message,
            // and a second Enter moves on to the name box.
            if (e.Key == Key.Enter && _successStatusVisible)
            {
                StatusText.Text = string.Empty;
                _successStatusVisible = false;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Enter moves through the form: phone to name to concept to amount. Enter in the amount
        /// box submits the loan. Enter is marked handled for every sender, so it never reaches the
        /// default button behaviour.
        /// </summary>
        private void DebtorField_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            if (sender == DebtorPhoneBox)
            {
                DebtorNameBox.Focus();
                DebtorNameBox.SelectAll();
            }
            else if (sender == DebtorNameBox)
            {
                ConceptBox.Focus();
                ConceptBox.SelectAll();
            }
            else if (sender == ConceptBox)
            {
                AmountBox.Focus();
                AmountBox.SelectAll();
            }
            else if (sender == AmountBox)
            {
                // Calls the same handler as the Add button, so keyboard submission goes through
                // the same validation.
                AddButton_Click(this, new RoutedEventArgs());
            }
            e.Handled = true;
        }

        /// <summary>
        /// Enter in the payment box records the payment, the same as the Pay button.
        /// </summary>
        private void PaymentAmountBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ApplyPayment();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Despite its name, this focuses the phone box, not SearchBox. It is queued at Input
        /// priority on the application dispatcher so it runs after pending layout and visibility
        /// changes.
        /// </summary>
        private void FocusSearch()
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                // Guards against the deferred action running before the named elements exist.
                if (DebtorPhoneBox is not null)
                {
                    Focus();
                    DebtorPhoneBox.Focus();
                    Keyboard.Focus(DebtorPhoneBox);
                }
            }));
        }

        /// <summary>
        /// Only radio buttons with a string Tag change the filter. Refresh re-runs MatchesSearch
        /// over every debtor.
        /// </summary>
        private void FilterDebtors_Click(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton rb && rb.Tag is string tag)
            {
                _currentFilter = tag;
                DebtorsView.Refresh();
            }
        }

        /// <summary>
        /// The state filter comes first: "Pending" keeps balances above zero and "Settled" keeps
        /// zero or negative balances. The search text is then matched, without regard to case, as a
        /// substring of the id, name, phone or concept. For example, "12" matches ids 12 and 120
        /// and any phone containing 12.
        /// </summary>
        private bool MatchesSearch(object item)
        {
            if (item is not Deudor d) return false;

            // Filtro por Estado
            if (_currentFilter == "Pending" && d.SaldoRestante <= 0) return false;
            if (_currentFilter == "Settled" && d.SaldoRestante > 0) return false;

            string search = SearchBox.Text.Trim();
            // An empty or whitespace-only search keeps every debtor that passed the state filter.
            if (string.IsNullOrEmpty(search)) return true;

            return d.Id.ToString(CultureInfo.InvariantCulture).Contains(search, StringComparison.OrdinalIgnoreCase) ||
                   d.Nombre.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                   d.Telefono.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                   d.Concepto.Contains(search, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The placeholder shows only when the box is completely empty. A single space hides it,
        /// although MatchesSearch trims it away.
        /// </summary>
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            DebtorsView.Refresh();
        }

        /// <summary>
        /// Copies the selected debtor into the form and resets the status line. When the selection
        /// is cleared, including programmatically by the delete and clear handlers, the form is
        /// emptied and the next id is shown instead.
        /// </summary>
        private void DebtorGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _selectedDebtor = DebtorGrid.SelectedItem as Deudor;
            UpdateSelectionButtons();
            StatusText.Text = string.Empty;
            _successStatusVisible = false;

            if (_selectedDebtor is null)
            {
                ClearForm();
                SetNextId();
                return;
            }

            DebtorIdBox.Text = _selectedDebtor.Id.ToString(CultureInfo.InvariantCulture);
            DebtorNameBox.Text = _selectedDebtor.Nombre;
            DebtorPhoneBox.Text = _selectedDebtor.Telefono;
            ConceptBox.Text = _selectedDebtor.Concepto;
            // Amounts use invariant "0.00", for example 1234.5 becomes "1234.50". TryParseAmount
            // reads this back through its en-US attempt.
            AmountBox.Text = _selectedDebtor.MontoOriginal.ToString("0.00", CultureInfo.InvariantCulture);
            // A limit of zero means no limit and is shown as an empty box. TryReadLoanForm turns
            // an empty box back into 0.
            CreditLimitBox.Text = _selectedDebtor.LimiteCredito > 0 ? _selectedDebtor.LimiteCredito.ToString("0.00", CultureInfo.InvariantCulture) : string.Empty;
            InterestEnabledCheckBox.IsChecked = _selectedDebtor.TieneInteres;
            // "0.##" drops trailing zeros: 5 shows as "5" and 2.5 shows as "2.5".
            InterestValueBox.Text = _selectedDebtor.PorcentajeInteres > 0
                ? _selectedDebtor.PorcentajeInteres.ToString("0.##", CultureInfo.InvariantCulture)
                : string.Empty;
            // The combos are set before ActualizarVistaInteres, so the preview uses the debtor's
            // stored type and frequency.
            SeleccionarTipoInteresCombo(_selectedDebtor.TipoInteres);
            SeleccionarFrecuenciaInteresCombo(_selectedDebtor.FrecuenciaInteres);
            ActualizarVistaInteres();
            PaymentAmountBox.Clear();
        }

        /// <summary>
        /// Adds a new loan, or merges the charge into an open account whose name matches. Merging
        /// skips the premium row limit and the new-account limit check, but applies the credit
        /// limit through ExcederiaLimite.
        /// </summary>
        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            if (!CanWrite() || !TryReadLoanForm(out string name, out string concept, out decimal amount, out decimal limiteCredito, out bool tieneInteres, out decimal valorInteres, out string tipoInteres))
            {
                return;
            }

            string phone = DebtorPhoneBox.Text.Trim();
            // Only accounts with a balance above zero are reused. Settled accounts with the same
            // name get a new row. When several open accounts match, the one with the highest id is
            // chosen.
            var existingDebtor = Debtors
                .Where(debtor =>
                    string.Equals(debtor.Nombre, name, StringComparison.OrdinalIgnoreCase) &&
                    debtor.SaldoRestante > 0)
                .OrderByDescending(debtor => debtor.Id)
                .FirstOrDefault();
            if (existingDebtor is not null)
            {
                // Works on a copy, so the object in Debtors stays unchanged if the limit check or
                // the save fails.
                var updatedDebtor = CopyDebtor(existingDebtor);
                // Usar el unico limite vigente: si el usuario ingreso uno nuevo, predomina sobre el guardado
                if (limiteCredito > 0)
                {
                    updatedDebtor.LimiteCredito = limiteCredito;
                }
                // Checked against the limit just chosen. The message quotes that limit and the
                // current balance.
                if (updatedDebtor.ExcederiaLimite(amount))
                {
                    var culture = CultureInfo.GetCultureInfo("es-MX");
                    ShowStatus($"El monto excede el limite de credito de {updatedDebtor.LimiteCredito.ToString("C2", culture)} (saldo actual: {updatedDebtor.SaldoRestante.ToString("C2", culture)}).", false);
                    AmountBox.Focus();
                    return;
                }

                // The new charge accumulates into the original amount, e.g. 200.00 + 150.00 =
                // 350.00. Interest earned so far is folded in first, so the new base does not
                // re-price it.
                updatedDebtor.ConsolidarInteresYReiniciarPeriodo();
                updatedDebtor.MontoOriginal += amount;
                // Appends the new concept with "; ". For example, "Pan x2" plus "Leche x1" gives
                // "Pan x2; Leche x1", which the history view later splits into blocks.
                updatedDebtor.Concepto = CombineConcepts(updatedDebtor.Concepto, concept);
                // The interest settings change only when the interest box is checked. An account
                // that already had interest and is merged with the box unchecked keeps its current
                // interest terms.
                if (tieneInteres)
                {
                    string nuevaFrecuencia = ObtenerFrecuenciaInteresSeleccionada();
                    // Different frequency, type or rate folds in the interest earned so far before
                    // the new terms apply. Matching terms keep the running period.
                    if (updatedDebtor.TieneInteres && (
                        !string.Equals(updatedDebtor.FrecuenciaInteres, nuevaFrecuencia, StringComparison.OrdinalIgnoreCase) ||
                        !string.Equals(updatedDebtor.TipoInteres, tipoInteres, StringComparison.OrdinalIgnoreCase) ||
                        updatedDebtor.PorcentajeInteres != valorInteres))
                    {
                        updatedDebtor.ConsolidarInteresYReiniciarPeriodo();
                    }
                    else if (!updatedDebtor.TieneInteres)
                    {
                        // An account that had no interest starts its interest period now.
                        updatedDebtor.FechaInicioInteres = DateTime.Now;
                    }

                    updatedDebtor.TieneInteres = true;
                    updatedDebtor.PorcentajeInteres = valorInteres;
                    updatedDebtor.TipoInteres = tipoInteres;
                    updatedDebtor.FrecuenciaInteres = nuevaFrecuencia;
                }

                // A blank phone box keeps the stored phone, unlike ModifyButton_Click, which
                // overwrites it.
                if (!string.IsNullOrWhiteSpace(phone))
                {
                    updatedDebtor.Telefono = phone;
                }

                // TrySave has already shown the error, so this only stops before touching the UI
                // collection.
                if (!TrySave(new[] { updatedDebtor }))
                {
                    return;
                }

                // The copy replaces the old object at the same index. The search is cleared so the
                // merged row is visible when it is selected.
                ReplaceDebtor(existingDebtor, updatedDebtor);
                ClearSearchAndSelect(updatedDebtor);
                UpdateDashboardKPIs();
                ShowStatus("Monto sumado a la cuenta existente del cliente.", true);
                return;
            }

            // The row count includes settled accounts, so deleting rows is what frees slots. This
            // is reached only when a new account would be created.
            if (!LicenciaService.EsPremium() && Debtors.Count >= 5)
            {
                LicenciaService.MostrarMensajePremium("Limite de 5 prestamos");
                return;
            }

            // An amount equal to the limit is allowed. For example, with a limit of 500, an amount
            // of 600 is rejected and 500 passes.
            if (limiteCredito > 0 && amount > limiteCredito)
            {
                var culture = CultureInfo.GetCultureInfo("es-MX");
                ShowStatus($"La deuda inicial ({amount.ToString("C2", culture)}) supera el limite de credito ({limiteCredito.ToString("C2", culture)}).", false);
                AmountBox.Focus();
                return;
            }

            // The interest start date is set to now whether or not interest is enabled.
            var newDebtor = new Deudor
            {
                Id = 0,
                Nombre = name,
                Telefono = phone,
                Concepto = concept,
                MontoOriginal = amount,
                TotalAbonado = 0,
                LimiteCredito = limiteCredito,
                TieneInteres = tieneInteres,
                PorcentajeInteres = valorInteres,
                TipoInteres = tipoInteres,
                FrecuenciaInteres = ObtenerFrecuenciaInteresSeleccionada(),
                FechaInicioInteres = DateTime.Now
            };

            // The debtor is added to Debtors only after the save succeeds.
            if (!TrySave(new[] { newDebtor }))
            {
                return;
            }

            // Focus returns to the phone box, ready for the next entry.
            DebtorPhoneBox.Focus();
            DebtorPhoneBox.SelectAll();
            Debtors.Add(newDebtor);
            ClearSearchAndSelect(newDebtor);
            UpdateDashboardKPIs();
            // Recomputes the id box now that the collection has grown.
            SetNextId();
            ShowStatus("Prestamo añadido.", true);
        }

        /// <summary>
        /// Deletes the selected debtor and its payments from the database, then removes the row
        /// from the list. The outer catch turns any other failure, such as opening the connection,
        /// into a toast.
        /// </summary>
        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!CanWrite() || _selectedDebtor is null)
                {
                    return;
                }

                // The selection is captured before it is cleared, because clearing
                // DebtorGrid.SelectedItem raises SelectionChanged. That handler empties the form
                // and nulls _selectedDebtor.
                var selectedDebtor = _selectedDebtor;
                DebtorGrid.SelectedItem = null;
                _selectedDebtor = null;

                // Usar transaccion para eliminar abonos y deudor atomicamente
                using (var connection = DatabaseHelper.GetConnection())
                {
                    using (var transaction = connection.BeginTransaction())
                    {
                        try
                        {
                            using (var cmd = connection.CreateCommand())
                            {
                                cmd.Transaction = transaction;
                                cmd.CommandText = "DELETE FROM Abonos WHERE DeudorId = @id;";
                                cmd.Parameters.AddWithValue("@id", selectedDebtor.Id);
                                cmd.ExecuteNonQuery();
                            }

                            using (var cmd = connection.CreateCommand())
                            {
                                cmd.Transaction = transaction;
                                cmd.CommandText = "DELETE FROM Deudores WHERE Id = @id;";
                                cmd.Parameters.AddWithValue("@id", selectedDebtor.Id);
                                cmd.ExecuteNonQuery();
                            }

                            transaction.Commit();
                        }
                        catch (Exception exInTxt)
                        {
                            // On failure the transaction is rolled back and the method returns.
                            // The debtor stays in Debtors but is no longer selected.
                            transaction.Rollback();
                            ToastNotification.Show("Error al eliminar en base de datos: " + exInTxt.Message, ToastType.Error);
                            return;
                        }
                    }
                }

                // The row is removed from the UI only after the commit.
                Debtors.Remove(selectedDebtor);

                ClearForm();
                SetNextId();
                UpdateSelectionButtons();
                UpdateDashboardKPIs();
                ToastNotification.Show("Registro de deudor eliminado correctamente.", ToastType.Success);
            }
            catch (Exception ex)
            {
                ToastNotification.Show("Error inesperado: " + ex.Message, ToastType.Error);
            }
        }

        /// <summary>
        /// Overwrites the selected debtor's details from the form. The interest state is adjusted
        /// according to how the interest settings changed.
        /// </summary>
        private void ModifyButton_Click(object sender, RoutedEventArgs e)
        {
            if (!CanWrite() || _selectedDebtor is null ||
                !TryReadLoanForm(out string name, out string concept, out decimal amount, out decimal limiteCredito, out bool tieneInteres, out decimal valorInteres, out string tipoInteres))
            {
                return;
            }

            // The debt cannot drop below what has already been paid. For example, with 300 paid,
            // an amount of 250 is rejected and 300 is allowed.
            if (amount < _selectedDebtor.TotalAbonado)
            {
                ShowStatus("La deuda original no puede ser menor que el total abonado.", false);
                AmountBox.Focus();
                return;
            }

            var oldDebtor = _selectedDebtor;
            var updatedDebtor = CopyDebtor(oldDebtor);
            updatedDebtor.Nombre = name;
            updatedDebtor.Telefono = DebtorPhoneBox.Text.Trim();
            updatedDebtor.Concepto = concept;
            updatedDebtor.MontoOriginal = amount;
            // The limit is overwritten, so an empty limit box removes an existing limit.
            updatedDebtor.LimiteCredito = limiteCredito;
            string nuevaFrecuencia = ObtenerFrecuenciaInteresSeleccionada();
            // Four cases. Interest turned off clears the accumulated interest. Interest newly
            // turned on restarts at zero from now. Changed terms consolidate the interest earned
            // under the old terms. Unchanged terms keep both the start date and the accumulated
            // amount.
            if (!tieneInteres)
            {
                updatedDebtor.InteresAcumulado = 0;
            }
            else if (!oldDebtor.TieneInteres)
            {
                updatedDebtor.InteresAcumulado = 0;
                updatedDebtor.FechaInicioInteres = DateTime.Now;
            }
            else if (!string.Equals(oldDebtor.FrecuenciaInteres, nuevaFrecuencia, StringComparison.OrdinalIgnoreCase) ||
                     !string.Equals(oldDebtor.TipoInteres, tipoInteres, StringComparison.OrdinalIgnoreCase) ||
                     oldDebtor.PorcentajeInteres != valorInteres)
            {
                // The copy still carries the old rate, type and frequency at this point, so
                // consolidation prices the elapsed time with the old terms.
                updatedDebtor.ConsolidarInteresYReiniciarPeriodo();
            }

            // The new terms are written only after the branches above have used the old ones.
            updatedDebtor.TieneInteres = tieneInteres;
            updatedDebtor.PorcentajeInteres = valorInteres;
            updatedDebtor.TipoInteres = tipoInteres;
            updatedDebtor.FrecuenciaInteres = nuevaFrecuencia;

            if (!TrySave(new[] { updatedDebtor }))
            {
                return;
            }

            ReplaceDebtor(oldDebtor, updatedDebtor);
            // The row is selected again only if the current filter and search still let it
            // through.
            if (DebtorsView.Contains(updatedDebtor))
            {
                SelectDebtor(updatedDebtor);
            }

            UpdateDashboardKPIs();
            ShowStatus("Prestamo modificado.", true);
        }

        private void PayButton_Click(object sender, RoutedEventArgs e)
        {
            ApplyPayment();
        }

        /// <summary>
        /// Pays off the full remaining balance through the normal payment path. The balance is
        /// written in invariant format so TryParseAmount can read it back, for example "1234.56".
        /// </summary>
        private void LiquidateButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedDebtor is not null && _selectedDebtor.SaldoRestante > 0)
            {
                PaymentAmountBox.Text = _selectedDebtor.SaldoRestante.ToString(CultureInfo.InvariantCulture);
                ApplyPayment();
            }
        }

        /// <summary>
        /// The checks run in order: writable and selected, balance open, cash shift open, amount
        /// positive and parseable, amount not above the balance. The first failure shows a message
        /// and stops.
        /// </summary>
        private void ApplyPayment()
        {
            if (!CanWrite() || _selectedDebtor is null)
            {
                ShowStatus("Selecciona un cliente antes de registrar un abono.", false);
                return;
            }

            if (_selectedDebtor.SaldoRestante <= 0)
            {
                ShowStatus("Este prestamo ya esta completamente saldado.", false);
                return;
            }

            // Payments require an active cash shift from TurnoCajaManager.
            if (TurnoCajaManager.ObtenerTurnoActivo() is null)
            {
                ShowStatus("Debes abrir turno de caja (ingresar un fondo) para recibir abonos.", false);
                PaymentAmountBox.Focus();
                return;
            }

            var culture = CultureInfo.GetCultureInfo("es-MX");
            if (!TryParseAmount(PaymentAmountBox.Text.Trim(), out decimal amount) || amount <= 0)
            {
                ShowStatus("Introduce un monto de abono valido y mayor a $0.00.", false);
                PaymentAmountBox.Focus();
                return;
            }
            // Compared with the balance before interest is consolidated below.
            if (amount > _selectedDebtor.SaldoRestante)
            {
                ShowStatus($"El abono ({amount.ToString("C2", culture)}) no puede superar la deuda restante ({_selectedDebtor.SaldoRestante.ToString("C2", culture)}).", false);
                PaymentAmountBox.Focus();
                return;
            }

            // Guardar referencia a la version original para actualizar UI correctamente
            Deudor oldDebtor = _selectedDebtor;

            // The payment is inserted at index 0, keeping Abonos newest-first.
            // FormatearMensajeWhatsApp and the printed statement read the latest payments from the
            // front of the list.
            var updatedDebtor = CopyDebtor(oldDebtor);
            var abono = new Abono { Id = 0, DeudorId = updatedDebtor.Id, Fecha = DateTime.Now, Monto = amount };
            updatedDebtor.Abonos.Insert(0, abono);
            // Interest is consolidated before TotalAbonado grows, so the payment is applied after
            // the interest earned up to now.
            updatedDebtor.ConsolidarInteresYReiniciarPeriodo();
            updatedDebtor.TotalAbonado += amount;

            // Abono atomico: se registra tambien como venta de tipo "Abono"
            try
            {
                // All three strings follow the same radio test: cash, then card, otherwise
                // transfer. Only cash yields the movement type "Entrada"; card and transfer both
                // yield "Abono".
                string metodoAbonoTxt = RbAbonoEfectivo?.IsChecked == true ? "efectivo" : (RbAbonoTarjeta?.IsChecked == true ? "tarjeta" : "transferencia");
                string tipoMov = RbAbonoEfectivo?.IsChecked == true ? "Entrada" : "Abono";
                string metodoEnum = RbAbonoEfectivo?.IsChecked == true ? "Efectivo" : (RbAbonoTarjeta?.IsChecked == true ? "Tarjeta" : "Transferencia");

                // The payment is also recorded as a sale with Estado "Abono", paid exactly and
                // with no change given. PagoTransferencia gets the amount only when neither cash
                // nor card is checked.
                var ventaAbono = new Venta
                {
                    Id = 0,
                    FechaHora = DateTime.Now,
                    Total = amount,
                    PagoCon = amount,
                    Cambio = 0,
                    Estado = "Abono",
                    MetodoPago = metodoEnum,
                    PagoEfectivo = RbAbonoEfectivo?.IsChecked == true ? amount : 0m,
                    PagoTarjeta = RbAbonoTarjeta?.IsChecked == true ? amount : 0m,
                    PagoTransferencia = (RbAbonoEfectivo?.IsChecked != true && RbAbonoTarjeta?.IsChecked != true) ? amount : 0m,
                    Productos = new List<DetalleVenta>
                    {
                        new DetalleVenta
                        {
                            // A single line item carries the payment, with no product id, zero
                            // cost and zero profit.
                            Id = 0,
                            ProductoId = 0,
                            VentaId = 0,
                            Nombre = "Abono de " + updatedDebtor.Nombre,
                            Cantidad = 1,
                            Costo = 0,
                            Ganancia = 0,
                            Precio = amount,
                            Categoria = "Abono"
                        }
                    }
                };

                // The updated debtor, the movement type and amount, a readable description, and
                // the sale are passed together in one call.
                PrestamoDB.RegistrarAbonoAtomico(
                    new[] { updatedDebtor },
                    tipoMov,
                    amount,
                    "Abono de " + updatedDebtor.Nombre + " de " + amount.ToString("C2", culture) + " en " + metodoAbonoTxt,
                    ventaAbono);

                // Reemplazo de objeto deudor para UI
                ReplaceDebtor(oldDebtor, updatedDebtor);
                SelectDebtor(updatedDebtor);
                UpdateDashboardKPIs();
                UpdateSelectionButtons();
                PaymentAmountBox.Clear();

                // A balance of exactly zero after the update picks the "liquidada" message.
                string feedback = updatedDebtor.SaldoRestante == 0 
                    ? "Deuda liquidada (" + amount.ToString("C2", culture) + " en " + metodoAbonoTxt + ")." 
                    : "Abono de " + amount.ToString("C2", culture) + " en " + metodoAbonoTxt + " registrado.";

                ShowStatus(feedback, true);
            }
            catch (Exception ex)
            {
                // Deshacer la suma visual si falla el guardado
                Debtors.Clear();
                try
                {
                    foreach (var d in PrestamoDB.Load()) Debtors.Add(d);
                }
                catch
                {
                    // If even the reload fails, writes are blocked and the buttons are disabled.
                    _loadFailed = true;
                    UpdateSelectionButtons();
                }
                DebtorsView.Refresh();
                ToastNotification.Show("Error critico al procesar abono: " + ex.Message, ToastType.Error);
            }
        }

        /// <summary>
        /// Premium only. Builds a reminder from the configured template and opens it in WhatsApp
        /// Web. The number comes from the phone box, not from the stored debtor.
        /// </summary>
        private void WhatsAppButton_Click(object sender, RoutedEventArgs e)
        {
            if (!LicenciaService.EsPremium())
            {
                LicenciaService.MostrarMensajePremium("Cobranza por WhatsApp");
                return;
            }
            
            if (_selectedDebtor is null) return;

            string phone = DebtorPhoneBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(phone))
            {
                ShowStatus("Ingresa el numero celular del cliente (10 digitos).", false);
                DebtorPhoneBox.Focus();
                return;
            }

            // Only digits are kept: "(12) 3456-7890" becomes "1234567890". Exactly 10 digits get
            // "52" prepended, giving "521234567890".
            string digits = new string(phone.Where(char.IsDigit).ToArray());
            if (digits.Length == 10)
            {
                digits = "52" + digits;
            }

            // Fewer than 10 digits is rejected. Numbers with 11 or more digits are used as typed.
            if (digits.Length < 10)
            {
                ShowStatus("El numero celular no es valido.", false);
                DebtorPhoneBox.Focus();
                return;
            }

            var config = AppConfig.Load();
            string mensaje = FormatearMensajeWhatsApp(_selectedDebtor, config);

            // Abre WhatsApp Web
            string url = $"https://web.whatsapp.com/send?phone={digits}&text={Uri.EscapeDataString(mensaje)}";

            // UseShellExecute lets the operating system open the URL in the default browser.
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
                ToastNotification.Show("Abriendo WhatsApp para " + _selectedDebtor.Nombre, ToastType.Success);
            }
            catch (Exception exsav)
            {
                ToastNotification.Show("No se pudo abrir el navegador: " + exsav.Message, ToastType.Error);
            }
        }

        /// <summary>
        /// Formatea el mensaje de WhatsApp personalizado sustituyendo etiquetas y la lista de productos con viñetas.
        /// </summary>
        public static string FormatearMensajeWhatsApp(Deudor deudor, AppConfig config)
        {
            // The built-in template applies when the configured one is blank or whitespace.
            CultureInfo culture = CultureInfo.GetCultureInfo("es-MX");
            string template = !string.IsNullOrWhiteSpace(config.MensajeWhatsAppRecordatorio)
                ? config.MensajeWhatsAppRecordatorio
                : "Hola {CLIENTE}, te recordamos de {NEGOCIO} que tienes un saldo pendiente de {SALDO} por concepto de: {CONCEPTO}. ¡Agradecemos tu pronto pago!";

            // Desglosar y formatear items de venta con viñetas (•)
            var pedidos = (deudor.Concepto ?? string.Empty)
                .Split(new[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => x.Length > 0)
                .ToList();

            string listaFormateada = pedidos.Count > 0
                ? string.Join("\n", pedidos.Select(i => "• " + i))
                : "• Sin detalle registrado";

            // Ultimo abono
            string ultimoAbonoTxt = deudor.Abonos is { Count: > 0 }
                ? $"{deudor.Abonos[0].Monto.ToString("C2", culture)} ({deudor.Abonos[0].Fecha:dd/MM/yyyy})"
                : "Sin abonos aun";

            // Each placeholder is replaced wherever it appears; unknown braces are left as typed.
            // {FECHA} and {HORA} use the moment the message is built.
            return template
                .Replace("{CLIENTE}", deudor.Nombre ?? string.Empty)
                .Replace("{NEGOCIO}", config.NombreNegocio ?? string.Empty)
                .Replace("{SALDO}", deudor.SaldoRestante.ToString("C2", culture))
                .Replace("{CONCEPTO}", deudor.Concepto ?? string.Empty)
                .Replace("{LISTA}", listaFormateada)
                .Replace("{FECHA}", DateTime.Now.ToString("dd/MM/yyyy", culture))
                .Replace("{HORA}", DateTime.Now.ToString("hh:mm tt", culture))
                .Replace("{ORIGINAL}", deudor.MontoOriginal.ToString("C2", culture))
                .Replace("{ABONADO}", deudor.TotalAbonado.ToString("C2", culture))
                .Replace("{INTERES}", deudor.InteresCalculado.ToString("C2", culture))
                .Replace("{ULTIMO_ABONO}", ultimoAbonoTxt);
        }

        private void ViewHistoryButton_Click(object sender, RoutedEventArgs e)
        {
            MostrarHistorial();
        }

        private void DebtorGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            MostrarHistorial();
        }

        /// <summary>
        /// Fills the account header, binds the payment list, rebuilds the debt cards, opens on the
        /// debts tab, and shows the overlay with focus on it.
        /// </summary>
        private void MostrarHistorial()
        {
            if (_selectedDebtor is null) return;
            var culture = CultureInfo.GetCultureInfo("es-MX");
            HistoryClientName.Text = "Estado de Cuenta: " + _selectedDebtor.Nombre;
            HistorySummaryText.Text = $"Original: {_selectedDebtor.MontoOriginal.ToString("C2", culture)} | Total Abonado: {_selectedDebtor.TotalAbonado.ToString("C2", culture)} | Pendiente: {_selectedDebtor.SaldoRestante.ToString("C2", culture)}";
            HistoryMontoTotalText.Text = _selectedDebtor.SaldoRestante.ToString("C2", culture);
            AbonosListControl.ItemsSource = _selectedDebtor.Abonos;
            NoAbonosMessage.Visibility = _selectedDebtor.Abonos.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Poblar vista de Qué se le Fió
            ConstruirVistaDeudas(_selectedDebtor);
            ActivarTabDeudas();

            HistorialOverlay.Visibility = Visibility.Visible;
            HistorialOverlay.Focus();
        }

        /// <summary>
        /// Prints a plain-text account statement on the configured printer. Any exception while
        /// building or printing becomes a toast.
        /// </summary>
        private void PrintStatementButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedDebtor is null) return;

            var config = AppConfig.Load();
            if (!TicketService.EsImpresoraConfiguradaValida(config.ImpresoraSeleccionada))
            {
                ToastNotification.Show("No hay impresora configurada en Ajustes.", ToastType.Warning);
                return;
            }

            try
            {
                StringBuilder ticketBuilder = new StringBuilder();
                // A configured width of zero or less falls back to 32 characters.
                int ancho = config.AnchoTicketCaracteres > 0 ? config.AnchoTicketCaracteres : 32;
                CultureInfo culture = CultureInfo.GetCultureInfo("es-MX");

                // Encabezado
                ticketBuilder.AppendLine(TicketService.CentrarTexto(config.NombreNegocio ?? "NEGOCIO", ancho));
                ticketBuilder.AppendLine(TicketService.CentrarTexto("ESTADO DE CUENTA", ancho));
                ticketBuilder.AppendLine(new string('-', ancho));

                // Datos del cliente
                ticketBuilder.AppendLine($"Cliente: {_selectedDebtor.Nombre}");
                ticketBuilder.AppendLine($"Fecha: {DateTime.Now:dd/MM/yyyy hh:mm tt}");
                ticketBuilder.AppendLine(new string('-', ancho));

                // Resumen
                ticketBuilder.AppendLine($"Monto Original: {_selectedDebtor.MontoOriginal.ToString("C2", culture)}");
                ticketBuilder.AppendLine($"Total Abonado:  {_selectedDebtor.TotalAbonado.ToString("C2", culture)}");
                ticketBuilder.AppendLine(new string('-', ancho));
                ticketBuilder.AppendLine(TicketService.AlinearDerecha("SALDO PENDIENTE: " + _selectedDebtor.SaldoRestante.ToString("C2", culture), ancho));
                ticketBuilder.AppendLine(new string('-', ancho));

                // Historial
                if (_selectedDebtor.Abonos.Count > 0)
                {
                    ticketBuilder.AppendLine(TicketService.CentrarTexto("ULTIMOS ABONOS", ancho));
                    // Prints the three most recent payments, because the list is newest-first.
                    foreach (var abono in _selectedDebtor.Abonos.Take(3))
                    {
                        string fecha = abono.Fecha.ToString("dd/MM/yy");
                        string monto = abono.Monto.ToString("C2", culture);
                        // The padding right-aligns the amount. At width 32, an 8-character date
                        // and "$150.00" (7 characters) leave 17 spaces. At least one space is kept
                        // when the line would overflow.
                        int espacios = ancho - fecha.Length - monto.Length;
                        ticketBuilder.AppendLine($"{fecha}{new string(' ', Math.Max(1, espacios))}{monto}");
                    }
                    ticketBuilder.AppendLine(new string('-', ancho));
                }

                ticketBuilder.AppendLine(TicketService.CentrarTexto("Guarde este recibo.", ancho));
                ticketBuilder.AppendLine("\n\n");

                // ImprimirTextoFisico reports failure through its return value. An empty error
                // text gets a generic connection message.
                if (TicketService.ImprimirTextoFisico(config.ImpresoraSeleccionada, ticketBuilder.ToString(), out string error))
                {
                    ToastNotification.Show("Estado de cuenta enviado a imprimir.", ToastType.Success);
                }
                else
                {
                    string opa = string.IsNullOrWhiteSpace(error) ? "No se pudo conectar a la impresora." : "Error al imprimir: " + error;
                    ToastNotification.Show(opa, ToastType.Error);
                }
            }
            catch (Exception ex)
            {
                ToastNotification.Show("Error al imprimir: " + ex.Message, ToastType.Error);
            }
        }

        // Constructor visual de bloques de deudas con decodificacion de fecha + productos
        private void ConstruirVistaDeudas(Deudor deudor)
        {
            // Rebuilds the cards from scratch each time the overlay opens.
            DeudasContainerPanel.Children.Clear();
            CultureInfo culture = CultureInfo.GetCultureInfo("es-MX");

            // Separar bloques por pipe '|' o punto y coma
            string[] bloques = (deudor.Concepto ?? string.Empty).Split(new[] { '|', ';' }, StringSplitOptions.RemoveEmptyEntries);

            if (bloques.Length == 0)
            {
                DeudasContainerPanel.Children.Add(new TextBlock
                {
                    Text = "Sin desglose de productos registrado.",
                    FontSize = 13,
                    Foreground = (Brush)FindResource("ThemeMutedForeground"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 20, 0, 20)
                });
                return;
            }

            foreach (var bloque in bloques)
            {
                string blo = bloque.Trim();
                if (string.IsNullOrEmpty(blo)) continue;

                string fechaEncabezado = "Registro de Deuda";
                string itemsTrabajo = blo;

                // Decodificar fecha si viene prefijada (ej "2026-07-15: Pan x3, Leche x1")
                int colonIndex = blo.IndexOf(':');
                // Only a colon at positions 1 through 22 counts as a prefix. For example, "Pedido:
                // Pan" gets the header "Fecha: Pedido" and the items "Pan". A colon further in
                // stays part of the item text.
                if (colonIndex > 0 && colonIndex <= 22)
                {
                    fechaEncabezado = "Fecha: " + blo.Substring(0, colonIndex).Trim();
                    itemsTrabajo = blo.Substring(colonIndex + 1).Trim();
                }

                // Fecha Header
                DeudasContainerPanel.Children.Add(new TextBlock
                {
                    Text = fechaEncabezado,
                    FontSize = 13,
                    FontWeight = FontWeights.Bold,
                    Foreground = (Brush)FindResource("ThemeTextForeground"),
                    Margin = new Thickness(2, 4, 0, 6)
                });

                // Tarjeta Individual
                var tarjetaBorde = new Border
                {
                    Background = (Brush)FindResource("ThemeSurfaceBackground"),
                    BorderBrush = (Brush)FindResource("ThemeBorder"),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(14, 10, 14, 10),
                    CornerRadius = new CornerRadius(12),
                    Margin = new Thickness(0, 0, 0, 12)
                };

                var panelInterno = new StackPanel();

                // Header estructurado a bloques: Cantidad | Producto | Precio
                var headerGrid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
                // Fixed 65 and 80 pixel columns around a star column. Item rows below use the same
                // widths so the columns line up.
                headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(65) });
                headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });

                var headerCant = new TextBlock { Text = "Cantidad", FontSize = 12, FontWeight = FontWeights.Bold, Foreground = (Brush)FindResource("ThemeTextForeground") };
                var headerProd = new TextBlock { Text = "Producto", FontSize = 12, FontWeight = FontWeights.Bold, Foreground = (Brush)FindResource("ThemeTextForeground"), HorizontalAlignment = HorizontalAlignment.Center };
                var headerPrecio = new TextBlock { Text = "Precio", FontSize = 12, FontWeight = FontWeights.Bold, Foreground = (Brush)FindResource("ThemeTextForeground"), HorizontalAlignment = HorizontalAlignment.Right };

                Grid.SetColumn(headerCant, 0);
                Grid.SetColumn(headerProd, 1);
                Grid.SetColumn(headerPrecio, 2);

                headerGrid.Children.Add(headerCant);
                headerGrid.Children.Add(headerProd);
                headerGrid.Children.Add(headerPrecio);
                panelInterno.Children.Add(headerGrid);

                // Iterar productos
                string[] itemsBruto = itemsTrabajo.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var itemBruto in itemsBruto)
                {
                    string item = itemBruto.Trim();
                    if (string.IsNullOrEmpty(item)) continue;

                    string cantidad = "1";
                    string nombreProd = item;

                    // A trailing " xN" with a numeric N becomes the quantity, case-insensitive.
                    // "Pan dulce x3" gives quantity 3 and name "Pan dulce". "Caja xl" keeps
                    // quantity 1 and the whole text as the name.
                    int seperIdx = item.LastIndexOf(" x", StringComparison.OrdinalIgnoreCase);
                    if (seperIdx > 0)
                    {
                        string suffix = item.Substring(seperIdx + 2).Trim();
                        if (decimal.TryParse(suffix, NumberStyles.Any, CultureInfo.InvariantCulture, out _))
                        {
                            cantidad = suffix;
                            nombreProd = item.Substring(0, seperIdx).Trim();
                        }
                    }

                    // Lookup de precio individual
                    string precioUnitStr = "-";
                    // The exact trimmed name must match a catalog entry, without regard to case.
                    if (_preciosCatalogo.TryGetValue(nombreProd, out decimal pUnit))
                    {
                        precioUnitStr = pUnit.ToString("C2", culture);
                    }
                    else
                    {
                        // Estimador de precio prorrateado para productos que ya no estan en el catalogo (evitar $0.00)
                        if (bloques.Length == 1 && itemsBruto.Length == 1 &&
                            decimal.TryParse(cantidad, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal cantVal) && cantVal > 0)
                        {
                            decimal precioRecuperado = (deudor.MontoOriginal / cantVal);
                            precioUnitStr = precioRecuperado.ToString("C2", culture);
                        }
                    }

                    var itemGrid = new Grid { Margin = new Thickness(0, 4, 0, 4) };
                    itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(65) });
                    itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });

                    var tbCant = new TextBlock { Text = cantidad, FontSize = 13, Foreground = (Brush)FindResource("ThemeTextForeground"), Margin = new Thickness(8, 0, 0, 0) };
                    var tbNom = new TextBlock { Text = nombreProd, FontSize = 13, Foreground = (Brush)FindResource("ThemeTextForeground"), TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center };
                    var tbPrecio = new TextBlock { Text = precioUnitStr, FontSize = 13, Foreground = (Brush)FindResource("ThemeTextForeground"), HorizontalAlignment = HorizontalAlignment.Right };

                    Grid.SetColumn(tbCant, 0);
                    Grid.SetColumn(tbNom, 1);
                    Grid.SetColumn(tbPrecio, 2);

                    itemGrid.Children.Add(tbCant);
                    itemGrid.Children.Add(tbNom);
                    itemGrid.Children.Add(tbPrecio);

                    panelInterno.Children.Add(itemGrid);
                }

                tarjetaBorde.Child = panelInterno;
                DeudasContainerPanel.Children.Add(tarjetaBorde);
            }
        }

        // Tab Interactions
        private void TabDeudas_Click(object sender, RoutedEventArgs e)
        {
            ActivarTabDeudas();
        }

        private void TabAbonos_Click(object sender, RoutedEventArgs e)
        {
            ActivarTabAbonos();
        }

        /// <summary>
        /// Shows the debts panel and makes the right-hand amount the remaining balance. The active
        /// tab gets a direct white foreground; the inactive tab follows theme resources.
        /// </summary>
        private void ActivarTabDeudas()
        {
            PanelDeudasView.Visibility = Visibility.Visible;
            PanelAbonosView.Visibility = Visibility.Collapsed;

            TabDeudasBtn.SetResourceReference(Control.BackgroundProperty, "ThemeAccent");
            TabDeudasBtn.Foreground = Brushes.White;

            TabAbonosBtn.SetResourceReference(Control.BackgroundProperty, "ThemeSurfaceBackground");
            TabAbonosBtn.SetResourceReference(Control.ForegroundProperty, "ThemeTextForeground");

            // Reset parte derecha si selected
            if (_selectedDebtor != null)
            {
                HistoryMontoTotalText.Text = _selectedDebtor.SaldoRestante.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
            }
        }

        /// <summary>
        /// Shows the payments panel and makes the right-hand amount the total paid.
        /// </summary>
        private void ActivarTabAbonos()
        {
            PanelDeudasView.Visibility = Visibility.Collapsed;
            PanelAbonosView.Visibility = Visibility.Visible;

            TabAbonosBtn.SetResourceReference(Control.BackgroundProperty, "ThemeAccent");
            TabAbonosBtn.Foreground = Brushes.White;

            TabDeudasBtn.SetResourceReference(Control.BackgroundProperty, "ThemeSurfaceBackground");
            TabDeudasBtn.SetResourceReference(Control.ForegroundProperty, "ThemeTextForeground");

            if (_selectedDebtor != null)
            {
                HistoryMontoTotalText.Text = _selectedDebtor.TotalAbonado.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
            }
        }

        private void CloseHistory_Click(object sender, RoutedEventArgs e)
        {
            HistorialOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Only clicks on the backdrop itself close the overlay. Clicks on its content have another
        /// OriginalSource.
        /// </summary>
        private void HistorialOverlay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource == HistorialOverlay)
            {
                HistorialOverlay.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Public entry point that reuses the Clear button's handler.
        /// </summary>
        public void LimpiarSeleccion()
        {
            ClearSelectionButton_Click(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Clearing the grid selection also raises SelectionChanged. The explicit resets here keep
        /// the state consistent even when nothing was selected.
        /// </summary>
        private void ClearSelectionButton_Click(object sender, RoutedEventArgs e)
        {
            DebtorGrid.SelectedItem = null;
            _selectedDebtor = null;
            ClearForm();
            SetNextId();
            UpdateSelectionButtons();
            DebtorPhoneBox.Focus();
        }

        /// <summary>
        /// Validates in order: name, amount, credit limit, interest value. It focuses the first bad
        /// field and returns false. Every out value is assigned first, so callers get zeros on
        /// failure. An empty limit box stays 0, meaning no limit, and the interest value is parsed
        /// only when the interest box is checked.
        /// </summary>
        private bool TryReadLoanForm(out string name, out string concept, out decimal amount,
            out decimal limiteCredito, out bool tieneInteres, out decimal valorInteres, out string tipoInteres)
        {
            name = DebtorNameBox.Text.Trim();
            concept = ConceptBox.Text.Trim();
            amount = 0;
            limiteCredito = 0;
            tieneInteres = InterestEnabledCheckBox.IsChecked == true;
            valorInteres = 0;
            tipoInteres = ObtenerTipoInteresSeleccionado();

            if (name.Length == 0)
            {
                ShowStatus("El nombre del deudor es obligatorio.", false);
                DebtorNameBox.Focus();
                return false;
            }

            if (!TryParseAmount(AmountBox.Text, out amount) || amount <= 0)
            {
                ShowStatus("Introduce una deuda valida y mayor que cero.", false);
                AmountBox.Focus();
                return false;
            }

            if (CreditLimitBox is not null && !string.IsNullOrWhiteSpace(CreditLimitBox.Text))
            {
                if (!TryParseAmount(CreditLimitBox.Text, out limiteCredito) || limiteCredito < 0)
                {
                    ShowStatus("Introduce un limite de credito valido (o dejalo vacio para sin limite).", false);
                    CreditLimitBox.Focus();
                    return false;
                }
            }

            if (tieneInteres)
            {
                if (!TryParseAmount(InterestValueBox.Text, out valorInteres) || valorInteres <= 0)
                {
                    ShowStatus("Introduce un porcentaje o monto de interes valido mayor que cero.", false);
                    InterestValueBox.Focus();
                    return false;
                }
            }

            return true;
        }

        private void InterestEnabledCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            ActualizarVistaInteres();
        }

        private void InterestInputs_Changed(object sender, TextChangedEventArgs e)
        {
            ActualizarVistaInteres();
        }

        private void InterestTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ActualizarVistaInteres();
        }

        /// <summary>
        /// Falls back to "PorcentajeSaldo" when no item is selected or its Tag is blank.
        /// </summary>
        private string ObtenerTipoInteresSeleccionado()
        {
            if (InterestTypeCombo?.SelectedItem is ComboBoxItem item && item.Tag is string tag && !string.IsNullOrWhiteSpace(tag))
            {
                return tag;
            }
            return "PorcentajeSaldo";
        }

        /// <summary>
        /// Selects the item whose Tag matches without regard to case. An unknown or null value
        /// falls back to the first item.
        /// </summary>
        private void SeleccionarTipoInteresCombo(string tipo)
        {
            if (InterestTypeCombo is null) return;
            foreach (ComboBoxItem item in InterestTypeCombo.Items)
            {
                if (string.Equals(item.Tag?.ToString(), tipo, StringComparison.OrdinalIgnoreCase))
                {
                    InterestTypeCombo.SelectedItem = item;
                    return;
                }
            }
            InterestTypeCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// Falls back to "Unico" when no item is selected or its Tag is blank.
        /// </summary>
        private string ObtenerFrecuenciaInteresSeleccionada()
        {
            if (InterestFrequencyCombo?.SelectedItem is ComboBoxItem item && item.Tag is string tag && !string.IsNullOrWhiteSpace(tag))
            {
                return tag;
            }
            return "Unico";
        }

        private void SeleccionarFrecuenciaInteresCombo(string frecuencia)
        {
            if (InterestFrequencyCombo is null) return;
            foreach (ComboBoxItem item in InterestFrequencyCombo.Items)
            {
                if (string.Equals(item.Tag?.ToString(), frecuencia, StringComparison.OrdinalIgnoreCase))
                {
                    InterestFrequencyCombo.SelectedItem = item;
                    return;
                }
            }
            InterestFrequencyCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// Builds a throwaway Deudor from the current form values to preview interest; nothing is
        /// saved. Fields that fail to parse count as 0, and negative values are raised to 0.
        /// </summary>
        private void ActualizarVistaInteres()
        {
            if (InterestOptionsPanel is null || InterestPreviewText is null || InterestEnabledCheckBox is null) return;

            bool enabled = InterestEnabledCheckBox.IsChecked == true;
            InterestOptionsPanel.IsEnabled = enabled;

            if (!enabled)
            {
                InterestPreviewText.Text = "Sin interes aplicado";
                return;
            }

            // Vista previa en vivo con los valores actuales del formulario
            TryParseAmount(AmountBox.Text, out decimal montoActual);
            TryParseAmount(InterestValueBox.Text, out decimal valorActual);
            decimal abonadoActual = _selectedDebtor?.TotalAbonado ?? 0m;

            string frecuenciaSeleccionada = ObtenerFrecuenciaInteresSeleccionada();

            // The stored start date is kept only when the selected debtor already has interest
            // with the same frequency. Otherwise the preview starts now, matching what a save
            // would do.
            DateTime fechaInicioPreview = _selectedDebtor != null &&
                _selectedDebtor.TieneInteres &&
                string.Equals(_selectedDebtor.FrecuenciaInteres, frecuenciaSeleccionada, StringComparison.OrdinalIgnoreCase)
                ? _selectedDebtor.FechaInicioInteres
                : DateTime.Now;

            decimal acumuladoHistorico = _selectedDebtor != null && _selectedDebtor.TieneInteres
                ? _selectedDebtor.InteresAcumulado
                : 0m;

            var deudorTmp = new Deudor
            {
                MontoOriginal = Math.Max(0, montoActual),
                TotalAbonado = abonadoActual,
                TieneInteres = true,
                PorcentajeInteres = Math.Max(0, valorActual),
                TipoInteres = ObtenerTipoInteresSeleccionado(),
                FrecuenciaInteres = frecuenciaSeleccionada,
                FechaInicioInteres = fechaInicioPreview,
                InteresAcumulado = acumuladoHistorico
            };

            CultureInfo culture = CultureInfo.GetCultureInfo("es-MX");
            string preview;
            // "Unico" previews one charge and the total. Periodic frequencies show the amount per
            // period, the elapsed periods, the accumulated interest and the total.
            if (string.Equals(frecuenciaSeleccionada, "Unico", StringComparison.OrdinalIgnoreCase))
            {
                preview = $"Interes: {deudorTmp.InteresCalculado.ToString("C2", culture)} · Total a pagar: {deudorTmp.TotalConInteres.ToString("C2", culture)}";
            }
            else
            {
                string etiquetaPeriodo = frecuenciaSeleccionada switch
                {
                    "Diario" => "dia",
                    "Semanal" => "semana",
                    "Mensual" => "mes",
                    _ => "periodo"
                };
                preview = $"+{deudorTmp.InteresPorPeriodo.ToString("C2", culture)} / {etiquetaPeriodo} ({deudorTmp.PeriodosInteresTranscurridos} transcurridos = {deudorTmp.InteresCalculado.ToString("C2", culture)}) · Total: {deudorTmp.TotalConInteres.ToString("C2", culture)}";
            }
            InterestPreviewText.Text = preview;
        }

        /// <summary>
        /// Tries en-US, es-MX and invariant in turn. Only a decimal point and surrounding
        /// whitespace are allowed, so "-5" and "$50" fail every attempt and leave amount at 0.
        /// </summary>
        private static bool TryParseAmount(string text, out decimal amount)
        {
            return decimal.TryParse(text, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.GetCultureInfo("en-US"), out amount)
                || decimal.TryParse(text, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.GetCultureInfo("es-MX"), out amount)
                || decimal.TryParse(text, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture, out amount);
        }

        /// <summary>
        /// Writes are allowed only while the last debtor load succeeded. Otherwise a status message
        /// explains the refusal.
        /// </summary>
        private bool CanWrite()
        {
            if (!_loadFailed)
            {
                return true;
            }

            ShowStatus("No se guardaron cambios porque los datos contienen informacion invalida.", false);
            return false;
        }

        /// <summary>
        /// Turns a PrestamoDB.Save exception into a red status message and a false result, so
        /// callers can stop before touching the UI.
        /// </summary>
        private bool TrySave(IEnumerable<Deudor> debtors)
        {
            try
            {
                PrestamoDB.Save(debtors);
                return true;
            }
            catch (Exception ex)
            {
                ShowStatus("No se pudo guardar la informacion: " + ex.Message, false);
                return false;
            }
        }

        /// <summary>
        /// Replaces the item at its index instead of removing and re-adding it, so it keeps its
        /// position in the grid. If the old object is no longer in Debtors, nothing changes.
        /// </summary>
        private void ReplaceDebtor(Deudor oldDebtor, Deudor updatedDebtor)
        {
            int index = Debtors.IndexOf(oldDebtor);
            if (index >= 0)
            {
                Debtors[index] = updatedDebtor;
            }
        }

        private void SelectDebtor(Deudor debtor)
        {
            DebtorGrid.SelectedItem = debtor;
            DebtorGrid.ScrollIntoView(debtor);
        }

        /// <summary>
        /// The search is cleared so the row can pass the filter before it is selected. The state
        /// filter still applies.
        /// </summary>
        private void ClearSearchAndSelect(Deudor debtor)
        {
            SearchBox.Clear();
            DebtorsView.Refresh();
            SelectDebtor(debtor);
        }

        /// <summary>
        /// Copies each listed property, and Abonos is copied into a new list. Inserting a payment
        /// into the copy leaves the original's list alone, though both lists hold the same Abono
        /// objects.
        /// </summary>
        private static Deudor CopyDebtor(Deudor debtor)
        {
            return new Deudor
            {
                Id = debtor.Id,
                Nombre = debtor.Nombre,
                Telefono = debtor.Telefono,
                Concepto = debtor.Concepto,
                MontoOriginal = debtor.MontoOriginal,
                TotalAbonado = debtor.TotalAbonado,
                LimiteCredito = debtor.LimiteCredito,
                TieneInteres = debtor.TieneInteres,
                PorcentajeInteres = debtor.PorcentajeInteres,
                TipoInteres = debtor.TipoInteres,
                FrecuenciaInteres = debtor.FrecuenciaInteres,
                FechaInicioInteres = debtor.FechaInicioInteres,
                InteresAcumulado = debtor.InteresAcumulado,
                Abonos = debtor.Abonos.ToList()
            };
        }

        /// <summary>
        /// Trims both parts and drops empty ones. For example, "" plus "Pan" gives "Pan", with no
        /// leading "; ".
        /// </summary>
        private static string CombineConcepts(string current, string added)
        {
            return string.Join("; ", new[] { current.Trim(), added.Trim() }.Where(value => value.Length > 0));
        }

        private int GetNextId()
        {
            // The highest id plus one. An empty list yields a single null, which counts as 0, so
            // the result is 1. The checked addition throws at int.MaxValue.
            return checked(Debtors.DefaultIfEmpty().Max(debtor => debtor?.Id ?? 0) + 1);
        }

        /// <summary>
        /// With a debtor selected, the box shows that debtor's id. Otherwise it shows the next id,
        /// or stays empty if computing it overflowed.
        /// </summary>
        private void SetNextId()
        {
            if (_selectedDebtor is not null)
            {
                DebtorIdBox.Text = _selectedDebtor.Id.ToString(CultureInfo.InvariantCulture);
                return;
            }

            try
            {
                DebtorIdBox.Text = GetNextId().ToString(CultureInfo.InvariantCulture);
            }
            catch (OverflowException)
            {
                DebtorIdBox.Clear();
            }
        }

        private void UpdateSelectionButtons()
        {
            // Every action needs a selection and a successful last load. Paying, liquidating and
            // sending reminders also need a balance above zero.
            bool hasSelection = _selectedDebtor is not null && !_loadFailed;
            DeleteButton.IsEnabled = hasSelection;
            ModifyButton.IsEnabled = hasSelection;
            PayButton.IsEnabled = hasSelection && _selectedDebtor!.SaldoRestante > 0;
            LiquidateButton.IsEnabled = hasSelection && _selectedDebtor!.SaldoRestante > 0;
            ViewHistoryButton.IsEnabled = hasSelection;
            WhatsAppButton.IsEnabled = hasSelection && _selectedDebtor!.SaldoRestante > 0;
            // A lock marker is added to the reminder button for non-premium users.
            WhatsAppButton.Content = LicenciaService.EsPremium() ? "📨 Enviar recordatorio" : "📨 Enviar recordatorio 🔒";
        }

        private void UpdateDashboardKPIs()
        {
            CultureInfo culture = CultureInfo.GetCultureInfo("es-MX");
            // The pending total counts only positive balances. The recovered total includes
            // payments on settled accounts too.
            decimal deudaPendiente = Debtors.Where(d => d.SaldoRestante > 0).Sum(d => d.SaldoRestante);
            decimal totalRecuperado = Debtors.Sum(d => d.TotalAbonado);
            int activos = Debtors.Count(d => d.SaldoRestante > 0);

            KpiDeudaTotal.Text = deudaPendiente.ToString("C2", culture);
            KpiTotalRecuperado.Text = totalRecuperado.ToString("C2", culture);
            // Non-premium users see the active count against the five-loan limit, for example "3 /
            // 5".
            KpiClientesActivos.Text = LicenciaService.EsPremium() ? activos.ToString() : $"{activos} / 5";
        }

        /// <summary>
        /// Resets every form field and returns both combos to their first item. The preview is then
        /// refreshed to "Sin interes aplicado".
        /// </summary>
        private void ClearForm()
        {
            DebtorNameBox.Clear();
            DebtorPhoneBox.Clear();
            ConceptBox.Clear();
            AmountBox.Clear();
            CreditLimitBox?.Clear();
            InterestEnabledCheckBox.IsChecked = false;
            InterestValueBox.Clear();
            if (InterestTypeCombo is not null)
            {
                InterestTypeCombo.SelectedIndex = 0;
            }
            if (InterestFrequencyCombo is not null)
            {
                InterestFrequencyCombo.SelectedIndex = 0;
            }
            ActualizarVistaInteres();
            PaymentAmountBox.Clear();
            StatusText.Text = string.Empty;
            _successStatusVisible = false;
        }

        /// <summary>
        /// Shows the message both in the status line (green on success, red otherwise) and as a
        /// toast of the matching type.
        /// </summary>
        private void ShowStatus(string message, bool succeeded)
        {
            StatusText.Text = message;
            StatusText.Foreground = succeeded ? Brushes.ForestGreen : Brushes.Firebrick;
            _successStatusVisible = succeeded;
            ToastNotification.Show(message, succeeded ? ToastType.Success : ToastType.Error);
        }
    }
}
