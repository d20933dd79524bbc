/*
 * Main window of a WPF point-of-sale app that applies a theme from user settings, shows a login
 * panel and, after a successful credential lookup, reveals the menu and hosts pages in main_frame.
 * The person found at login is kept in persona and used by the session log, the cash-up total, the
 * logout dialog and the sale and task pages. Login writes an "in" record and logout an "out"
 * record through PostgresSQLContext. Opening the sale or task page disables the other menus, and
 * only Escape on the sale page turns them back on. Page handlers check the current page by
 * comparing its full type name as a string.
 */
using MaterialDesignThemes.Wpf;
using Punto_de_Venta.Logica;
using Punto_de_Venta.Modelo;
using Punto_de_Venta.Paginas;
using Punto_de_Venta.Seguridad;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace Punto_de_Venta
{
    /// <summary>
    /// Lógica de interacción para MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the result of the last credential lookup, which may be null or an inactive person
        /// after a failed attempt; menu handlers that use it are only visible after a successful
        /// login.
        /// </summary>
        Persona persona;
        Logica.PersonasCRUD personasCRUD = new Logica.PersonasCRUD();
        Logica.VentasCRUD ventasCRUD = new Logica.VentasCRUD();
        /// <summary>
        /// Current sale page; cancelar_venta reads its prod_ticket, so it must be set whenever
        /// main_frame shows a ventas page.
        /// </summary>
        private ventas v { get; set; }
        private tareas t { get; set; }
        /// <summary>
        /// True from a successful login until a confirmed logout; the Escape handling in
        /// cancelar_venta runs only while it is true.
        /// </summary>
        private bool sesion { get; set; }

        public MainWindow()
        {
            InitializeComponent();
            cargar_tema();
            NameTextBox.Focus();
            menu_principal.Visibility = Visibility.Hidden;
            // ParseExact requires the Bloqueo setting to match "dd/MM/yyyy" exactly and throws a
            // FormatException otherwise, which would stop the window from opening.
            DateTime f_bloqueo = DateTime.ParseExact(Properties.Settings.Default.Bloqueo, "dd/MM/yyyy", null);
            // Once today reaches or passes that date, _Desbloqueo is reset to 0 and saved, which
            // is the state in which primera_corida runs its checks.
            if(DateTime.Today >= f_bloqueo)
            {
                Properties.Settings.Default._Desbloqueo = 0;
                Properties.Settings.Default.Save();
                   
            }
        }

        /// <summary>
        /// When _Desbloqueo is 0, a t_serv of "-" opens the Servicio dialog and a t_serv of "renta"
        /// opens the key dialog; a false result from either closes the window, and any other t_serv
        /// value does nothing.
        /// </summary>
        private void primera_corida()
        {
            if (Properties.Settings.Default._Desbloqueo == 0)
            {
                if (Properties.Settings.Default.t_serv.Equals("-"))
                {
                    // The es-ES short date pattern gives day/month/four-digit year; f_run is only
                    // persisted if the Servicio dialog returns true, because Save runs only in
                    // that branch.
                    string fecha = DateTime.Now.ToString("d", new CultureInfo("es-ES"));
                    Properties.Settings.Default.f_run = fecha;
                    Servicio servicio = new Servicio();
                    if (!servicio.ShowDialog().Value)
                    {
                        this.Close();
                    }
                    else
                    {
                        Properties.Settings.Default.Save();
                    }
                }
                else if (Properties.Settings.Default.t_serv.Equals("renta"))
                {
                    Seguridad.key key_prod = new Seguridad.key();
                    if(!key_prod.ShowDialog().Value)
                    {
                        this.Close();
                    }
                }
            }
        }
        /// <summary>
        /// Builds pack URIs from the setting values, so a color_principal of "Blue" loads
        /// MaterialDesignColor.Blue.xaml; a name with no matching dictionary makes loading fail.
        /// </summary>
        private void cargar_tema()
        {
            string color_1 = Properties.Settings.Default.color_principal;
            string color_2 = Properties.Settings.Default.color_secundario;
            string luz = Properties.Settings.Default.Luz_app;
            ApplyResources("pack://application:,,,/MaterialDesignColors;component/Themes/Recommended/Primary/MaterialDesignColor." + color_1 + ".xaml");
            ApplyResources("pack://application:,,,/MaterialDesignColors;component/Themes/Recommended/Accent/MaterialDesignColor." + color_2 + ".xaml");
            ApplyResources("pack://application:,,,/MaterialDesignThemes.Wpf;component/Themes/MaterialDesignTheme." + luz + ".xaml");
            this.Title = Properties.Settings.Default.s_nombre_tienda;
        }

        /// <summary>
        /// Loads the dictionary, appends its merged dictionaries to the application resources, then
        /// copies its own keys over any existing entries, so later calls override earlier ones for
        /// shared keys and every window sees the change.
        /// </summary>
        private void ApplyResources(string src)
        {
            var app = Application.Current as App;
            var newFlyoutTheme = new ResourceDictionary
            {
                Source = new Uri(src, UriKind.Absolute)
            };

            foreach (var resourceDictionary in newFlyoutTheme.MergedDictionaries)
            {
                app.Resources.MergedDictionaries.Add(resourceDictionary);

            }
            foreach (var resource in newFlyoutTheme.Keys)
            {
                app.Resources[resource] = newFlyoutTheme[resource];
            }
        }

        /// <summary>
        /// Looks up the role of the logged-in person, clears and refills the user and role texts so
        /// repeated logins don't append, then applies menu visibility for that role id.
        /// </summary>
        private void cambiar_credencial()
        {
            TipoPersona user = personasCRUD.obtener_tipo_persona(persona);
            Usuario_Log.Inlines.Clear();
            Usuario_Log.Inlines.Add(persona.usuario);
            Rol_Log.Inlines.Clear();
            Rol_Log.Inlines.Add(user.Descripcion);
            configurar_sistema(user.IdTipoPersona);
        }

        /// <summary>
        /// Role id 1 sees all five menus, and any other id sees only tareas; Hidden keeps the
        /// layout space of the hidden items.
        /// </summary>
        private void configurar_sistema(int tipo_persona)
        {
            if (tipo_persona == 1)
            {
                menu_usuarios.Visibility = Visibility.Visible;
                menu_estadisticas.Visibility = Visibility.Visible;
                menu_inventario.Visibility = Visibility.Visible;
                menu_configuracion.Visibility = Visibility.Visible;
                menu_tareas.Visibility = Visibility.Visible;
            }
            else
            {
                menu_usuarios.Visibility = Visibility.Hidden;
                menu_estadisticas.Visibility = Visibility.Hidden;
                menu_inventario.Visibility = Visibility.Hidden;
                menu_configuracion.Visibility = Visibility.Hidden;
                menu_tareas.Visibility = Visibility.Visible;
            }
        }

        private void buscar_credenciales()
        {
            // Assigned on every attempt, even a failed one; success also requires Estado to be
            // true, so an inactive user gets the same error as an unknown one.
            persona = personasCRUD.encontrar_persona_por_usuario_clave(NameTextBox.Text, PasswordBox.Password.ToString());
            if(persona != null && persona.Estado)
            {
                menu_principal.Visibility = Visibility.Visible;
                Login.Visibility = Visibility.Hidden;
                // The "in" record uses persona.IdPersona, so it must come after the lookup and
                // before anything can clear persona.
                registrar_sesion("in");
                sesion = true;
                main_frame.Content = new Precios();
                // The menu is configured last, after the Precios page is already loaded.
                cambiar_credencial();
            }
            else
            {
                new MessageBoxCustom("No se encontraron coincidencias del usuario", MessageType.Error, MessageButtons.Ok).ShowDialog();
            }
        }

        /// <summary>
        /// Opens and disposes a new context per call and saves one row with the person's id, the
        /// given tipo and the local time; any database error from SaveChanges propagates to the
        /// caller.
        /// </summary>
        private void registrar_sesion(string tipo="")
        {
            using(PostgresSQLContext context = new PostgresSQLContext())
            {
                context.Registros.Add(new Registros{ IdUsuario = persona.IdPersona, Tipo = tipo, Fecha = DateTime.Now });
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Adds the configured base cash to the total from generarCorte for this person; a base of
        /// 500 and a total of 1250.50 gives 1750.50.
        /// </summary>
        private decimal corte()
        {
            decimal c = Properties.Settings.Default._dinero_base;

           return c + ventasCRUD.generarCorte(persona.IdPersona);
        }

        /// <summary>
        /// Only empty strings count as missing, so a value made only of spaces passes this check.
        /// </summary>
        private bool campos_llenos()
        {
            if (NameTextBox.Text == "" || PasswordBox.Password.ToString() == "")
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Enter in the password box, Enter in the user box and the login button all share the same
        /// validation before searching.
        /// </summary>
        private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
        {

            if (e.Key == Key.Return)
            {
                if (!campos_llenos())
                {
                    new MessageBoxCustom("Es necesario ingresar todos los campos", MessageType.Warning, MessageButtons.Ok).ShowDialog();
                }
                else
                {
                    buscar_credenciales();
                }
            }

        }

        private void NameTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (!campos_llenos())
                {
                    new MessageBoxCustom("Es necesario ingresar todos los campos", MessageType.Warning, MessageButtons.Ok).ShowDialog();
                }
                else
                {
                    buscar_credenciales();
                }
            }
        }

        private void btn_ingresar(object sender, RoutedEventArgs e)
        {
            if(!campos_llenos())
            {
                new MessageBoxCustom("Es necesario ingresar todos los campos", MessageType.Warning, MessageButtons.Ok).ShowDialog();
            }
            else
            {
                buscar_credenciales();
            }
        }

        private void cerrar_programa(object sender, RoutedEventArgs e)
        {
            // Shuts down the whole application, not only this window.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// After confirmation, the CorteBilletes dialog for the current user runs first, and logout
        /// continues when it closes whatever its result; the user name is kept and only the
        /// password is cleared and focused.
        /// </summary>
        private void Exit_MD(object sender, MouseButtonEventArgs e)
        {
            if (new MessageBoxCustom("¿Seguro que desea cerrar sesion?", MessageType.Confirmation, MessageButtons.YesNo).ShowDialog().Value)
            {
                CorteBilletes corte = new CorteBilletes();
                corte.IdUsuario = persona.IdPersona;
                corte.ShowDialog();
                main_frame.Content = null;
                menu_principal.Visibility = Visibility.Hidden;
                Login.Visibility = Visibility.Visible;
                PasswordBox.Password = "";
                PasswordBox.Focus();
                // Logged while persona still holds the outgoing user, before the session flag
                // drops.
                registrar_sesion("out");
                sesion = false;
            }
        }

        /// <summary>
        /// Handles two shortcuts: Escape on the sale page and left Ctrl plus F1 on the
        /// configuration page.
        /// </summary>
        private void cancelar_venta(object sender, KeyEventArgs e)
        {
            if(e.Key == Key.Escape && sesion)
            {
                // Compares the full type name as a string, so renaming or moving the ventas class
                // stops this branch from matching.
                if (main_frame.Content.GetType().ToString().Equals("Punto_de_Venta.ventas"))
                {
                    bool? respueta = new MessageBoxCustom("¿Cancelar venta?", MessageType.Confirmation, MessageButtons.OkCancel).ShowDialog();
                    bool count_prod = v.prod_ticket.Count > 0;
                    if (respueta.Value && count_prod == false)
                    {
                        // Re-enables the menus that Ventas_MD disabled, then returns to the price
                        // page.
                        menu_cliente.IsEnabled = true;
                        menu_configuracion.IsEnabled = true;
                        menu_estadisticas.IsEnabled = true;
                        menu_inventario.IsEnabled = true;
                        menu_precios.IsEnabled = true;
                        menu_salir.IsEnabled = true;
                        menu_tareas.IsEnabled = true;
                        menu_usuarios.IsEnabled = true;
                        main_frame.Source = new Uri("Paginas/precios.xaml", UriKind.Relative);
                    }
                    else
                    {
                        new MessageBoxCustom("Hay una venta en curso,\n favor de cancelar los productos antes de proceder.", MessageType.Error, MessageButtons.Ok).ShowDialog();
                    }
                }
            }

            // Only the left Ctrl key is checked, and the license dialog opens only while the
            // configuration page is shown.
            if (e.Key == Key.F1 && Keyboard.IsKeyDown(Key.LeftCtrl))
            {
                if (main_frame.Content.GetType().ToString().Equals("Punto_de_Venta.Paginas.panel_configuracion"))
                {
                    Seguridad.Licencia licencia = new Seguridad.Licencia();
                    if(licencia.ShowDialog().Value)
                    {
                        new MessageBoxCustom("Activación con éxito", MessageType.Info, MessageButtons.Ok).ShowDialog();
                    }
                    else
                    {
                        new MessageBoxCustom("Error al activar", MessageType.Info, MessageButtons.Ok).ShowDialog();
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the sale page with a new one for the same user and leaves the menu enabled
        /// states as they are, so the other menus stay disabled.
        /// </summary>
        public void ResetVentas()
        {
            v = new ventas(persona.IdPersona);
            main_frame.Content = v;
        }
        /// <summary>
        /// Cancels every back navigation in the frame so earlier pages, including a finished sale,
        /// cannot be returned to.
        /// </summary>
        private void Prevent_GoBack(object sender, NavigatingCancelEventArgs e)
        {
            if (e.NavigationMode == NavigationMode.Back)
            {
                e.Cancel = true;
            }
        }
        /// <summary>
        /// Creates a new sale page only when one is not already shown, so a click during a sale
        /// keeps the current ticket; the other menus, including logout, are disabled until
        /// cancelar_venta re-enables them.
        /// </summary>
        private void Ventas_MD(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                if (!main_frame.Content.GetType().ToString().Equals("Punto_de_Venta.ventas"))
                {
                    v = new ventas(persona.IdPersona);
                    main_frame.Content = v;
                    menu_cliente.IsEnabled = false;
                    menu_configuracion.IsEnabled = false;
                    menu_estadisticas.IsEnabled = false;
                    menu_inventario.IsEnabled = false;
                    menu_precios.IsEnabled = false;
                    menu_tareas.IsEnabled = false;
                    menu_salir.IsEnabled = false;
                    menu_usuarios.IsEnabled = false;

                }
            }
        }
        /// <summary>
        /// Shows the tareas page for the current user and stores it in t, disabling the other menus
        /// including menu_ventas.
        /// </summary>
        private void Devoluciones_MD(object sender, MouseButtonEventArgs e)
        {

            if (e.ChangedButton == MouseButton.Left)
            {
                if (!main_frame.Content.GetType().ToString().Equals("Punto_de_Venta.Paginas.tareas"))
                {
                    t = new tareas(persona.IdPersona);
                    main_frame.Content = t;
                    menu_cliente.IsEnabled = false;
                    menu_configuracion.IsEnabled = false;
                    menu_estadisticas.IsEnabled = false;
                    menu_inventario.IsEnabled = false;
                    menu_precios.IsEnabled = false;
                    menu_ventas.IsEnabled = false;
                    menu_salir.IsEnabled = false;
                    menu_usuarios.IsEnabled = false;

                }
            }


        }

        /// <summary>
        /// Navigates by relative URI and then removes the journal's most recent back entry so
        /// navigation history does not grow.
        /// </summary>
        private void Clientes_MD(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                this.main_frame.Source = new Uri("Paginas/clientes.xaml", UriKind.Relative);
                this.main_frame.NavigationService.RemoveBackEntry();
            }
        }
        /// <summary>
        /// Left click opens the inventory list and right click its chart page; other buttons do
        /// nothing.
        /// </summary>
        private void Inventario_MD(object sender, MouseButtonEventArgs e)
        {
            switch(e.ChangedButton)
            {
                case MouseButton.Left:
                    this.main_frame.Source = new Uri("Paginas/inventario.xaml", UriKind.Relative);
                    this.main_frame.NavigationService.RemoveBackEntry();
                    break;
                case MouseButton.Right:
                    this.main_frame.Source = new Uri("Paginas/inventario_grafico.xaml", UriKind.Relative);
                    this.main_frame.NavigationService.RemoveBackEntry();
                    break;
            }
        }
        private void Config_MD(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                this.main_frame.Source = new Uri("Paginas/panel_configuracion.xaml", UriKind.Relative);
                this.main_frame.NavigationService.RemoveBackEntry();
            }
        }
        private void Precios_MD(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                this.main_frame.Source = new Uri("Paginas/precios.xaml", UriKind.Relative);
                this.main_frame.NavigationService.RemoveBackEntry();
            }
        }

        private void Estadisticas_MD(object sender, MouseButtonEventArgs e)
        {

            if (e.ChangedButton == MouseButton.Left)
            {
                this.main_frame.Source = new Uri("Paginas/estadisticas.xaml", UriKind.Relative);
                this.main_frame.NavigationService.RemoveBackEntry();
            }
        }

        private void Usuarios_MD(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                this.main_frame.Source = new Uri("Paginas/usuarios.xaml", UriKind.Relative);
                this.main_frame.NavigationService.RemoveBackEntry();
            }
        }
    }
}
