/*
 * Edits the store's identity and ticket details and previews the resulting ticket. Name, RFC,
 * email and phone come from store record 1 through TiendasCRUD, while address, greeting and
 * opening cash amount live in application settings. The constructor fills the form and then copies
 * it into the preview. Guardar writes the store record first and then the settings, refreshing the
 * preview as it goes. Address fields are saved even when the database update fails, and only that
 * update decides which message is shown.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.RegularExpressions;
using Punto_de_Venta.Logica;
using Punto_de_Venta.Modelo;
using Punto_de_Venta.Properties;
namespace Punto_de_Venta.Paginas
{
    /// <summary>
    /// Lógica de interacción para Datos.xaml
    /// </summary>
    public partial class Datos : Page
    {
        /// <summary>
        /// Snapshots of the settings taken when the page is built; Guardar reassigns the address
        /// ones so they stay in step with what it saves.
        /// </summary>
        private string numero_calle = Properties.Settings.Default.s_num_calle;
        private string col_cp = Properties.Settings.Default.s_col_cp;
        private string cd_estado = Properties.Settings.Default.s_cd_estado;
        private string pais = Properties.Settings.Default.s_pais;
        private string saludo = Properties.Settings.Default.s_saludo;
        private string rfc = Properties.Settings.Default.s_rfc;
        private decimal cantidad_base = Properties.Settings.Default._dinero_base;
        TiendasCRUD tiendasCRUD = new TiendasCRUD();
        public Datos()
        {
            InitializeComponent();
            // Order matters: llenar_ticket copies from the text boxes, so they must be filled
            // first.
            llenar_formulario();
            llenar_ticket();
        }

        public int id_tienda { get; set; }

        /// <summary>
        /// An empty opening cash box stores 500; any other text is parsed with the current culture,
        /// and text that does not parse keeps the stored value.
        /// </summary>
        private void cargar_configuracion_global()
        {
            Properties.Settings.Default._dinero_base = tb_dinero_base.Text.Trim().Equals("") ? Convert.ToDecimal(500) : decimal.TryParse(tb_dinero_base.Text.Trim(), out decimal dineroBase) ? dineroBase : Properties.Settings.Default._dinero_base;
            Properties.Settings.Default.s_nombre_tienda = tb_nombre.Text.Trim();
            Properties.Settings.Default.s_rfc = tb_rfc.Text.Trim();
            Properties.Settings.Default.Save();
        }

        private void llenar_formulario()
        {
            // Always loads the store with id 1, and keeps its id so Guardar updates that same
            // record.
            Tienda datosTienda = tiendasCRUD.encontrar(1);
            this.id_tienda = datosTienda.IdTienda;

            this.tb_rfc.Text = datosTienda.Documento;
            this.tb_nombre.Text = datosTienda.RazonSocial;
            this.tb_correo.Text = datosTienda.Correo;
            this.tb_telefono.Text = datosTienda.Telefono;

            this.tb_numero_calle.Text = numero_calle;
            this.tb_ciudad_estado.Text = cd_estado;
            this.tb_col_cp.Text = col_cp;
            this.tb_pais.Text = pais;
            this.tb_saludo.Text = saludo;

            // Shown with two decimals in the es-PE culture whatever the current culture, while
            // cargar_configuracion_global parses with the current culture; num_val_tb lets both
            // comma and period be typed.
            this.tb_dinero_base.Text = cantidad_base.ToString("0.00", new System.Globalization.CultureInfo("es-PE"));
        }

        /// <summary>
        /// Mirrors the form into the ticket preview; the RFC box feeds txt_razon_social, and the
        /// date and time are taken afresh on each call.
        /// </summary>
        private void llenar_ticket()
        {

            this.tb_razon__social.Text = this.tb_nombre.Text;
            this.txt_num_calle.Text = this.tb_numero_calle.Text;
            this.txt_col_cp.Text = this.tb_col_cp.Text;
            this.txt_cd_edo.Text = this.tb_ciudad_estado.Text;
            this.txt_razon_social.Text = this.tb_rfc.Text;
            this.txt_fecha.Text = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString();
            this.txt_saludo.Text = this.tb_saludo.Text;
        }

        private void Guardar(object sender, RoutedEventArgs e)
        {
            bool flag = false; //verificar si se guardó en la bd. False = No
            
            //Actualizar tienda
            TiendasCRUD tiendasCRUD = new TiendasCRUD();
            // The record is built from untrimmed text, while cargar_configuracion_global stores
            // the trimmed name and RFC in settings; that step runs only when modificar returns
            // true.
            if (tiendasCRUD.modificar(new Tienda {
                IdTienda = this.id_tienda,
                Documento = this.tb_rfc.Text,
                RazonSocial = this.tb_nombre.Text,
                Correo = this.tb_correo.Text,
                Telefono = this.tb_telefono.Text
            }))
            {
                cargar_configuracion_global();
                llenar_ticket();
                flag = true;
            }
            else
            {
                flag = false;
            }            

            // Each chained assignment updates both the stored setting and the matching field.
            numero_calle = Properties.Settings.Default.s_num_calle = tb_numero_calle.Text;
            col_cp = Properties.Settings.Default.s_col_cp = tb_col_cp.Text;
            cd_estado = Properties.Settings.Default.s_cd_estado = tb_ciudad_estado.Text;
            pais = Properties.Settings.Default.s_pais = tb_pais.Text;
            Properties.Settings.Default.Save();
            llenar_ticket();

          
            // A fixed prefix character is put before the greeting in the stored value only; the
            // greeting box keeps the text as typed.
            Properties.Settings.Default.s_saludo = "ㅤ" + tb_saludo.Text;
            Properties.Settings.Default.Save();
            llenar_ticket();

            if (!tb_dinero_base.Text.Equals(""))
            {
                decimal.TryParse(tb_dinero_base.Text.Trim(), out decimal respaldo);
            }
            else
            {
                Properties.Settings.Default._dinero_base = Convert.ToDecimal(500);
            }

            if (flag)
            {
                new MessageBoxCustom("Se guardaron los datos correctamente", MessageType.Info, MessageButtons.Ok).ShowDialog();
            }
            else
            {
                new MessageBoxCustom("No se pudo guardar los datos ingresados\nRevise los datos", MessageType.Warning, MessageButtons.Ok).ShowDialog();
            }
        }

        /// <summary>
        /// Preview handler: typed text with any character other than a digit, comma or period is
        /// marked handled, so it never reaches the box.
        /// </summary>
        private void num_val_tb(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9,.]+");
            e.Handled = regex.IsMatch(e.Text);
        }
    }
}
