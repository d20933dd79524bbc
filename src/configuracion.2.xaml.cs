/*
 * Settings page that lets the user switch between a light and a dark base theme and pick primary
 * and accent color palettes from the MaterialDesign libraries. Each color button handler passes a
 * fixed lowercase palette name to one of two helpers. The helper stores the name in application
 * settings, saves it, and then loads the matching palette dictionary. ApplyResources merges the
 * loaded dictionary into the application-wide resources, so the new colors apply beyond this page.
 * The constructor reads the stored mode to set the toggle, and the toggle's handler writes it
 * back.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Punto_de_Venta.Properties;

namespace Punto_de_Venta
{
    /// <summary>
    /// Interaction logic for configuracion.xaml
    /// </summary>
    public partial class configuracion : Page
    {
        public configuracion()
        {
            InitializeComponent();
            // Only the exact string "dark" checks the toggle; any other stored value leaves it
            // unchecked.
            string modo= Settings.Default.Luz_app;
            if (modo.Equals("dark"))
            {
                modo_luz.IsChecked=true;
            }
            else
            {
                modo_luz.IsChecked=false;
            }
        }

        /// <summary>
        /// The name is concatenated straight into the pack URI, so it must match a palette file
        /// name. For example, "deeporange" loads MaterialDesignColor.deeporange.xaml from the
        /// Recommended/Primary folder.
        /// </summary>
        private void cambiar_tema_primario(string primario)
        {
            Settings.Default.color_principal = primario;
            // Saving happens before the palette is loaded, so the choice is already persisted even
            // if loading the URI throws.
            Settings.Default.Save();
            ApplyResources("pack://application:,,,/MaterialDesignColors;component/Themes/Recommended/Primary/MaterialDesignColor." + primario + ".xaml");

        }
        /// <summary>
        /// Same flow as the primary helper, but it writes color_secundario and loads from the
        /// Recommended/Accent folder, so the name must exist there.
        /// </summary>
        private void cambiar_tema_secundario(string secundario)
        {
            Settings.Default.color_secundario = secundario;
            Settings.Default.Save();
            ApplyResources("pack://application:,,,/MaterialDesignColors;component/Themes/Recommended/Accent/MaterialDesignColor." + secundario + ".xaml");
        }
        /// <summary>
        /// The toggle's current state decides the mode. Checked maps to "dark" and unchecked to
        /// "light", the two values the constructor compares against.
        /// </summary>
        private void toggleButton_IsCheckedChanged(object sender, RoutedEventArgs e)
        {
            string modo = "";
            if (modo_luz.IsChecked == true)
            {
                modo = "dark";
                // The mode string picks the base theme file, e.g. MaterialDesignTheme.dark.xaml.
                ApplyResources("pack://application:,,,/MaterialDesignThemes.Wpf;component/Themes/MaterialDesignTheme." + modo + ".xaml");
            }
            else
            {
                modo = "light";
                ApplyResources("pack://application:,,,/MaterialDesignThemes.Wpf;component/Themes/MaterialDesignTheme." + modo + ".xaml");
            }
            // Unlike the color helpers, the mode is saved only after the theme is applied.
            Settings.Default.Luz_app = modo;
            Settings.Default.Save();
            
        }

        /// <summary>
        /// Loads a resource dictionary from an absolute pack URI and copies its contents into the
        /// application's resources.
        /// </summary>
        private void ApplyResources(string src)
        {
            // Casts to the project's App class to reach the application-level resource dictionary.
            var app = Application.Current as App;

            var resourceDictionary = new ResourceDictionary { Source = new Uri(src, UriKind.Absolute) };
            // Nested dictionaries are appended to the application's list and earlier ones are
            // never removed. Because WPF searches later merged dictionaries first, the newest
            // palette wins for shared keys, but the list grows with every change.
            foreach (var rd in resourceDictionary.MergedDictionaries)
            {
                app.Resources.MergedDictionaries.Add(rd);
            }
            // Top-level keys are written directly into the application's own entries, replacing
            // any earlier value for the same key. WPF looks these up before any merged dictionary.
            foreach (var key in resourceDictionary.Keys)
            {
                app.Resources[key] = resourceDictionary[key];
            }

        }

        /// <summary>
        /// Each handler from here on only forwards a fixed primary palette name; the XAML decides
        /// which button is wired to which handler.
        /// </summary>
        private void amarillo_primario_click(object sender, RoutedEventArgs e)
        {
            cambiar_tema_primario("yellow");
        }

        private void amber_primario_click(object sender, RoutedEventArgs e)
        {
            cambiar_tema_primario("amber");
        }

        private void naranja_oscuro_primario_click(object sender, RoutedEventArgs e)
        {
            cambiar_tema_primario("deeporange");
        }

        private void azul_claro_primario_click(object sender, RoutedEventArgs e)
        {
            cambiar_tema_primario("lightblue");
        }

        private void teal_primario_click(object sender, RoutedEventArgs e)
        {
            cambiar_tema_primario("teal");
        }

        private void cyan_primario_click(object sender, RoutedEventArgs e)
        {
            cambiar_tema_primario("cyan");
        }

        private void rosa_primario_click(object sender, RoutedEventArgs e)
        {
            cambiar_tema_primario("pink");
        }

        private void verde_primario_click(object sender, RoutedEventArgs e)
        {
            cambiar_tema_primario("green");
        }

        private void purpura_oscuro_primario_click(object sender, RoutedEventArgs e)
        {
            cambiar_tema_primario("deeppurple");
        }

        private void indigo_primario_click(object sender, RoutedEventArgs e)
        {
            cambiar_tema_primario("indigo");
        }

        private void verde_claro_primario_click(object sender, RoutedEventArgs e)
        {
            cambiar_tema_primario("lightgreen");
        }

        private void azul_primario_click(object sender, RoutedEventArgs e)
        {
            cambiar_tema_primario("blue");
        }

        private void lima_primario_click(object sender, RoutedEventArgs e)
        {
            cambiar_tema_primario("lime");
        }

        private void rojo_primario_click(object sender, RoutedEventArgs e)
        {
            cambiar_tema_primario("red");
        }

        private void naranja_primario_click(object sender, RoutedEventArgs e)
        {
            cambiar_tema_primario("orange");
        }

        private void purpura_primario_click(object sender, RoutedEventArgs e)
        {
            cambiar_tema_primario("purple");
        }

        private void azul_grisaceo_primario_click(object sender, RoutedEventArgs e)
        {
            cambiar_tema_primario("bluegrey");
        }

        private void gris_primario_click(object sender, RoutedEventArgs e)
        {
            cambiar_tema_primario("grey");
        }

        private void cafe_primario_click(object sender, RoutedEventArgs e)
        {
            cambiar_tema_primario("brown");
        }

        /// <summary>
        /// Accent handlers follow the same pattern but route through the accent helper and the
        /// Accent folder.
        /// </summary>
        private void amarillo_secundario_click(object sender, RoutedEventArgs e)
        {
            cambiar_tema_secundario("yellow");
        }

        private void amber_secundario_click(object sender, RoutedEventArgs e)
        {
            cambiar_tema_secundario("amber");
        }

        private void naranja_oscuro_secundario_click(object sender, RoutedEventArgs e)
        {
            cambiar_tema_secundario("deeporange");
        }

        private void azul_claro_secundario_click(object sender, RoutedEventArgs e)
        {
            cambiar_tema_secundario("lightblue");
        }

        private void teal_secundario_click(object sender, RoutedEventArgs e)
        {
            cambiar_tema_secundario("teal");
        }

        private void cyan_secundario_click(object sender, RoutedEventArgs e)
        {
            cambiar_tema_secundario("cyan");
        }

        private void rosa_secundario_click(object sender, RoutedEventArgs e)
        {
            cambiar_tema_secundario("pink");
        }

        private void verde_secundario_click(object sender, RoutedEventArgs e)
        {
            cambiar_tema_secundario("green");
        }

        private void purpura_oscuro_secundario_click(object sender, RoutedEventArgs e)
        {
            cambiar_tema_secundario("deeppurple");
        }

        private void indigo_secundario_click(object sender, RoutedEventArgs e)
        {
            cambiar_tema_secundario("indigo");
        }

        private void verde_claro_secundario_click(object sender, RoutedEventArgs e)
        {
            cambiar_tema_secundario("lightgreen");
        }

        private void azul_secundario_click(object sender, RoutedEventArgs e)
        {
            cambiar_tema_secundario("blue");
        }

        private void lima_secundario_click(object sender, RoutedEventArgs e)
        {
            cambiar_tema_secundario("lime");
        }

        private void rojo_secundario_click(object sender, RoutedEventArgs e)
        {
            cambiar_tema_secundario("red");
        }

        private void naranja_secundario_click(object sender, RoutedEventArgs e)
        {
            cambiar_tema_secundario("orange");
        }

        /// <summary>
        /// Last accent handler. The accent set has 16 names, while the primary set has 19:
        /// bluegrey, grey and brown are offered only as primary colors.
        /// </summary>
        private void purpura_secundario_click(object sender, RoutedEventArgs e)
        {
            cambiar_tema_secundario("purple");
        }
    }
}
