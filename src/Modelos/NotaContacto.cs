/*
 * Notebook entry model that raises PropertyChanged from each setter only when the value differs.
 * Each setter also notifies the computed display property built from it: TituloDisplay,
 * TieneTelefono, Resumen or FechaFormateada. Placeholder text for a missing title or content comes
 * from IdiomaService, with Spanish fallbacks.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Punto_de_Venta.Modelos
{
    public class NotaContacto : INotifyPropertyChanged
    {
        private int _id;
        public int Id
        {
            get => _id;
            set { if (_id != value) { _id = value; OnPropertyChanged(); } }
        }

        private string _titulo = string.Empty;
        public string Titulo
        {
            get => _titulo;
            set
            {
                // Ordinal string comparison, so assigning an equal string raises nothing.
                if (_titulo != value)
                {
                    _titulo = value;
                    OnPropertyChanged();
                    // TituloDisplay has no setter of its own, so this extra notification is the
                    // only way bound views learn that it changed.
                    OnPropertyChanged(nameof(TituloDisplay));
                }
            }
        }

        private string _telefono = string.Empty;
        public string Telefono
        {
            get => _telefono;
            set
            {
                if (_telefono != value)
                {
                    _telefono = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(TieneTelefono));
                }
            }
        }

        private string _contenido = string.Empty;
        public string Contenido
        {
            get => _contenido;
            set
            {
                if (_contenido != value)
                {
                    _contenido = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(Resumen));
                }
            }
        }

        private DateTime _fechaModificacion = DateTime.Now;
        public DateTime FechaModificacion
        {
            get => _fechaModificacion;
            set
            {
                if (_fechaModificacion != value)
                {
                    _fechaModificacion = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(FechaFormateada));
                }
            }
        }

        private bool _esFijado;
        public bool EsFijado
        {
            get => _esFijado;
            set { if (_esFijado != value) { _esFijado = value; OnPropertyChanged(); } }
        }

        // === PROPIEDADES COMPUTADAS PARA LA UI ===

        public string TituloDisplay => string.IsNullOrWhiteSpace(Titulo) ? Servicios.IdiomaService.Obtener("NotebookUntitled", "Sin titulo") : Titulo;

        /// <summary>
        /// A phone made only of whitespace counts as no phone.
        /// </summary>
        public bool TieneTelefono => !string.IsNullOrWhiteSpace(Telefono);

        /// <summary>
        /// Shows the first non-empty line of the trimmed content. A line longer than 60 characters
        /// is cut to 57 plus "...", exactly 60 in total. Example: a 75-character line becomes 57
        /// characters and the ellipsis, while a 60-character line is shown whole.
        /// </summary>
        public string Resumen
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Contenido))
                    return Servicios.IdiomaService.Obtener("NotebookNoContent", "Sin contenido");

                var lineas = Contenido.Trim().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (lineas.Length == 0)
                    return Servicios.IdiomaService.Obtener("NotebookNoContent", "Sin contenido");

                var primeraLinea = lineas[0];
                return primeraLinea.Length > 60
                    ? primeraLinea.Substring(0, 57) + "..."
                    : primeraLinea;
            }
        }

        /// <summary>
        /// The "/" separator and the AM/PM designator come from the current culture, and the hour
        /// uses a 12-hour clock.
        /// </summary>
        public string FechaFormateada => FechaModificacion.ToString("dd/MM/yyyy hh:mm tt");

        // === INotifyPropertyChanged ===
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
