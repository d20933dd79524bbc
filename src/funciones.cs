/*
 * Connects a point-of-sale program to a remote billing service and to local storage for invoices
 * and images. The HTTP methods share one WebClient, so their calls must not overlap; each builds a
 * URL from the billing or messages base and an RFC or form. guardarLocal is the main local path:
 * it parses a CFDI XML file, copies it under a folder named for the license RFC, then saves the
 * receiver as a client, the concepts as products, and the sale with its cart lines in SQLite.
 * Products must be stored before the sale, because the cart step looks up missing product ids by
 * description. The directorio methods build the emitidos and recibidos folder tree for each RFC,
 * year and month.
 */
using System;
using System.Net;
using System.IO;
using System.Windows.Forms;
using System.Collections.Specialized;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;

namespace Punto_de_Venta
{
    class funciones
    {
        private string API = "http://facturacion.example/api/facturacion";
        private string API_MSG = "http://facturacion.example/api/mensajes";
        /// <summary>
        /// One client serves every request, and WebClient does not support concurrent I/O
        /// operations, so these methods must not run at the same time.
        /// </summary>
        private WebClient client = new WebClient();
        public string UltimoMensaje()
        {
            return client.DownloadString(String.Format("{0}/ultimo", this.API_MSG));
        }
        public int cantidadFolios(string rfc)
        {
            // The service must answer with a plain integer; any other body makes Convert.ToInt32
            // throw a FormatException, which reaches the caller.
            return Convert.ToInt32(client.DownloadString(String.Format("{0}/folios/{1}", this.API, rfc)));
        }
        public string consultarUsuario(string rfc)
        {

            string data = client.DownloadString(String.Format("{0}/usuarios/{1}", this.API, rfc));
            return data;
        }
        public string consultarEmpresa(string rfc)
        {
            string data = client.DownloadString(String.Format("{0}/empresas/{1}", this.API, rfc));
            return data;
        }
        public void restarFolio(string rfc)
        {
            // The POST carries an empty body, so the RFC in the URL is the only data sent.
            var data = Encoding.UTF8.GetBytes("");
            client.UploadData(String.Format("{0}/restarfolio/{1}", this.API, rfc), "POST", data);

        }
        public void agregarUsuario(NameValueCollection form)
        {
           // UploadValues posts the collection as a URL-encoded form; the server's response is
           // discarded, and HTTP errors surface as WebException.
           client.UploadValues(String.Format("{0}/agregarusuario", this.API), form);
        }
        public void agregarEmpresa(NameValueCollection form)
        {
            client.UploadValues(String.Format("{0}/agregarempresa", this.API), form);
        }
        public void modificarUsuario(NameValueCollection form)
        {
            client.UploadValues(String.Format("{0}/modificarusuario", this.API), form);
        }
        public void modificarEmpresa(NameValueCollection form)
        {
            client.UploadValues(String.Format("{0}/modificarempresa", this.API), form);
        }
        public void uploadFile(NameValueCollection form)
        {
            client.UploadValues(String.Format("{0}/uploadfiles", this.API), form);
        }
        public string Base64Encode(string plainText)
        {
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            // Encodes the UTF-8 bytes, not UTF-16, so "hi" becomes bytes 68 69 and then "aGk=".
            return Convert.ToBase64String(plainTextBytes);
        }
        public byte[] GetBytes(string str)
        {
            // Copies the string's raw UTF-16 code units with no encoding step, two bytes per char
            // in the machine's byte order, so "A" gives 0x41 0x00 on little-endian hardware and a
            // 3-char string gives 6 bytes.
            byte[] bytes = new byte[str.Length * sizeof(char)];
            System.Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
            return bytes;
        }

       public void guardarImagen(PictureBox pbx,String titulo="")
        {
            try
            {
                if (!Directory.Exists("C:/database/img"))
                {
                    Directory.CreateDirectory("C:/database/img");
                }
                // Replaces the PictureBox image with a 256x256 copy, so the control shows the
                // resized image from here on, and the aspect ratio is not kept.
                pbx.Image = new Bitmap(pbx.Image, new Size(256, 256));
                if (titulo == "")
                {
                    // With no title, the name is taken from ImageLocation, so this branch needs
                    // the picture to have been loaded from a path; the JPEG keeps whatever
                    // extension that file had.
                    pbx.Image.Save(@"C:/database/img/" + Path.GetFileName(pbx.ImageLocation), ImageFormat.Jpeg);
                }
                else
                {
                    string vackup = @"C:/database/img/" + titulo;
                    // An existing file with the same title is deleted first, so saving a new image
                    // under a used title replaces the old one.
                    if (File.Exists(vackup))
                    {
                        File.Delete(vackup);
                    }
                    pbx.Image.Save(@"C:/database/img/" + titulo, ImageFormat.Jpeg);
                }
            }
            catch (Exception e)
            {
                // Any failure, from creating the folder to saving, ends here; the user sees one
                // generic message and the caller gets no signal.
                MessageBox.Show("Ocurrio un error durante el almacenamiento de la imagen", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        public int altoPantalla()
        {
            int height = Screen.PrimaryScreen.Bounds.Size.Height;
            return height;
        }
        public void crearDirectorios()
        {
            if (!Directory.Exists(@"C:\lsComprobantes"))
            {
                DirectoryInfo di = Directory.CreateDirectory(@"C:\lsComprobantes");
            }
        }

        //Almacenar cfdi y datos para utilziarlo de forma local 
        public string guardarLocal(string file, string rfcLicencia)
        {
            string rs = "";
            // The XML is loaded before the try block, so a failure inside cargarXML is not turned
            // into a result message here.
            verCFDI cfdi = new verCFDI();
            cfdi.cargarXML(file);
            try
            {
                string uuid = cfdi.uuid();
                string rfcEmisor = cfdi.Rfc();
                string rfcReceptor = cfdi.RfcReceptor();
                string fileName = Path.GetFileNameWithoutExtension(file);
                string fechaTimbrado = cfdi.FechaTimbrado();

                // An empty UUID means the file has no fiscal folio; such files are not stored and
                // the caller gets an explanatory message.
                if (uuid != "")
                {
                        // Only invoices issued by the licensed RFC are stored; for any other
                        // issuer rs stays "" and nothing is written.
                        if (rfcLicencia == rfcEmisor)
                        {
                            if (!Directory.Exists(@"C:\facturasDir\" + rfcLicencia))
                            {
                                Directory.CreateDirectory(@"C:\facturasDir\" + rfcLicencia);
                            }
                            string ruta = @"C:\facturasDir\" + rfcLicencia + "\\" + fileName + ".xml";

                            // The copy happens only when no file of that name exists yet, so an
                            // XML that was already stored is not overwritten.
                            if (!File.Exists(ruta))
                            {
                                File.Copy(file, ruta, true);
                            }
                            //almacenar clientes

                            almacenarEmpresas(cfdi, "clientes");
                            //almacenar productos
                            almacenarProductos(cfdi);
                            // Must come after almacenarProductos: the cart step asks
                            // existeProducto for ids by description, and finds the ids stored just
                            // before. Its error text is ignored here.
                            almacenarVentas(fileName, rfcLicencia, cfdi);

                            rs = "XML Almacendo en Maquina Local: " + uuid + ".xml\n";
                        }
                }
                else
                {
                    rs = "XML no almacenado en Maquina Local. Posiblemente por falta de Folio Fiscal (UUID)";
                }
            } catch (Exception e) {
                // An exception from any step, including the database calls above, is reported as
                // this message with its text appended.
                rs = "XML no almacenado en Maquina Local. Posiblemente por falta de Folio Fiscal (UUID): " + e.Message;
            }
            return rs;
        }

        public string almacenarVentas(string fileName, string rfcLicencia, verCFDI cfdi)
        {
            String rs = "";
            conexion cnn = new conexion();
            try
            {
                cnn.conexionDB().Open();//abrimos conexion
                // All inserts below share this transaction, so the sale header and its cart lines
                // are committed together or rolled back together.
                cnn.trans = cnn.conexionDB().BeginTransaction();
               

                //Datos factura

                string observacion = "Venta";
                string fecha = cfdi.fecha();
                // Rebuilds the date as year/month/day with no zero padding, so single-digit months
                // and days stay one digit and any time part is dropped.
                fecha = Convert.ToDateTime(fecha).Year + "/" + Convert.ToDateTime(fecha).Month + "/" + Convert.ToDateTime(fecha).Day;
              
                string[,] conceptos = cfdi.conceptos();
                double costoTotal = 0;

                // costoTotal adds the fifth column of each concept row, e.g. rows holding "100"
                // and "50.5" give 150.5; a non-numeric cell throws and rolls back the whole sale.
                for (int i = 0; i < conceptos.GetLength(0); i++)
                {
                    costoTotal = costoTotal + Convert.ToDouble(conceptos[i, 4]);
                }
                
                // The values are matched by position, so their order must follow the column order
                // of the ventas table; the literals fill the seller, blank columns and the status.
                string sql = "insert into ventas values (@folio,'admin',@fecha,@rfcReceptor,@rfcEmisor,@archivo,@metodoDePago,'',@observacion,'',@numCtaPago,@formaDePago,@condicionesDePago,@nombreReceptor,@descuento,@total,'Vigente',@moneda,@tipoCambio,@costoTotal,@iva,@usoCfdi)";
                
                cnn.comando = new System.Data.SQLite.SQLiteCommand(sql, cnn.conexionDB());
                cnn.comando.Parameters.AddWithValue("@folio", cfdi.folio());
                cnn.comando.Parameters.AddWithValue("@fecha", fecha);
                cnn.comando.Parameters.AddWithValue("@rfcReceptor", cfdi.RfcReceptor());
                cnn.comando.Parameters.AddWithValue("@rfcEmisor", cfdi.Rfc());
                cnn.comando.Parameters.AddWithValue("@archivo", fileName);
                // The payment method is stored with a line break and spaces in front of it, so any
                // code that reads this column back sees that prefix.
                cnn.comando.Parameters.AddWithValue("@metodoDePago", "\r\n                    " + cfdi.metodoDePago());
                cnn.comando.Parameters.AddWithValue("@observacion", observacion);
                cnn.comando.Parameters.AddWithValue("@numCtaPago", cfdi.NumCtaPago());
                cnn.comando.Parameters.AddWithValue("@formaDePago", cfdi.formaDePago());
                cnn.comando.Parameters.AddWithValue("@condicionesDePago", cfdi.condicionesDePago());
                cnn.comando.Parameters.AddWithValue("@nombreReceptor", cfdi.nombreReceptor());
                cnn.comando.Parameters.AddWithValue("@descuento", cfdi.descuento());
                cnn.comando.Parameters.AddWithValue("@total", cfdi.total());
                cnn.comando.Parameters.AddWithValue("@moneda", cfdi.moneda());
                cnn.comando.Parameters.AddWithValue("@tipoCambio", cfdi.tipoCambio());
                cnn.comando.Parameters.AddWithValue("@costoTotal", costoTotal.ToString());
                cnn.comando.Parameters.AddWithValue("@iva", cfdi.iva());
                cnn.comando.Parameters.AddWithValue("@usoCfdi", cfdi.UsoCfdi());
                cnn.comando.ExecuteNonQuery();

                // Adds one cart row per concept, keyed by the invoice folio, so the cart lines are
                // tied to the sale header inserted above.
                for (int i = 0; i < conceptos.GetLength(0); i++)
                {
                    string cantidad = conceptos[i, 0];
                    string descripcion = conceptos[i, 1];
                    string unidad = conceptos[i, 2];
                    double valorUnitario = Convert.ToDouble(conceptos[i, 3]);
                    string rfcProv = conceptos[i, 4];
                    string idProducto = conceptos[i, 5];
                    string unidadSat = conceptos[i, 7];
                    // For a concept without an id, existeProducto with false returns the stored
                    // product's id, or a new random id if the description is not in the table.
                    if (idProducto == "")
                    {
                        idProducto = this.existeProducto(descripcion, false);
                    }
                    sql = "insert into carrito values(@idProducto,@folio,@cantidad,@valorUnitario,@rfcLicencia,@unidadSat)";
                    Console.WriteLine(sql);
                   
                    cnn.comando = new System.Data.SQLite.SQLiteCommand(sql, cnn.conexionDB());
                    cnn.comando.Parameters.AddWithValue("@idProducto", idProducto);
                    cnn.comando.Parameters.AddWithValue("@folio", cfdi.folio());
                    cnn.comando.Parameters.AddWithValue("@cantidad", cantidad);
                    cnn.comando.Parameters.AddWithValue("@valorUnitario", valorUnitario);
                    cnn.comando.Parameters.AddWithValue("@rfcLicencia", rfcLicencia);
                    cnn.comando.Parameters.AddWithValue("@unidadSat", unidadSat);
                    cnn.comando.ExecuteNonQuery();
                }
                cnn.trans.Commit();
            }
            catch (Exception e) {
                // A failure anywhere in the method undoes the header and every cart line; the
                // message is returned, while "" means success.
                cnn.trans.Rollback();
                rs = e.Message.ToString();
            } 
            finally
            {
                cnn.conexionDB().Dispose();
            }
            return rs;
        }

        public void almacenarEmpresas(verCFDI cfdi,string tabla)
        {
            conexion cnn = new conexion();
            try
            {
                cnn.conexionDB().Open();
                if (tabla == "clientes")
                {
                    // A 12-character RFC is classed as Moral and any other length as Fisica,
                    // following the RFC length for legal entities versus individuals.
                    string tipo = "Fisica"; if (cfdi.RfcReceptor().Length == 12) tipo = "Moral";
                    // The two empty literals fill unused columns, and the values must follow the
                    // table's column order.
                    string sql = "insert into clientes values (@rfc,@nombre,@calle,@numeroInt,@numeroExt,@codigoPostal,@colonia,@municipio,@estado,@pais,@localidad,'','',@tipo)";

                    cnn.comando = new System.Data.SQLite.SQLiteCommand(sql, cnn.conexionDB());
                    cnn.comando.Parameters.AddWithValue("@rfc", cfdi.RfcReceptor());
                    cnn.comando.Parameters.AddWithValue("@nombre", cfdi.nombreReceptor());
                    cnn.comando.Parameters.AddWithValue("@calle", cfdi.CalleReceptor());
                    cnn.comando.Parameters.AddWithValue("@numeroInt", cfdi.NumeroIntReceptor());
                    cnn.comando.Parameters.AddWithValue("@numeroExt", cfdi.NumeroExtReceptor());
                    cnn.comando.Parameters.AddWithValue("@codigoPostal", cfdi.codigoPostalReceptor());
                    cnn.comando.Parameters.AddWithValue("@colonia", cfdi.ColoniaReceptor());
                    cnn.comando.Parameters.AddWithValue("@municipio", cfdi.MunicipioReceptor());
                    cnn.comando.Parameters.AddWithValue("@estado", cfdi.EstadoReceptor());
                    cnn.comando.Parameters.AddWithValue("@pais", cfdi.PaisReceptor());
                    cnn.comando.Parameters.AddWithValue("@localidad", cfdi.LocalidadReceptor());
                    cnn.comando.Parameters.AddWithValue("@tipo", tipo);
                    cnn.comando.ExecuteNonQuery();
                }
                else if (tabla == "proveedores")
                {
                    string tipo = "Fisica"; if (cfdi.Rfc().Length == 12) tipo = "Moral";
                    string sql = "insert into proveedores values (@rfc,@nombre,@calle,@numeroInt,@numeroExt,@codigoPostal,@colonia,@municipio,@estado,@pais,@localidad,'','',@tipo)";

                    cnn.comando = new System.Data.SQLite.SQLiteCommand(sql, cnn.conexionDB());
                    cnn.comando.Parameters.AddWithValue("@rfc", cfdi.Rfc());
                    cnn.comando.Parameters.AddWithValue("@nombre", cfdi.nombre());
                    cnn.comando.Parameters.AddWithValue("@calle", cfdi.CalleEmisor());
                    cnn.comando.Parameters.AddWithValue("@numeroInt", cfdi.NumeroInt());
                    cnn.comando.Parameters.AddWithValue("@numeroExt", cfdi.NumeroExt());
                    cnn.comando.Parameters.AddWithValue("@codigoPostal", cfdi.codigoPostal());
                    cnn.comando.Parameters.AddWithValue("@colonia", cfdi.Colonia());
                    cnn.comando.Parameters.AddWithValue("@municipio", cfdi.Municipio());
                    cnn.comando.Parameters.AddWithValue("@estado", cfdi.Estado());
                    cnn.comando.Parameters.AddWithValue("@pais", cfdi.Pais());
                    cnn.comando.Parameters.AddWithValue("@localidad", cfdi.Localidad());
                    cnn.comando.Parameters.AddWithValue("@tipo", tipo);
                    cnn.comando.ExecuteNonQuery();
                }
            }
           catch(Exception e){
                
            } finally
            {
                cnn.conexionDB().Dispose();
            }
        }

        public void almacenarProductos(verCFDI cfdi)
        {
            string[,] conceptos = cfdi.conceptos();

            for (int i = 0; i < conceptos.GetLength(0); i++)
            {
                string cantidad = conceptos[i, 0];
                string descripcion = conceptos[i, 1];
                string unidad = conceptos[i, 2];
                double valorUnitario = Convert.ToDouble(conceptos[i, 3]);
                string rfcProv = conceptos[i, 4];
                string idProducto = conceptos[i, 5];

                // With true, existeProducto returns "" when the description is already stored and
                // a new random id when it is not.
                string comParar = existeProducto(descripcion, true);
                // Tracing the cases: a new description without an XML id gets the fresh id; a
                // stored description without an id gets "" and is skipped; a concept with its own
                // id is inserted with that id either way.
                if (comParar != "" && idProducto == "")
                {
                    idProducto = comParar;
                }
                if (idProducto != "")
                {
                    // Each product uses its own connection and no transaction, so products
                    // inserted before a failing one stay saved.
                    conexion cnn = new conexion();
                    try
                    {
                        cnn.conexionDB().Open();
                        var sql = "insert into almacen values(@idProducto,@descripcion,'','',@valorUnitario,@valorUnitario,@cantidad,@unidad,'16','')";

                        cnn.comando = new System.Data.SQLite.SQLiteCommand(sql, cnn.conexionDB());
                        cnn.comando.Parameters.AddWithValue("@idProducto", idProducto);
                        cnn.comando.Parameters.AddWithValue("@descripcion", descripcion);
                        cnn.comando.Parameters.AddWithValue("@valorUnitario", valorUnitario);
                        cnn.comando.Parameters.AddWithValue("@cantidad", cantidad);
                        cnn.comando.Parameters.AddWithValue("@unidad", unidad);
                        cnn.comando.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        // A failed insert shows the exception text and the loop goes on with the
                        // next concept.
                        MessageBox.Show(e.ToString());
                    }
                    finally
                    {
                       cnn.conexionDB().Dispose();
                    }
                }
            }

        }

        /// <summary>
        /// The lookup matches the description exactly against the nombre column and uses only the
        /// first matching row.
        /// </summary>
        public string existeProducto(string descripcion, bool comparacion=false)
        {
            string id_producto = "";
            conexion cnn = new conexion();
            try
            {
                cnn.conexionDB().Open();
                string sql = "select id_producto from almacen where nombre=@nombre";
                cnn.comando = new System.Data.SQLite.SQLiteCommand(sql, cnn.conexionDB());
                cnn.comando.Parameters.AddWithValue("@nombre", descripcion);
                //Creamos un lector
                cnn.lector = cnn.comando.ExecuteReader();
                if (cnn.lector.Read())
                {
                    // Si es que se encuentra el registro, se obtienen los datos de las columnas específicas 
                    id_producto = cnn.lector["id_producto"].ToString();
                    // In comparison mode a found product yields "", so a non-empty result means
                    // the description is new.
                    if (comparacion)
                    {
                        id_producto = "";
                    }
                }
                else
                {
                    // For an unknown description a fresh id is made from the last group of a new
                    // GUID, which is 12 hex characters; it is not written to the table here.
                    id_producto = Guid.NewGuid().ToString().Split(new char[] { '-' })[4];
                }
            }
            catch (Exception e)
            {
            }
            finally
            {
                // Returns "" whenever the query throws, because the exception is swallowed and
                // id_producto keeps its initial value.
                cnn.lector.Dispose();
                cnn.conexionDB().Dispose();
            }
            return id_producto;
        }

        public bool directorioRFC(string rfc)
        {
            bool archivo = false;
            // The emitidos and recibidos subfolders are created only together with the RFC folder;
            // if that folder already exists they are not checked.
            if(!Directory.Exists(@"C:\lsComprobantes\"+rfc))
            {
                Directory.CreateDirectory(@"C:\lsComprobantes\" + rfc);
                Directory.CreateDirectory(@"C:\lsComprobantes\" + rfc+@"\emitidos");
                Directory.CreateDirectory(@"C:\lsComprobantes\" + rfc+@"\recibidos");
          
                archivo = true;
            }
            else 
            {
                // Both branches set true, so the method returns true every time it finishes
                // without an exception.
                archivo = true;
            }

            return archivo;
        }

        public bool directorioYear(string rfc, string year, int estado)
        {
            bool archivo = false;
            string ruta = @"C:\lsComprobantes\" + rfc;

            // estado 1 picks the emitidos branch and 2 the recibidos branch; any other value
            // leaves the path at the RFC folder itself.
            if (estado == 1)
            {
                ruta = ruta + @"\emitidos\" + year;
            }
            if (estado == 2)
            {
                ruta = ruta + @"\recibidos\" + year;
            }

            if (!Directory.Exists(ruta)) 
            {
                // CreateDirectory also makes any missing parent folders, so for rfc ABC, year Y
                // and estado 1 it creates C:\lsComprobantes\ABC\emitidos\Y even when ABC is new.
                Directory.CreateDirectory(ruta);
                archivo = true;
            }
            else
            {
                archivo = true;
            }
            return archivo;
        }

        public bool directorioMonth(string rfc, string year, string mes, int estado)
        {
            bool archivo = false;
            string ruta = @"C:\lsComprobantes\" + rfc;

            if (estado == 1)
            {
                // With estado 2, rfc ABC, year Y and month M the path becomes
                // C:\lsComprobantes\ABC\recibidos\Y\M.
                ruta = ruta + @"\emitidos\" + year + @"\" + mes;
            }
            if (estado == 2)
            {
                ruta = ruta + @"\recibidos\" + year + @"\" + mes;
            }

            if (!Directory.Exists(ruta))
            {
                Directory.CreateDirectory(ruta);
                archivo = true;
            }
            else
            {
                // As in the other directory methods, the result is true whether the folder was
                // created or already existed.
                archivo = true;
            }
            return archivo;
        }
    }
}
