/*
 * Shows a searchable notebook of contact notes stored through LibretaDB, with a list and an editor
 * for the selected note. All notes load into _notas, and the list shows them through a filtered
 * view that the search box refreshes. Edits aren't saved on every keystroke: each change restarts
 * a 700 ms timer. The save runs when that timer fires, and also when the selection moves, on a new
 * note, on Ctrl+S, on Escape and on the back button. _cargandoDatos is raised while the code
 * itself fills the list or editor, so the selection and text handlers don't treat those writes as
 * user edits.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Punto_de_Venta.Datos;

namespace Punto_de_Venta.Vistas
{
    public partial class LibretaContactos : UserControl, IManejadorEscape
    {
        /// <summary>
        /// Every loaded note; the list binds to _vistaFiltrada over it, not to the collection
        /// directly.
        /// </summary>
        private readonly ObservableCollection<Modelos.NotaContacto> _notas = new();
        private ICollectionView? _vistaFiltrada;
        private Modelos.NotaContacto? _notaSeleccionada;
        /// <summary>
        /// True while code, not the user, writes to the list or editor; the selection and text
        /// handlers return early while it is set.
        /// </summary>
        private bool _cargandoDatos = false;
        private DispatcherTimer? _timerAutoGuardar;
        /// <summary>
        /// Result of the latest silent save, read by BtnGuardar_Click right after calling it to
        /// choose which toast to show.
        /// </summary>
        private bool _ultimoGuardadoFallido = false;

        public LibretaContactos()
        {
            InitializeComponent();
            // The default view is shared for this collection, so setting Filter on it filters what
            // the list shows.
            _vistaFiltrada = CollectionViewSource.GetDefaultView(_notas);
            _vistaFiltrada.Filter = FiltrarNota;
            ListaNotas.ItemsSource = _vistaFiltrada;

            // Inicializar el temporizador de Auto-Guardado (0.7 segundos de inactividad)
            _timerAutoGuardar = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
            _timerAutoGuardar.Tick += TimerAutoGuardar_Tick;

            // Suscribirse al evento global de cambio de idioma
            Servicios.IdiomaService.IdiomaCambiado += OnIdiomaCambiado;
        }

        private void OnIdiomaCambiado(object? sender, EventArgs e)
        {
            // Invoke runs the reload on this control's dispatcher thread, whichever thread raises
            // the event. The reload also moves the selection back to the first note.
            Dispatcher.Invoke(() =>
            {
                // Refrescar las notas en el idioma actual
                CargarNotasDesdeBaseDatos();
                ActualizarContadorTexto();
            });
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Reloads every time the control is loaded; focusing the control itself lets its
            // keyboard shortcuts work before any box is clicked.
            CargarNotasDesdeBaseDatos();
            Focus();
            Keyboard.Focus(this);
        }

        /// <summary>ESC: guarda si hay cambios y regresa al menú.</summary>
        public bool ManejarEscape()
        {
            // Saves before returning false, so text still waiting on the timer isn't lost when the
            // caller goes back to the menu.
            GuardarNotaActualSilencioso();
            return false; // Deja que MainWindow regrese al menú
        }

        /// <summary>Atajos rápidos de teclado</summary>
        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape is handled here as well: save, ask the hosting MainWindow to go back, and
            // mark it handled so it stops here.
            if (e.Key == Key.Escape)
            {
                GuardarNotaActualSilencioso();
                // The window hosting this control is tried first, then the application's main
                // window; if neither is a MainWindow, the note is saved but nothing navigates.
                if ((Window.GetWindow(this) as MainWindow ?? Application.Current.MainWindow as MainWindow) is MainWindow main)
                    main.RegresarAlMenu();
                e.Handled = true;
            }
            else if (e.Key == Key.N && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                BtnNuevaNota_Click(this, new RoutedEventArgs());
                e.Handled = true;
            }
            else if (e.Key == Key.S && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                BtnGuardar_Click(this, new RoutedEventArgs());
                e.Handled = true;
            }
            else if (e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                TxtBuscar.Focus();
                TxtBuscar.SelectAll();
                e.Handled = true;
            }
        }

        private void CargarNotasDesdeBaseDatos()
        {
            // Keeps the selection changes caused by Clear and Add out of
            // ListaNotas_SelectionChanged; finally lowers the flag even if loading throws, leaving
            // the list empty.
            _cargandoDatos = true;
            _notas.Clear();
            try
            {
                var notas = LibretaDB.CargarTodos();
                foreach (var n in notas) _notas.Add(n);
            }
            catch (Exception ex)
            {
                ToastNotification.Show(Servicios.IdiomaService.ObtenerFormato("NotebookLoadError", "Error al cargar libreta: {0}", ex.Message), ToastType.Error);
            }
            finally
            {
                _cargandoDatos = false;
            }
            ActualizarContadorNotas();

            // The flag is already down here, so selecting index 0 runs
            // ListaNotas_SelectionChanged, which loads that note into the editor and shows it.
            if (_notas.Count > 0)
            {
                // Seleccionar la primera nota por defecto
                ListaNotas.SelectedIndex = 0;
            }
            else
            {
                MostrarEditor(false);
            }
        }

        private bool FiltrarNota(object obj)
        {
            if (obj is not Modelos.NotaContacto n) return false;
            // The search text is trimmed and lower-cased; an empty search or a missing box lets
            // every note through.
            string filtro = TxtBuscar?.Text?.Trim().ToLowerInvariant() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(filtro)) return true;

            string tit = (n.Titulo ?? string.Empty).ToLowerInvariant();
            string tel = (n.Telefono ?? string.Empty).ToLowerInvariant();
            string cont = (n.Contenido ?? string.Empty).ToLowerInvariant();

            // Substring match on title, phone or content; a filter of "55" keeps a note whose
            // phone starts with 55 and also one whose content mentions 55.
            return tit.Contains(filtro) || tel.Contains(filtro) || cont.Contains(filtro);
        }

        private void TxtBuscar_TextChanged(object sender, TextChangedEventArgs e)
        {
            _vistaFiltrada?.Refresh();
            ActualizarContadorNotas();
        }

        private void ActualizarContadorNotas()
        {
            // Counts all loaded notes, not only those that pass the filter, so the total stays the
            // same while searching.
            int count = _notas.Count;
            TxtTotalNotas.Text = count == 1 ? Servicios.IdiomaService.Obtener("NotebookRegSingular", "1 registro") : Servicios.IdiomaService.ObtenerFormato("NotebookRegPlural", "{0} registros", count);
        }

        private void ListaNotas_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes raised during loading are skipped entirely, including the save
            // below.
            if (_cargandoDatos) return;

            // Guardar la nota anterior silenciosamente antes de cambiar de página en el editor
            GuardarNotaActualSilencioso();

            if (ListaNotas.SelectedItem is Modelos.NotaContacto nota)
            {
                // Replaced only after the save above, which compares the boxes against the
                // previous note's values.
                _notaSeleccionada = nota;
                CargarNotaEnEditor(nota);
                MostrarEditor(true);
            }
            else
            {
                _notaSeleccionada = null;
                MostrarEditor(false);
            }
        }

        private void MostrarEditor(bool visible)
        {
            // Does nothing if either panel is null, so an early call can't throw.
            if (PanelEditor != null && PanelVacio != null)
            {
                PanelEditor.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                PanelVacio.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        private void CargarNotaEnEditor(Modelos.NotaContacto nota)
        {
            // Setting the three boxes raises CamposEditados_TextChanged three times; the flag
            // turns those calls into no-ops, so loading a note doesn't show "saving" or start the
            // timer.
            _cargandoDatos = true;
            try
            {
                TxtTitulo.Text = nota.Titulo;
                TxtTelefono.Text = nota.Telefono;
                TxtContenido.Text = nota.Contenido;
                TxtEstadoGuardado.Text = Servicios.IdiomaService.Obtener("NotebookSaved", "Guardado");
                ActualizarContadorTexto();
            }
            finally
            {
                _cargandoDatos = false;
            }
        }

        private void CamposEditados_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only user edits count, and only while a note is selected.
            if (_cargandoDatos || _notaSeleccionada == null) return;

            TxtEstadoGuardado.Text = Servicios.IdiomaService.Obtener("NotebookSaving", "Guardando...");
            ActualizarContadorTexto();

            // Reiniciar el timer de Auto-Guardado
            _timerAutoGuardar?.Stop();
            // Stop then Start restarts the interval, so the save waits until typing pauses for 700
            // ms; five quick keystrokes give one save.
            _timerAutoGuardar?.Start();
        }

        private void TimerAutoGuardar_Tick(object? sender, EventArgs e)
        {
            // Stopped first so the save runs once per pause rather than every 700 ms.
            _timerAutoGuardar?.Stop();
            GuardarNotaActualSilencioso();
        }

        private void ActualizarContadorTexto()
        {
            string contenido = TxtContenido?.Text ?? string.Empty;
            int chars = contenido.Length;
            int lines = TxtContenido?.LineCount ?? 0;
            // An empty box can still report one line, or a negative count before layout; this
            // shows 0 for empty content, while one line of text still shows 1.
            if (lines <= 1 && string.IsNullOrEmpty(contenido)) lines = 0;

            TxtContador.Text = Servicios.IdiomaService.ObtenerFormato("NotebookCounterFormat", "{0} caracteres | {1} lineas", chars, lines);
        }

        private void GuardarNotaActualSilencioso()
        {
            // Reset before the early return, so a call with nothing to save reads as success.
            _ultimoGuardadoFallido = false;
            if (_notaSeleccionada == null || _cargandoDatos) return;

            // Title and phone are trimmed but content is kept as typed, so trailing spaces in the
            // content count as a change while those in the title and phone don't.
            string nuevoTitulo = TxtTitulo.Text.Trim();
            string nuevoTelefono = TxtTelefono.Text.Trim();
            string nuevoContenido = TxtContenido.Text;

            // The database is touched only when a field differs, so the frequent calls from
            // selection, the timer and Escape cost nothing when nothing was edited.
            if (_notaSeleccionada.Titulo != nuevoTitulo ||
                _notaSeleccionada.Telefono != nuevoTelefono ||
                _notaSeleccionada.Contenido != nuevoContenido)
            {
                // The object takes the new values before Guardar runs. If Guardar throws, the
                // previous values are put back so a later save tries again.
                var tituloAnterior = _notaSeleccionada.Titulo;
                var telefonoAnterior = _notaSeleccionada.Telefono;
                var contenidoAnterior = _notaSeleccionada.Contenido;
                _notaSeleccionada.Titulo = nuevoTitulo;
                _notaSeleccionada.Telefono = nuevoTelefono;
                _notaSeleccionada.Contenido = nuevoContenido;

                try
                {
                    LibretaDB.Guardar(_notaSeleccionada);
                    TxtEstadoGuardado.Text = Servicios.IdiomaService.Obtener("NotebookSaved", "Guardado");
                }
                catch
                {
                    _notaSeleccionada.Titulo = tituloAnterior;
                    _notaSeleccionada.Telefono = telefonoAnterior;
                    _notaSeleccionada.Contenido = contenidoAnterior;
                    _ultimoGuardadoFallido = true;
                    TxtEstadoGuardado.Text = Servicios.IdiomaService.Obtener("NotebookSaveError", "Error al guardar");
                }
            }
            else
            {
                TxtEstadoGuardado.Text = Servicios.IdiomaService.Obtener("NotebookSaved", "Guardado");
            }
        }

        private void BtnNuevaNota_Click(object sender, RoutedEventArgs e)
        {
            // Guardar la nota anterior por si acaso
            GuardarNotaActualSilencioso();

            // Saved before it enters the list, so a failed save leaves the list unchanged and only
            // shows a toast.
            var nuevaNota = new Modelos.NotaContacto
            {
                Titulo = Servicios.IdiomaService.Obtener("NotebookNewNoteTitle", "Nueva Nota"),
                Telefono = string.Empty,
                Contenido = string.Empty,
                FechaModificacion = DateTime.Now,
                EsFijado = false
            };

            try
            {
                LibretaDB.Guardar(nuevaNota);
                _notas.Insert(0, nuevaNota);
                ActualizarContadorNotas();

                // Seleccionar e iniciar la edición de la nueva nota
                ListaNotas.SelectedItem = nuevaNota;
                MostrarEditor(true);
                TxtTitulo.Focus();
                TxtTitulo.SelectAll();
                ToastNotification.Show(Servicios.IdiomaService.Obtener("NotebookCreatedToast", "Nueva nota creada"), ToastType.Info);
            }
            catch (Exception ex)
            {
                ToastNotification.Show(Servicios.IdiomaService.ObtenerFormato("NotebookCreateError", "Error al crear nota: {0}", ex.Message), ToastType.Error);
            }
        }

        private void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            if (_notaSeleccionada == null) return;
            GuardarNotaActualSilencioso();
            if (_ultimoGuardadoFallido)
            {
                ToastNotification.Show(Servicios.IdiomaService.Obtener("NotebookSaveError", "Error al guardar"), ToastType.Error);
                return;
            }
            ToastNotification.Show(Servicios.IdiomaService.Obtener("NotebookSavedToast", "Nota guardada correctamente"), ToastType.Success);
        }

        private void BtnEliminar_Click(object sender, RoutedEventArgs e)
        {
            if (_notaSeleccionada == null) return;

            string tituloMostrar = _notaSeleccionada.TituloDisplay;
            var result = CustomMessageBox.Show(
                Window.GetWindow(this),
                Servicios.IdiomaService.ObtenerFormato("NotebookDeleteConfirmMsg", "Deseas eliminar la nota '{0}' de tu libreta?", tituloMostrar),
                Servicios.IdiomaService.Obtener("NotebookDeleteConfirmTitle", "Confirmar Eliminacion"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes) return;

            try
            {
                // Deleted from the database before it leaves the list, so if the delete throws,
                // the note stays shown.
                LibretaDB.Eliminar(_notaSeleccionada.Id);
                _notas.Remove(_notaSeleccionada);
                ActualizarContadorNotas();

                if (_notas.Count > 0)
                {
                    // Selecting the first remaining note loads it into the editor; with none left,
                    // the editor is hidden.
                    ListaNotas.SelectedIndex = 0;
                }
                else
                {
                    _notaSeleccionada = null;
                    MostrarEditor(false);
                }
                ToastNotification.Show(Servicios.IdiomaService.Obtener("NotebookDeletedToast", "Nota eliminada correctamente"), ToastType.Success);
            }
            catch (Exception ex)
            {
                ToastNotification.Show(Servicios.IdiomaService.ObtenerFormato("NotebookDeleteError", "Error al eliminar nota: {0}", ex.Message), ToastType.Error);
            }
        }

        private void BtnCopiarTel_Click(object sender, RoutedEventArgs e)
        {
            string tel = TxtTelefono.Text.Trim();
            if (string.IsNullOrWhiteSpace(tel))
            {
                ToastNotification.Show(Servicios.IdiomaService.Obtener("NotebookNoPhoneWarn", "No hay telefono registrado en esta nota"), ToastType.Warning);
                return;
            }

            try
            {
                // Clipboard access can throw when another program holds it, so a failure becomes
                // an error toast.
                Clipboard.SetText(tel);
                ToastNotification.Show(Servicios.IdiomaService.ObtenerFormato("NotebookPhoneCopied", "Telefono '{0}' copiado al portapapeles", tel), ToastType.Success);
            }
            catch
            {
                ToastNotification.Show(Servicios.IdiomaService.Obtener("NotebookCopyError", "No se pudo copiar al portapapeles"), ToastType.Error);
            }
        }

        private void BtnWhatsApp_Click(object sender, RoutedEventArgs e)
        {
            string original = TxtTelefono.Text.Trim();
            // \D removes every non-digit, so "(55) 1234-5678" becomes "5512345678".
            string limpio = Regex.Replace(original, @"\D", "");

            // Fewer than 10 digits is rejected; 11 or more digits are used as entered, with no
            // prefix added.
            if (limpio.Length < 10)
            {
                ToastNotification.Show(Servicios.IdiomaService.Obtener("NotebookPhoneInvalid", "Ingresa un numero telefonico de al menos 10 digitos"), ToastType.Warning);
                TxtTelefono.Focus();
                return;
            }

            // Añadir código de país México (52) si mide 10 dígitos exactos
            if (limpio.Length == 10)
            {
                // Example: "5512345678" becomes "525512345678".
                limpio = "52" + limpio;
            }

            string url = $"https://web.whatsapp.com/send?phone={limpio}";
            try
            {
                // UseShellExecute hands the address to the system's default handler; if it can't
                // start, the exception message is shown in a toast.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                ToastNotification.Show(Servicios.IdiomaService.Obtener("NotebookWhatsAppOpening", "Abriendo chat de WhatsApp..."), ToastType.Success);
            }
            catch (Exception ex)
            {
                ToastNotification.Show(Servicios.IdiomaService.ObtenerFormato("NotebookWhatsAppError", "Error al abrir WhatsApp: {0}", ex.Message), ToastType.Error);
            }
        }

        private void BtnRegresar_Click(object sender, RoutedEventArgs e)
        {
            // Same save-then-navigate steps as Escape; if no MainWindow is found, the note is only
            // saved.
            GuardarNotaActualSilencioso();
            if ((Window.GetWindow(this) as MainWindow ?? Application.Current.MainWindow as MainWindow) is not MainWindow main) return;
            main.RegresarAlMenu();
        }
    }
}
