/*
 * Stores CFDI XML invoices on a remote SFTP server under a tree of RFC, then "emitidos" or
 * "recibidos", then year, then month, with each file named after its UUID. The same tree can be
 * listed, downloaded to local folders, and deleted. conectarSFTP must run first, because the
 * upload, listing, download and close methods all use the sftpClient field it creates. eliminar
 * opens its own SSH session instead. The flags existeDir, dirYear and dirMonth skip directory
 * listings that have already found a match.
 */
using System;
using System.Collections;
using System.IO;
using Tamir.SharpSsh;

namespace Punto_de_Venta
{
    class SftpXmlStorage
    {
        /// <summary>
        /// Assigned only by conectarSFTP. Until then it is null, so calling the other SFTP methods
        /// throws.
        /// </summary>
        Sftp sftpClient;
        /// <summary>
        /// Once set true it stays true for the life of the instance, so later uploads skip listing
        /// the base directory.
        /// </summary>
        bool existeDir = false;
        /// <summary>
        /// This flag and dirMonth are reset to false at the start of every upload whose RFC
        /// matches, so they only carry over within one call.
        /// </summary>
        bool dirYear = false;
        bool dirMonth = false;

        /// <summary>
        /// Never throws. Success or failure comes back as a status string, so callers must inspect
        /// the text.
        /// </summary>
        public String conectarSFTP()
        {
            String res = "";
            try
            {
                String host = "sftp.example";
                String user2 = "sftpuser";
                String pass = "<SFTP_PASSWORD>";
                int port = 22;

                sftpClient = new Sftp(host, user2);
                sftpClient.Password = pass;
                sftpClient.Connect(port);

                res = "Conexion exitosa con servidor... ";
            }
            catch (Exception e)
            {
                res = "Error al conectar con servidor: " + e.Message;
            }
            return res;
        }


        /// <summary>
        /// When estado is 1 the file goes under "emitidos"; any other value puts it under
        /// "recibidos". The RFC compared with rfcLicencia is the issuer's, except when estado is 2,
        /// where it is the receiver's.
        /// </summary>
        public String subirArchivoSFTP(String archivo, int estado, String rfcLicencia)
        {
            String res = "";
            try
            {
                verCFDI comp = new verCFDI();
                comp.cargarXML(archivo);
                String uuid = comp.uuid();
                String rfc = comp.Rfc();

                if (estado == 2)
                {
                    rfc = comp.RfcReceptor();
                }

                // Both values come from the stamp date and are not zero-padded, so a March stamp
                // gives the month folder "3", not "03".
                String year = Convert.ToDateTime(comp.FechaTimbrado()).Year.ToString();
                String month = Convert.ToDateTime(comp.FechaTimbrado()).Month.ToString();
                

                if (rfcLicencia == rfc)
                {
                    String pathSFTP = "/home/sftpuser/public_html/xml/";
                    // These locals shadow the field of the same name. The local records the answer
                    // for this call, and the field caches it for later calls.
                    bool existeDir = false;
                    bool existeYear = false;
                    bool existeMont = false;
                    this.dirYear = false;
                    this.dirMonth = false;
                    //verifico si existe el directorio del RFC
                    if (!this.existeDir)
                    {
                        // The RFC folder counts as present only if a listed entry's name equals
                        // rfc exactly.
                        ArrayList lDir = sftpClient.GetFileList(pathSFTP);
                        foreach (Object dir in lDir)
                        {
                            if (rfc == dir.ToString())
                            {
                                this.existeDir = true;
                                existeDir = true;
                            }
                        }
                    }
                    else
                    {
                        existeDir = true;
                    }
                    if (!existeDir)
                    {
                        // Both subfolders are created together, so a later year lookup can list
                        // either one.
                        sftpClient.Mkdir(pathSFTP + rfc);
                        sftpClient.Mkdir(pathSFTP + rfc+"/emitidos");
                        sftpClient.Mkdir(pathSFTP + rfc + "/recibidos");
                    }
                    //verifico si existe el directorio del anio
                    if (!this.dirYear)
                    {
                        ArrayList lDir = new ArrayList();
                        if (estado == 1) lDir = sftpClient.GetFileList(pathSFTP + rfc + "/emitidos/");
                        else lDir = sftpClient.GetFileList(pathSFTP + rfc + "/recibidos/");
                        foreach (Object comp1 in lDir)
                        {
                            if (year == comp1.ToString())
                            {
                                this.dirYear = true;
                                existeYear = true;
                            }
                        }
                    }
                    else
                    {
                        existeYear = true;
                    }
                    // The year folder is created only when the listing found no entry equal to
                    // year.
                    if (!existeYear)
                    {
                        if (estado == 1) sftpClient.Mkdir(pathSFTP + rfc + "/emitidos/" + year);
                        else sftpClient.Mkdir(pathSFTP + rfc + "/recibidos/" + year);
                    }
                    //verifico si existe el directorio del mes
                    if (!this.dirMonth)
                    {
                        ArrayList lDir = new ArrayList();
                        if (estado == 1) lDir = sftpClient.GetFileList(pathSFTP + rfc + "/emitidos/" + year);
                        else lDir = sftpClient.GetFileList(pathSFTP + rfc + "/recibidos/" + year);
                        foreach (Object comp1 in lDir)
                        {
                            if (month == comp1.ToString())
                            {
                                this.dirMonth = true;
                                existeMont = true;
                            }
                        }
                    }
                    else
                    {
                        existeMont = true;
                    }
                    // The month folder must exist before Put, because the upload path ends in it.
                    if (!existeMont)
                    {
                        if (estado == 1) sftpClient.Mkdir(pathSFTP + rfc + "/emitidos/" + year + "/" + month);
                        else sftpClient.Mkdir(pathSFTP + rfc + "/recibidos/" + year + "/" + month);
                    }

                    //insertar nuevo XML
                    if (uuid != "" && !nombreArchivoValido(uuid))
                    {
                        // The UUID becomes the remote file name. It is rejected here if it
                        // contains characters that nombreArchivoValido disallows. An empty UUID
                        // skips this branch and reaches the final else.
                        res = "XML no almacenado en servidor: Folio Fiscal (UUID) invalido: " + uuid;
                    }
                    else if (uuid != "")
                    {
                        String pathXMLlocal = "";
                        if (estado == 1) pathXMLlocal = pathSFTP + rfc + "/emitidos/" + year + "/" + month + "/" + uuid + ".xml";
                        else pathXMLlocal = pathSFTP + rfc + "/recibidos/" + year + "/" + month + "/" + uuid + ".xml";
                        sftpClient.Put(archivo, pathXMLlocal);
                        res = "XML Almacendo en servidor: " + uuid + ".xml";
                    }
                    else
                    {
                        res = "XML no almacenado en servidor por falta de Folio Fiscal (UUID)";
                    }
                }
                else
                {
                    res = "El XML es invalido. Verificar RFC: " + rfc;
                }
            }
            catch (Exception e)
            {
                res = "Error al cargar XML en servidor: " + e.Message;
            }

            return res;
        }


        /// <summary>
        /// Here estado is the folder name itself ("emitidos" or "recibidos"), not the number used
        /// by subirArchivoSFTP.
        /// </summary>
        public String[] consultarXMLremotos(String rfc, String estado, String year, String month)
        {
            String path = "/home/sftpuser/public_html/xml/" + rfc + "/" + estado + "/" + year + "/" + month + "/";
            ArrayList listaArchivos = sftpClient.GetFileList(path);
            // The array is sized to the listing count minus the "." and ".." entries that the loop
            // skips. For example, 5 entries give 3 file names.
            String[] archivos = new String[listaArchivos.Count-2];
            int cont = 0;
            foreach (Object archivo in listaArchivos)
            {
                if (archivo.ToString() != ".." && archivo.ToString() != ".")
                {
                    archivos[cont] = archivo.ToString();
                    cont++;
                }
            }

            return archivos;
        }


        public void descargarArchivoSFTP(String rfc, String estado, String year, String month, String archivo)
        {
            // Only archivo is checked here, before it is joined into both the local and the remote
            // path.
            if (!nombreArchivoValido(archivo))
            {
                throw new ArgumentException("Nombre de archivo invalido: " + archivo);
            }
            // Received files mirror the remote year and month folders locally. Issued files are
            // overwritten below to sit flat under a per-RFC folder.
            String pathLocal = "C:/lsComprobantes/" + rfc + "/" + estado + "/" + year + "/" + month + "/" + archivo;
            String pathRemoto = "/home/sftpuser/public_html/xml/" + rfc + "/" + estado + "/" + year + "/" + month + "/" + archivo;
            // This code (1 for received, 0 for issued) is what the funciones directory helpers
            // receive.
            int estadoDir = 1;//1.recibidos 
            if (estado == "emitidos")
            {
                pathLocal = "C:/facturasDir/" + rfc + "/" + archivo;
                estadoDir = 0;
            }

            funciones crearDir = new funciones();
            // The file is downloaded only if all three directory helpers return true. Otherwise
            // the method returns without any message.
            if (crearDir.directorioRFC(rfc))
            {
                if (crearDir.directorioYear(rfc, year, estadoDir))
                {
                    if (crearDir.directorioMonth(rfc, year, month, estadoDir))
                    {
                        sftpClient.Get(pathRemoto, pathLocal);
                    }
                }
            }
        }

        public void eliminar(String rfc, String estado, String year, String month, String archivo)
        {
            String stdoutErr = "";
            String stdoutDat = "";
            // The remote path is built the same way as in descargarArchivoSFTP, but none of the
            // parts are checked with nombreArchivoValido.
            String pathRemoto = "/home/sftpuser/public_html/xml/" + rfc + "/" + estado + "/" + year + "/" + month + "/" + archivo;

            String host = "sftp.example";
            String user2 = "sftpuser";
            String pass = "<SFTP_PASSWORD>";
            // Deletion uses a separate SSH command session, not the SFTP connection.
            SshExec exec = new SshExec(host, user2);
            exec.Password = pass;
            exec.Connect(22);
            // The path is wrapped in single quotes. Each embedded quote becomes '\'' (close,
            // escaped quote, reopen), so a'b is sent as 'a'\''b'. The "--" stops rm from reading a
            // path that starts with a dash as an option.
            exec.RunCommand("rm -- '" + pathRemoto.Replace("'", "'\\''") + "'", ref stdoutDat, ref stdoutErr);
            exec.Close();
        }

        private static bool nombreArchivoValido(String nombre)
        {
            // Rejects null or empty names, ".", "..", and any character from
            // Path.GetInvalidFileNameChars. On Windows that set includes both / and \, so a name
            // cannot climb or change directories.
            return !String.IsNullOrEmpty(nombre) && nombre != "." && nombre != ".."
                && nombre.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        /// <summary>
        /// Like conectarSFTP, this reports errors as text rather than throwing.
        /// </summary>
        public String cerrarSFTP()
        {
            String res = "";
            try
            {
                sftpClient.Close();
                res = "Conexion a servidor cerrada";
            }
            catch (Exception e)
            {
                res = "Error al cerrar conexion con servidor: " + e.Message;
            }
            return res;
        }

    }
}
