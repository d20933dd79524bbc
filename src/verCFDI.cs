/*
 * Reads a CFDI invoice XML file into memory and hands out its fields one getter at a time, as text
 * or as numbers taken from the loaded tree. cargarXML must run first. It parses the file and
 * stores the root element in xmlElement, which is the only state every getter reads; Dispose
 * clears it again. Getters for root attributes test HasAttribute and return a default. Getters for
 * nested nodes find elements by qualified tag name, such as cfdi:Emisor, cfdi:Receptor,
 * cfdi:Complemento or pago10:Pago, and mostly swallow exceptions to return empty text or "0.00". A
 * few instead show the exception in a message box or let it reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Windows.Forms;
using Punto_de_Venta.Clases;
using Punto_de_Venta.Clases.Models;

namespace Punto_de_Venta
{
    /// <summary>
    /// Holds only the parsed document, so one instance reads one invoice at a time. Calling
    /// cargarXML again changes what every later getter call sees.
    /// </summary>
    class verCFDI
    {
        /// <summary>
        /// Root element of the last document loaded by cargarXML. It is null before the first load
        /// and after Dispose. Every getter starts from it, and since it is public, outside code can
        /// also replace it.
        /// </summary>
        public XmlElement xmlElement;
        /// <summary>
        /// Raw text of the last file read by cargarXML, kept alongside the parsed tree.
        /// </summary>
        string contenidoXML = "";

        /// <summary>
        /// Carga en memoria el XML indicado
        /// </summary>
        public void cargarXML(string xmlFile)
        {
            // The file is opened twice: once here as plain text for contenidoXML, and once below
            // by XmlDocument.Load from the same path. A missing or unreadable file throws here,
            // before either field changes.
            StreamReader srXML = new StreamReader(xmlFile);
            contenidoXML = srXML.ReadToEnd();

            XmlDocument XMLdoc = new XmlDocument();
            // With no resolver, XmlDocument does not fetch external resources the document refers
            // to, such as an external DTD.
            XMLdoc.XmlResolver = null;
            // A malformed document makes Load throw and the exception reaches the caller. At that
            // point contenidoXML already holds the new text, while xmlElement still points at the
            // previous root.
            XMLdoc.Load(xmlFile);
            // The root element, whose attributes (Fecha, Total, Moneda and the rest) are what the
            // single-attribute getters below read.
            xmlElement = XMLdoc.DocumentElement;
            srXML.Close();
        }

        public void Dispose()
        {
            // Only drops the reference to the root. Afterwards, getters wrapped in a try return
            // their defaults. Getters that call xmlElement.HasAttribute directly, such as fecha or
            // total, throw NullReferenceException until cargarXML runs again.
            xmlElement = null;
        }

        /// <summary>
        /// Devuelve el contenido de la etiqueta del Rfc
        /// </summary>
        public string Rfc()
        {
            // Stays empty in two cases, and both exceptions are caught. With no cfdi:Emisor
            // element, Item(0) returns null and the next member access throws. When the element
            // lacks Rfc, the attribute indexer returns null and InnerText throws. Tags are matched
            // by qualified name, so the element must carry the cfdi prefix exactly.
            string rfc = "";
            /// CFDI
            try { rfc = xmlElement.GetElementsByTagName("cfdi:Emisor").Item(0).Attributes["Rfc"].InnerText; }
            catch (Exception) { }
            return rfc;
        }

        /// <summary>
        /// Devuelve el contenido de la etiqueta del Nombre
        /// </summary>
        public string nombre()
        {
            // Same lookup as Rfc, reading the Nombre attribute of the first cfdi:Emisor; empty
            // when the element or the attribute is absent.
            string nombre = "";
            /// CFDI
            try { nombre = xmlElement.GetElementsByTagName("cfdi:Emisor").Item(0).Attributes["Nombre"].InnerText; }
            catch (Exception) { }
            return nombre;
        }

        /// <summary>
        /// Devuelve el contenido del UUID
        /// </summary>
        public string uuid()
        {
            // Stays empty unless the first cfdi:Complemento holds a tfd:TimbreFiscalDigital child
            // with a UUID attribute.
            string uuid = "";
            /// CFDI
            try
            {
                // Only the first cfdi:Complemento in document order is searched. When there is
                // none, Item(0) is null, ChildNodes throws and the catch returns the empty string.
                // The element list is looked up again on every access below, and since nothing
                // changes the tree, it gives the same node each time.
                int limiteComplemento = xmlElement.GetElementsByTagName("cfdi:Complemento").Item(0).ChildNodes.Count;
                for (int i = 0; i < limiteComplemento; i++)
                {
                    // Children are compared by qualified name, so the stamp is found only under
                    // the tfd prefix. The loop does not stop at a match, so with two stamp
                    // children the later one's value is returned.
                    if (xmlElement.GetElementsByTagName("cfdi:Complemento").Item(0).ChildNodes.Item(i).Name.ToString() == "tfd:TimbreFiscalDigital")
                        uuid = xmlElement.GetElementsByTagName("cfdi:Complemento").Item(0).ChildNodes.Item(i).Attributes["UUID"].InnerText;
                }
            }
            catch (Exception) { }
            return uuid;
        }

        /// <summary>
        /// Devuelve el contenido del Sello CFD
        /// </summary>
        public string selloCFD()
        {
            // Walks the first cfdi:Complemento exactly as uuid does and returns SelloCFD from the
            // last tfd:TimbreFiscalDigital child; empty when the stamp or the attribute is
            // missing.
            string selloCFD = "";
            /// CFDI
            try
            {
                int limiteComplemento = xmlElement.GetElementsByTagName("cfdi:Complemento").Item(0).ChildNodes.Count;
                for (int i = 0; i < limiteComplemento; i++)
                {
                    if (xmlElement.GetElementsByTagName("cfdi:Complemento").Item(0).ChildNodes.Item(i).Name.ToString() == "tfd:TimbreFiscalDigital")
                        selloCFD = xmlElement.GetElementsByTagName("cfdi:Complemento").Item(0).ChildNodes.Item(i).Attributes["SelloCFD"].InnerText;
                }
            }
            catch (Exception) { }
            return selloCFD;
        }

        /// <summary>
        /// Devuelve el contenido del No. Certificado del SAT
        /// </summary>
        public string noCertificadoSAT()
        {
            // Same walk as uuid, reading NoCertificadoSAT from the stamp node.
            string noCertificadoSAT = "";
            /// CFDI
            try
            {
                int limiteComplemento = xmlElement.GetElementsByTagName("cfdi:Complemento").Item(0).ChildNodes.Count;
                for (int i = 0; i < limiteComplemento; i++)
                {
                    if (xmlElement.GetElementsByTagName("cfdi:Complemento").Item(0).ChildNodes.Item(i).Name.ToString() == "tfd:TimbreFiscalDigital")
                        noCertificadoSAT = xmlElement.GetElementsByTagName("cfdi:Complemento").Item(0).ChildNodes.Item(i).Attributes["NoCertificadoSAT"].InnerText;
                }
            }
            catch (Exception) { }
            return noCertificadoSAT;
        }

        /// <summary>
        /// Devuelve el contenido del Sello del SAT
        /// </summary>
        public string selloSAT()
        {
            // Same walk as uuid, reading SelloSAT; empty when the stamp or the attribute is
            // missing.
            string selloSAT = "";
            /// CFDI
            try
            {
                int limiteComplemento = xmlElement.GetElementsByTagName("cfdi:Complemento").Item(0).ChildNodes.Count;

                for (int i = 0; i < limiteComplemento; i++)
                {
                    if (xmlElement.GetElementsByTagName("cfdi:Complemento").Item(0).ChildNodes.Item(i).Name.ToString() == "tfd:TimbreFiscalDigital")
                        selloSAT = xmlElement.GetElementsByTagName("cfdi:Complemento").Item(0).ChildNodes.Item(i).Attributes["SelloSAT"].InnerText;
                }
            }
            catch (Exception) { }
            return selloSAT;
        }

        /// <summary>
        /// Devuelve el contenido de la Fecha de Timbrado (UTC)
        /// </summary>
        public string FechaTimbrado()
        {
            // Same walk as uuid, returning FechaTimbrado as the raw attribute text, with no
            // parsing or time-zone conversion.
            string FechaTimbrado = "";
            /// CFDI
            try
            {
                int limiteComplemento = xmlElement.GetElementsByTagName("cfdi:Complemento").Item(0).ChildNodes.Count;
                for (int i = 0; i < limiteComplemento; i++)
                {
                    if (xmlElement.GetElementsByTagName("cfdi:Complemento").Item(0).ChildNodes.Item(i).Name.ToString() == "tfd:TimbreFiscalDigital")
                        FechaTimbrado = xmlElement.GetElementsByTagName("cfdi:Complemento").Item(0).ChildNodes.Item(i).Attributes["FechaTimbrado"].InnerText;
                }
            }
            catch (Exception) { }
            return FechaTimbrado;
        }

        /// <summary>
        /// Devuelve el Valor de la Fecha
        /// </summary>
        public string fecha()
        {
            // Reads the attribute straight from the root. A missing attribute gives the empty
            // string. A null xmlElement, before cargarXML or after Dispose, throws because there
            // is no try here.
            if (xmlElement.HasAttribute("Fecha")) { return xmlElement.Attributes["Fecha"].Value.ToString(); }
            else { return ""; }
        }
        /// <summary>
        /// Devuelve el Valor de la Folio
        /// </summary>
        public string folio()
        {
            // Folio is returned as text, not parsed; an absent attribute gives the empty string.
            if (xmlElement.HasAttribute("Folio")) { return xmlElement.Attributes["Folio"].Value.ToString(); }
            else { return ""; }
        }
        /// <summary>
        /// Devuelve el Valor de la Serie
        /// </summary>
        public string serie()
        {
            // Serie is read the same way as Folio, with the empty string as default.
            if (xmlElement.HasAttribute("Serie")) { return xmlElement.Attributes["Serie"].Value.ToString(); }
            else { return ""; }
        }
        /// <summary>
        /// Devuelve el Valor del Descuento
        /// </summary>
        public string descuento()
        {
            // An absent Descuento yields "0.00" rather than the empty string, unlike the text
            // getters above.
            if (xmlElement.HasAttribute("Descuento")) { return xmlElement.Attributes["Descuento"].Value.ToString(); }
            else { return "0.00"; }
        }
        /// <summary>
        /// Devuelve el Valor del Subtotal
        /// </summary>
        public string subtotal()
        {
            // Also falls back to "0.00" when SubTotal is absent; a present value is returned
            // exactly as written, not reformatted.
            if (xmlElement.HasAttribute("SubTotal")) { return xmlElement.Attributes["SubTotal"].Value.ToString(); }
            else { return "0.00"; }
        }
        /// <summary>
        /// Devuelve el Valor del IVA
        /// </summary>
        public string iva()
        {
            // Starts at "0.00", which is returned when no transfer matches or any lookup throws.
            string iva = "0.00";
            /// CFDI
            try
            {
                // Count - 1 selects the last cfdi:Impuestos element in document order, so earlier
                // ones are never read; for example, with three such elements the index is 2. With
                // none, the index is -1, Item returns null, the next access throws and "0.00" is
                // returned.
                int nodosImpuestos = xmlElement.GetElementsByTagName("cfdi:Impuestos").Count - 1;
                int limiteImpuestos = xmlElement.GetElementsByTagName("cfdi:Impuestos").Item(nodosImpuestos).ChildNodes.Count;
                for (int i = 0; i < limiteImpuestos; i++)
                {
                    // Only the cfdi:Traslados child is examined. cfdi:Retenciones under the same
                    // node is handled by retIva and retIsr.
                    if (xmlElement.GetElementsByTagName("cfdi:Impuestos").Item(nodosImpuestos).ChildNodes.Item(i).Name.ToString() == "cfdi:Traslados")
                    {
                        int limiteTraslados = xmlElement.GetElementsByTagName("cfdi:Impuestos").Item(nodosImpuestos).ChildNodes.Item(i).ChildNodes.Count;
                        for (int j = 0; j < limiteTraslados; j++)
                        {
                            // A Traslado without TasaOCuota, such as an exempt one, is skipped.
                            if (xmlElement.GetElementsByTagName("cfdi:Impuestos").Item(nodosImpuestos).ChildNodes.Item(i).ChildNodes.Item(j).Attributes["TasaOCuota"] == null)
                                continue;
                            string tasa = xmlElement.GetElementsByTagName("cfdi:Impuestos").Item(nodosImpuestos).ChildNodes.Item(i).ChildNodes.Item(j).Attributes["TasaOCuota"].InnerText.ToString();
                            // The rate is matched as text. A TasaOCuota of "0.160000" contains
                            // "16", so its Importe becomes the result, while "0.080000" does not
                            // and is passed over. When several transfers match, the last one's
                            // Importe wins.
                            if (tasa.Contains("16"))
                                iva = xmlElement.GetElementsByTagName("cfdi:Impuestos").Item(nodosImpuestos).ChildNodes.Item(i).ChildNodes.Item(j).Attributes["Importe"].InnerText;
                        }
                    }
                }
            }
            catch (Exception) { }
            return iva;
        }

        /// <summary>
        /// Obtiene el IVA retenido
        /// </summary>
        public string retIva()
        {
            // Unlike iva, this scans every cfdi:Impuestos element in the document, not just the
            // last one. Any exception is shown to the user in a message box before the method
            // returns.
            string retIva = "0.00";
            /// CFDI
            try
            {
                int limiteImpuestos = 0;
                // Here nodosImpuestos is the full count, used as an exclusive loop bound, whereas
                // iva uses the same name as the index of the last node.
                int nodosImpuestos = xmlElement.GetElementsByTagName("cfdi:Impuestos").Count;
                for (int j = 0; j < nodosImpuestos; j++)
                {
                    limiteImpuestos = xmlElement.GetElementsByTagName("cfdi:Impuestos").Item(j).ChildNodes.Count;
                    for (int i = 0; i < limiteImpuestos; i++)
                    {
                        // Within each cfdi:Impuestos, only the cfdi:Retenciones child is opened;
                        // its children are the individual withholdings.
                        if (xmlElement.GetElementsByTagName("cfdi:Impuestos").Item(j).ChildNodes.Item(i).Name.ToString() == "cfdi:Retenciones")
                        {
                            int limiteRetenciones = xmlElement.GetElementsByTagName("cfdi:Impuestos").Item(j).ChildNodes.Item(i).ChildNodes.Count;
                            for (int k = 0; k < limiteRetenciones; k++)
                            {
                                // Every withholding must carry Impuesto. If one lacks it, the
                                // indexer yields null and InnerText throws; the message box
                                // appears and the scan ends with whatever amount was already
                                // found.
                                string impuesto = xmlElement.GetElementsByTagName("cfdi:Impuestos").Item(j).ChildNodes.Item(i).ChildNodes.Item(k).Attributes["Impuesto"].InnerText.ToString();
                                // An Impuesto text containing "002" is the code this method treats
                                // as withheld IVA. Matches overwrite each other, so when two
                                // cfdi:Impuestos nodes hold such a withholding, the one later in
                                // document order supplies the result.
                                if (impuesto.Contains("002"))
                                    retIva = xmlElement.GetElementsByTagName("cfdi:Impuestos").Item(j).ChildNodes.Item(i).ChildNodes.Item(k).Attributes["Importe"].InnerText;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            { MessageBox.Show(ex.ToString()); }
            // Returns "0.00" when nothing matched, otherwise the last amount set before the loops
            // ended or an exception stopped them.
            return retIva;
        }

        /// <summary>
        /// Obtiene el ISR retenido
        /// </summary>
        public string retIsr()
        {
            // Same scan as retIva over every cfdi:Impuestos node, with the same message box on
            // failure, but it keeps withholdings whose Impuesto contains "001".
            string retIsr = "0.00";
            /// CFDI
            try
            {
                int limiteImpuestos = 0;
                int nodosImpuestos = xmlElement.GetElementsByTagName("cfdi:Impuestos").Count;
                for (int j = 0; j < nodosImpuestos; j++)
                {
                    limiteImpuestos = xmlElement.GetElementsByTagName("cfdi:Impuestos").Item(j).ChildNodes.Count;
                    for (int i = 0; i < limiteImpuestos; i++)
                    {
                        if (xmlElement.GetElementsByTagName("cfdi:Impuestos").Item(j).ChildNodes.Item(i).Name.ToString() == "cfdi:Retenciones")
                        {
                            int limiteRetenciones = xmlElement.GetElementsByTagName("cfdi:Impuestos").Item(j).ChildNodes.Item(i).ChildNodes.Count;
                            for (int k = 0; k < limiteRetenciones; k++)
                            {
                                string impuesto = xmlElement.GetElementsByTagName("cfdi:Impuestos").Item(j).ChildNodes.Item(i).ChildNodes.Item(k).Attributes["Impuesto"].InnerText.ToString();
                                // The test uses Contains, not equality, so any code text holding
                                // "001" matches; the last match in document order wins.
                                if (impuesto.Contains("001"))
                                    retIsr = xmlElement.GetElementsByTagName("cfdi:Impuestos").Item(j).ChildNodes.Item(i).ChildNodes.Item(k).Attributes["Importe"].InnerText;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            { MessageBox.Show(ex.ToString()); }
            return retIsr;
        }

        /// <summary>
        /// Devuelve el Valor del ISH
        /// </summary>
        public string ish()
        {
            // Local transfer tax read from the implocal:ImpuestosLocales complement. It stays
            // "0.00" when the complement, a matching rate or its Importe is missing.
            string ish = "0.00";
            /// CFDI
            try
            {
                // As in uuid, only the first cfdi:Complemento is searched, and the local-tax child
                // is recognized only under its implocal prefix.
                int limiteComplemento = xmlElement.GetElementsByTagName("cfdi:Complemento").Item(0).ChildNodes.Count;
                for (int i = 0; i < limiteComplemento; i++)
                {
                    if (xmlElement.GetElementsByTagName("cfdi:Complemento").Item(0).ChildNodes.Item(i).Name.ToString() == "implocal:ImpuestosLocales")
                    {
                        int limiteImpuestosLocales = xmlElement.GetElementsByTagName("cfdi:Complemento").Item(0).ChildNodes.Item(i).ChildNodes.Count;
                        for (int j = 0; j < limiteImpuestosLocales; j++)
                        {
                            // A local tax child without TasadeTraslado, such as a withholding
                            // entry, is skipped.
                            if (xmlElement.GetElementsByTagName("cfdi:Complemento").Item(0).ChildNodes.Item(i).ChildNodes.Item(j).Attributes["TasadeTraslado"] == null)
                                continue;
                            string tasa = xmlElement.GetElementsByTagName("cfdi:Complemento").Item(0).ChildNodes.Item(i).ChildNodes.Item(j).Attributes["TasadeTraslado"].InnerText.ToString();
                            // The rate must equal one of six exact spellings of three. "3.00" and
                            // "03" match, but "3.000" or "3.5" do not and leave the result at
                            // "0.00". The last matching entry's Importe wins.
                            if (tasa == "3.0" || tasa == "3" || tasa == "3.00" || tasa == "03.0" || tasa == "03" || tasa == "03.00")
                                ish = xmlElement.GetElementsByTagName("cfdi:Complemento").Item(0).ChildNodes.Item(i).ChildNodes.Item(j).Attributes["Importe"].InnerText;
                        }
                    }
                }
            }
            catch (Exception) { }
            return ish;
        }

        /// <summary>
        /// Obtiene otros impuestos locales
        /// </summary>
        public List<OtrosImpuestos> OtrosImpuestos()
        {
            // Builds one entry per local tax child, withheld or transferred, with its name, rate
            // and amount as numbers. An exception at any point ends the scan and returns the
            // entries already added, so the list may be partial or empty.
            List<OtrosImpuestos> otrosImpuestos = new List<OtrosImpuestos>();
            try
            {
                // Same single-Complemento, implocal-prefix search as ish.
                int limiteComplemento = xmlElement.GetElementsByTagName("cfdi:Complemento").Item(0).ChildNodes.Count;
                for (int i = 0; i < limiteComplemento; i++)
                {
                    if (xmlElement.GetElementsByTagName("cfdi:Complemento").Item(0).ChildNodes.Item(i).Name.ToString() == "implocal:ImpuestosLocales")
                    {
                        int limiteImpuestosLocales = xmlElement.GetElementsByTagName("cfdi:Complemento").Item(0).ChildNodes.Item(i).ChildNodes.Count;
                        for (int j = 0; j < limiteImpuestosLocales; j++)
                        {
                            // A fresh item is made for each child; it is filled and added only
                            // inside one of the two branches below.
                            OtrosImpuestos item = new OtrosImpuestos();
                            // When a child has no TasadeRetencion, the indexer yields null and
                            // the child is read as a transfer entry instead.
                            if (xmlElement.GetElementsByTagName("cfdi:Complemento").Item(0).ChildNodes.Item(i).ChildNodes.Item(j).Attributes["TasadeRetencion"] != null)
                            {
                                string tasa = xmlElement.GetElementsByTagName("cfdi:Complemento").Item(0).ChildNodes.Item(i).ChildNodes.Item(j).Attributes["TasadeRetencion"].InnerText.ToString();
                                string nombre = xmlElement.GetElementsByTagName("cfdi:Complemento").Item(0).ChildNodes.Item(i).ChildNodes.Item(j).Attributes["ImpLocRetenido"].InnerText.ToString();
                                string importe = xmlElement.GetElementsByTagName("cfdi:Complemento").Item(0).ChildNodes.Item(i).ChildNodes.Item(j).Attributes["Importe"].InnerText.ToString();
                                item.Nombre = nombre;
                                item.Importe = Convert.ToDouble(importe);
                                item.Tasa = Convert.ToDouble(tasa);
                                otrosImpuestos.Add(item);
                            }
                            else
                            {
                                // Reached when TasadeRetencion is absent. If TasadeTraslado is
                                // absent too, the indexer returns null, reading Name throws and
                                // the outer catch returns the items gathered so far.
                                if (xmlElement.GetElementsByTagName("cfdi:Complemento").Item(0).ChildNodes.Item(i).ChildNodes.Item(j).Attributes["TasadeTraslado"].Name.ToString() == "TasadeTraslado")
                                {
                                    string tasa = xmlElement.GetElementsByTagName("cfdi:Complemento").Item(0).ChildNodes.Item(i).ChildNodes.Item(j).Attributes["TasadeTraslado"].InnerText.ToString();
                                    string nombre = xmlElement.GetElementsByTagName("cfdi:Complemento").Item(0).ChildNodes.Item(i).ChildNodes.Item(j).Attributes["ImpLocTrasladado"].InnerText.ToString();
                                    string importe = xmlElement.GetElementsByTagName("cfdi:Complemento").Item(0).ChildNodes.Item(i).ChildNodes.Item(j).Attributes["Importe"].InnerText.ToString();
                                    item.Nombre = nombre;
                                    item.Importe = Convert.ToDouble(importe);
                                    item.Tasa = Convert.ToDouble(tasa);
                                    otrosImpuestos.Add(item);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception) { }

            // Entries come out in document order, with withholdings and transfers mixed.
            return otrosImpuestos;
        }
        /// <summary>
        /// Devuelve el Valor del Total
        /// </summary>
        public string total()
        {
            // Total is returned as written. An absent attribute yields the empty string, unlike
            // descuento and subtotal, which fall back to "0.00".
            if (xmlElement.HasAttribute("Total")) { return xmlElement.Attributes["Total"].Value.ToString(); }
            else { return ""; }
        }
        /// <summary>
        /// Devuelve el Valor de la Moneda
        /// </summary>
        public string moneda()
        {
            // Moneda is returned as written, or the empty string when absent.
            if (xmlElement.HasAttribute("Moneda")) { return xmlElement.Attributes["Moneda"].Value.ToString(); }
            else { return ""; }
        }
        /// <summary>
        /// Devuelve el Valor del Tipo de Cambio
        /// </summary>
        public string tipoCambio()
        {
            // An absent TipoCambio gives the empty string, which a caller has to check before any
            // numeric parse.
            if (xmlElement.HasAttribute("TipoCambio")) { return xmlElement.Attributes["TipoCambio"].Value.ToString(); }
            else { return ""; }
        }
        /// <summary>
        /// Devuelve el Valor de la forma de pago
        /// </summary>
        public string formaDePago()
        {
            // Reads FormaPago from the root, or the empty string when absent.
            if (xmlElement.HasAttribute("FormaPago")) { return xmlElement.Attributes["FormaPago"].Value.ToString(); }
            else { return ""; }
        }
        /// <summary>
        /// Devuelve el Valor condiciones de pago
        /// </summary>
        public string condicionesDePago()
        {
            // Reads CondicionesDePago from the root, or the empty string when absent.
            if (xmlElement.HasAttribute("CondicionesDePago")) { return xmlElement.Attributes["CondicionesDePago"].Value.ToString(); }
            else { return ""; }
        }
        /// <summary>
        /// Devuelve el Valor del Sello
        /// </summary>
        public string sello()
        {
            // Returns the root Sello attribute as raw text, or the empty string.
            if (xmlElement.HasAttribute("Sello")) { return xmlElement.Attributes["Sello"].Value.ToString(); }
            else { return ""; }
        }
        /// <summary>
        /// Devuelve el Valor del Metodo de Pago
        /// </summary>
        public string metodoDePago()
        {
            // The only root-attribute getter wrapped in a try, so a null xmlElement yields the
            // empty string here instead of throwing.
            try
            {
                if (xmlElement.HasAttribute("MetodoPago")) { return xmlElement.Attributes["MetodoPago"].Value.ToString(); }
                else { return string.Empty; }
            }
            catch { return string.Empty; }
        }
        /// <summary>
        /// Devuelve el No. Certificado
        /// </summary>
        public string noCertificado()
        {
            // Reads NoCertificado from the root, unlike noCertificadoSAT, which reads the stamp
            // node.
            if (xmlElement.HasAttribute("NoCertificado")) { return xmlElement.Attributes["NoCertificado"].Value.ToString(); }
            else { return ""; }
        }
        /// <summary>
        /// Devuelve el No. NumCtaPago
        /// </summary>
        public string NumCtaPago()
        {
            // Reads NumCtaPago from the root, or the empty string when absent.
            if (xmlElement.HasAttribute("NumCtaPago")) { return xmlElement.Attributes["NumCtaPago"].Value.ToString(); }
            else { return ""; }
        }
        /// <summary>
        /// Devuelve el Tipo de Comprobante
        /// </summary>
        public string tipoDeComprobante()
        {
            // Reads TipoDeComprobante from the root, or the empty string when absent.
            if (xmlElement.HasAttribute("TipoDeComprobante")) { return xmlElement.Attributes["TipoDeComprobante"].Value.ToString(); }
            else { return ""; }
        }
        /// <summary>
        /// Devuelve el Lugar de Expedicion
        /// </summary>
        public string LugarExpedicion()
        {
            // Reads LugarExpedicion from the root, or the empty string when absent.
            if (xmlElement.HasAttribute("LugarExpedicion")) { return xmlElement.Attributes["LugarExpedicion"].Value.ToString(); }
            else { return ""; }
        }
        /// <summary>
        /// Devuelve el contenido de la etiqueta del Regimen Fiscal
        /// </summary>
        public string RegimenFiscal()
        {
            // Read from the RegimenFiscal attribute of the first cfdi:Emisor; empty when either
            // the element or the attribute is missing.
            string RegimenFiscal = "";
            /// CFDI
            try { RegimenFiscal = xmlElement.GetElementsByTagName("cfdi:Emisor").Item(0).Attributes["RegimenFiscal"].InnerText; }
            catch (Exception) { }
            return RegimenFiscal;
        }

        /// <summary>
        /// Devuelve el contenido de la etiqueta
        /// del nombre de la calle
        /// </summary>
        public string CalleEmisor()
        {
            // The issuer address getters all walk the children of the first cfdi:Emisor, look for
            // cfdi:DomicilioFiscal and return one of its attributes. Each yields the empty string
            // when the element or the attribute is absent, and the last matching child wins.
            string calle = "";
            /// CFDI
            try
            {
                int size = xmlElement.GetElementsByTagName("cfdi:Emisor").Item(0).ChildNodes.Count;
                for (int i = 0; i < size; i++)
                {
                    if (xmlElement.GetElementsByTagName("cfdi:Emisor").Item(0).ChildNodes.Item(i).Name.ToString() == "cfdi:DomicilioFiscal")
                        calle = xmlElement.GetElementsByTagName("cfdi:Emisor").Item(0).ChildNodes.Item(i).Attributes["Calle"].InnerText;
                }
            }
            catch (Exception) { }
            return calle;
        }
        /// <summary>
        /// Devuelve el contenido de la etiqueta
        /// del numero exterior
        /// </summary>
        public string NumeroExt()
        {
            // Same DomicilioFiscal walk as CalleEmisor, reading NoExterior.
            string numeroExt = "";
            /// CFDI
            try
            {
                int size = xmlElement.GetElementsByTagName("cfdi:Emisor").Item(0).ChildNodes.Count;
                for (int i = 0; i < size; i++)
                {
                    if (xmlElement.GetElementsByTagName("cfdi:Emisor").Item(0).ChildNodes.Item(i).Name.ToString() == "cfdi:DomicilioFiscal")
                        numeroExt = xmlElement.GetElementsByTagName("cfdi:Emisor").Item(0).ChildNodes.Item(i).Attributes["NoExterior"].InnerText;
                }
            }
            catch (Exception) { }
            return numeroExt;
        }
        /// <summary>
        /// Devuelve el contenido de la etiqueta
        /// del numero interior
        /// </summary>
        public string NumeroInt()
        {
            // Same walk, reading NoInterior; empty when the address has no interior number.
            string numeroInt = "";
            /// CFDI
            try
            {
                int size = xmlElement.GetElementsByTagName("cfdi:Emisor").Item(0).ChildNodes.Count;
                for (int i = 0; i < size; i++)
                {
                    if (xmlElement.GetElementsByTagName("cfdi:Emisor").Item(0).ChildNodes.Item(i).Name.ToString() == "cfdi:DomicilioFiscal")
                        numeroInt = xmlElement.GetElementsByTagName("cfdi:Emisor").Item(0).ChildNodes.Item(i).Attributes["NoInterior"].InnerText;
                }
            }
            catch (Exception) { }
            return numeroInt;
        }
        /// <summary>
        /// Devuelve el contenido de la etiqueta
        /// la colonia
        /// </summary>
        public string Colonia()
        {
            // Same walk, reading Colonia.
            string colonia = "";
            /// CFDI
            try
            {
                int size = xmlElement.GetElementsByTagName("cfdi:Emisor").Item(0).ChildNodes.Count;
                for (int i = 0; i < size; i++)
                {
                    if (xmlElement.GetElementsByTagName("cfdi:Emisor").Item(0).ChildNodes.Item(i).Name.ToString() == "cfdi:DomicilioFiscal")
                        colonia = xmlElement.GetElementsByTagName("cfdi:Emisor").Item(0).ChildNodes.Item(i).Attributes["Colonia"].InnerText;
                }
            }
            catch (Exception) { }
            return colonia;
        }
        /// <summary>
        /// Devuelve el contenido de la etiqueta
        /// municipio
        /// </summary>
        public string Municipio()
        {
            // Same walk, reading Municipio.
            string municipio = "";
            /// CFDI
            try
            {
                int size = xmlElement.GetElementsByTagName("cfdi:Emisor").Item(0).ChildNodes.Count;
                for (int i = 0; i < size; i++)
                {
                    if (xmlElement.GetElementsByTagName("cfdi:Emisor").Item(0).ChildNodes.Item(i).Name.ToString() == "cfdi:DomicilioFiscal")
                        municipio = xmlElement.GetElementsByTagName("cfdi:Emisor").Item(0).ChildNodes.Item(i).Attributes["Municipio"].InnerText;
                }
            }
            catch (Exception) { }
            return municipio;
        }
        /// <summary>
        /// Devuelve el contenido de la etiqueta
        /// localidad
        /// </summary>
        public string Localidad()
        {
            // Same walk, reading Localidad.
            string localidad = "";
            /// CFDI
            try
            {
                int size = xmlElement.GetElementsByTagName("cfdi:Emisor").Item(0).ChildNodes.Count;
                for (int i = 0; i < size; i++)
                {
                    if (xmlElement.GetElementsByTagName("cfdi:Emisor").Item(0).ChildNodes.Item(i).Name.ToString() == "cfdi:DomicilioFiscal")
                        localidad = xmlElement.GetElementsByTagName("cfdi:Emisor").Item(0).ChildNodes.Item(i).Attributes["Localidad"].InnerText;
                }
            }
            catch (Exception) { }
            return localidad;
        }
        /// <summary>
        /// Devuelve el contenido de la etiqueta
        /// estado o provincia en la que se encuentra
        /// </summary>
        public string Estado()
        {
            // Same walk, reading Estado.
            string estado = "";
            /// CFDI
            try
            {
                int size = xmlElement.GetElementsByTagName("cfdi:Emisor").Item(0).ChildNodes.Count;
                for (int i = 0; i < size; i++)
                {
                    if (xmlElement.GetElementsByTagName("cfdi:Emisor").Item(0).ChildNodes.Item(i).Name.ToString() == "cfdi:DomicilioFiscal")
                        estado = xmlElement.GetElementsByTagName("cfdi:Emisor").Item(0).ChildNodes.Item(i).Attributes["Estado"].InnerText;
                }
            }
            catch (Exception) { }
            return estado;
        }
        /// <summary>
        /// Devuelve el contenido de la etiqueta
        /// país
        /// </summary>
        public string Pais()
        {
            // Same walk, reading Pais.
            string pais = "";
            /// CFDI
            try
            {
                int size = xmlElement.GetElementsByTagName("cfdi:Emisor").Item(0).ChildNodes.Count;
                for (int i = 0; i < size; i++)
                {
                    if (xmlElement.GetElementsByTagName("cfdi:Emisor").Item(0).ChildNodes.Item(i).Name.ToString() == "cfdi:DomicilioFiscal")
                        pais = xmlElement.GetElementsByTagName("cfdi:Emisor").Item(0).ChildNodes.Item(i).Attributes["Pais"].InnerText;
                }
            }
            catch (Exception) { }
            return pais;
        }
        /// <summary>
        /// Devuelve el contenido de la etiqueta
        /// codigo postal
        /// </summary>
        public string codigoPostal()
        {
            // Same walk, reading CodigoPostal.
            string cp = "";
            /// CFDI
            try
            {
                int size = xmlElement.GetElementsByTagName("cfdi:Emisor").Item(0).ChildNodes.Count;
                for (int i = 0; i < size; i++)
                {
                    if (xmlElement.GetElementsByTagName("cfdi:Emisor").Item(0).ChildNodes.Item(i).Name.ToString() == "cfdi:DomicilioFiscal")
                        cp = xmlElement.GetElementsByTagName("cfdi:Emisor").Item(0).ChildNodes.Item(i).Attributes["CodigoPostal"].InnerText;
                }
            }
            catch (Exception) { }
            return cp;
        }
        /// <summary>
        /// Devuelve el arreglo de conceptos
        /// </summary>
        public string[,] conceptos()
        {
            // This lookup sits outside the try. With no cfdi:Conceptos element, Item(0) is null
            // and the exception reaches the caller instead of the message box below.
            int conceptosLimite = xmlElement.GetElementsByTagName("cfdi:Conceptos").Item(0).ChildNodes.Count;
            // One row per child of the first cfdi:Conceptos, and nine columns: 0 Cantidad, 1
            // Descripcion, 2 ClaveUnidad, 3 ValorUnitario, 4 Importe, 5 NoIdentificacion, 6
            // ClaveProdServ, 7 Descuento. Column 8 is never assigned here and stays null.
            string[,] conceptos = new string[conceptosLimite, 9];
            try
            {
                for (int i = 0; i < conceptosLimite; i++)
                {
                    // Columns 0 to 4 and column 6 are read without a fallback. If a concept lacks
                    // any of them, the outer catch shows the message, and the rest of that row and
                    // every later row stay null.
                    conceptos[i, 0] = xmlElement.GetElementsByTagName("cfdi:Conceptos").Item(0).ChildNodes.Item(i).Attributes["Cantidad"].InnerText;
                    conceptos[i, 1] = xmlElement.GetElementsByTagName("cfdi:Conceptos").Item(0).ChildNodes.Item(i).Attributes["Descripcion"].InnerText;
                    conceptos[i, 2] = xmlElement.GetElementsByTagName("cfdi:Conceptos").Item(0).ChildNodes.Item(i).Attributes["ClaveUnidad"].InnerText;
                    conceptos[i, 3] = xmlElement.GetElementsByTagName("cfdi:Conceptos").Item(0).ChildNodes.Item(i).Attributes["ValorUnitario"].InnerText;
                    conceptos[i, 4] = xmlElement.GetElementsByTagName("cfdi:Conceptos").Item(0).ChildNodes.Item(i).Attributes["Importe"].InnerText;

                    // NoIdentificacion has its own try, so a missing attribute becomes the empty
                    // string without ending the loop.
                    try
                    {
                        conceptos[i, 5] = xmlElement.GetElementsByTagName("cfdi:Conceptos").Item(0).ChildNodes.Item(i).Attributes["NoIdentificacion"].InnerText;
                    }
                    catch (Exception)
                    {
                        conceptos[i, 5] = "";
                    }

                    conceptos[i, 6] = xmlElement.GetElementsByTagName("cfdi:Conceptos").Item(0).ChildNodes.Item(i).Attributes["ClaveProdServ"].InnerText;
                    try
                    {
                        // Same pattern for the per-concept discount. A concept with no Descuento
                        // attribute gets "0.00" in column 7 rather than null.
                        conceptos[i, 7] = xmlElement.GetElementsByTagName("cfdi:Conceptos").Item(0).ChildNodes.Item(i).Attributes["Descuento"].InnerText;
                    }
                    catch
                    {
                        conceptos[i, 7] = "0.00";
                    }
                }
            }
            catch (Exception erroreimpss)
            {
                // Shows the exception text and still returns the array, possibly only partly
                // filled.
                MessageBox.Show("Error: " + erroreimpss);
            }
            return conceptos;
        }

        /// <summary>
        /// Devuelve el RFC del receptor
        /// </summary>
        public string RfcReceptor()
        {
            // Has no try, so a missing cfdi:Receptor element or Rfc attribute throws to the caller
            // rather than returning the empty string.
            return xmlElement.GetElementsByTagName("cfdi:Receptor").Item(0).Attributes["Rfc"].InnerText;
        }

        /// <summary>
        /// Devuelve el nombre del receptor
        /// </summary>
        public string nombreReceptor()
        {
            // Empty when the first cfdi:Receptor or its Nombre attribute is missing.
            string nombre = "";
            try { nombre = xmlElement.GetElementsByTagName("cfdi:Receptor").Item(0).Attributes["Nombre"].InnerText; }
            catch (Exception)
            { }
            return nombre;
        }
        /// <summary>
        /// Devuelve el uso del cfdi
        /// </summary>
        public string UsoCfdi()
        {
            // Same pattern as nombreReceptor, reading UsoCFDI.
            string usocfdi = "";
            try { usocfdi = xmlElement.GetElementsByTagName("cfdi:Receptor").Item(0).Attributes["UsoCFDI"].InnerText; }
            catch (Exception)
            { }
            return usocfdi;
        }
        /// <summary>
        /// Devuelve el contenido de la etiqueta
        /// del nombre de la calle
        /// </summary>
        public string CalleReceptor()
        {
            // The recipient address getters mirror the issuer ones, but they look under the first
            // cfdi:Receptor for a child named cfdi:Domicilio, not cfdi:DomicilioFiscal. Each
            // returns the empty string when the node or the attribute is missing.
            string calle = "";
            try
            {
                int size = xmlElement.GetElementsByTagName("cfdi:Receptor").Item(0).ChildNodes.Count;
                for (int i = 0; i < size; i++)
                {
                    if (xmlElement.GetElementsByTagName("cfdi:Receptor").Item(0).ChildNodes.Item(i).Name.ToString() == "cfdi:Domicilio")
                        calle = xmlElement.GetElementsByTagName("cfdi:Receptor").Item(0).ChildNodes.Item(i).Attributes["Calle"].InnerText;
                }
            }
            catch (Exception) { }
            return calle;
        }
        /// <summary>
        /// Devuelve el contenido de la etiqueta
        /// del numero exterior
        /// </summary>
        public string NumeroExtReceptor()
        {
            // Same Domicilio walk as CalleReceptor, reading NoExterior.
            string numeroExt = "";
            try
            {
                int size = xmlElement.GetElementsByTagName("cfdi:Receptor").Item(0).ChildNodes.Count;
                for (int i = 0; i < size; i++)
                {
                    if (xmlElement.GetElementsByTagName("cfdi:Receptor").Item(0).ChildNodes.Item(i).Name.ToString() == "cfdi:Domicilio")
                        numeroExt = xmlElement.GetElementsByTagName("cfdi:Receptor").Item(0).ChildNodes.Item(i).Attributes["NoExterior"].InnerText;
                }
            }
            catch (Exception) { }
            return numeroExt;
        }
        /// <summary>
        /// Devuelve el contenido de la etiqueta
        /// del numero interior
        /// </summary>
        public string NumeroIntReceptor()
        {
            // Same walk, reading NoInterior.
            string numeroInt = "";
            try
            {
                int size = xmlElement.GetElementsByTagName("cfdi:Receptor").Item(0).ChildNodes.Count;
                for (int i = 0; i < size; i++)
                {
                    if (xmlElement.GetElementsByTagName("cfdi:Receptor").Item(0).ChildNodes.Item(i).Name.ToString() == "cfdi:Domicilio")
                        numeroInt = xmlElement.GetElementsByTagName("cfdi:Receptor").Item(0).ChildNodes.Item(i).Attributes["NoInterior"].InnerText;
                }
            }
            catch (Exception) { }
            return numeroInt;
        }
        /// <summary>
        /// Devuelve el contenido de la etiqueta
        /// la colonia
        /// </summary>
        public string ColoniaReceptor()
        {
            // Same walk, reading Colonia.
            string colonia = "";
            try
            {
                int size = xmlElement.GetElementsByTagName("cfdi:Receptor").Item(0).ChildNodes.Count;
                for (int i = 0; i < size; i++)
                {
                    if (xmlElement.GetElementsByTagName("cfdi:Receptor").Item(0).ChildNodes.Item(i).Name.ToString() == "cfdi:Domicilio")
                        colonia = xmlElement.GetElementsByTagName("cfdi:Receptor").Item(0).ChildNodes.Item(i).Attributes["Colonia"].InnerText;
                }
            }
            catch (Exception) { }
            return colonia;
        }
        /// <summary>
        /// Devuelve el contenido de la etiqueta
        /// municipio
        /// </summary>
        public string MunicipioReceptor()
        {
            // Same walk, reading Municipio.
            string municipio = "";
            try
            {
                int size = xmlElement.GetElementsByTagName("cfdi:Receptor").Item(0).ChildNodes.Count;
                for (int i = 0; i < size; i++)
                {
                    if (xmlElement.GetElementsByTagName("cfdi:Receptor").Item(0).ChildNodes.Item(i).Name.ToString() == "cfdi:Domicilio")
                        municipio = xmlElement.GetElementsByTagName("cfdi:Receptor").Item(0).ChildNodes.Item(i).Attributes["Municipio"].InnerText;
                }
            }
            catch (Exception) { }
            return municipio;
        }
        /// <summary>
        /// Devuelve el contenido de la etiqueta
        /// localidad
        /// </summary>
        public string LocalidadReceptor()
        {
            // Same walk, reading Localidad.
            string localidad = "";
            try
            {
                int size = xmlElement.GetElementsByTagName("cfdi:Receptor").Item(0).ChildNodes.Count;
                for (int i = 0; i < size; i++)
                {
                    if (xmlElement.GetElementsByTagName("cfdi:Receptor").Item(0).ChildNodes.Item(i).Name.ToString() == "cfdi:Domicilio")
                        localidad = xmlElement.GetElementsByTagName("cfdi:Receptor").Item(0).ChildNodes.Item(i).Attributes["Localidad"].InnerText;
                }
            }
            catch (Exception) { }
            return localidad;
        }
        /// <summary>
        /// Devuelve el contenido de la etiqueta
        /// estado o provincia en la que se encuentra
        /// </summary>
        public string EstadoReceptor()
        {
            // Same walk, reading Estado.
            string estado = "";
            try
            {
                int size = xmlElement.GetElementsByTagName("cfdi:Receptor").Item(0).ChildNodes.Count;
                for (int i = 0; i < size; i++)
                {
                    if (xmlElement.GetElementsByTagName("cfdi:Receptor").Item(0).ChildNodes.Item(i).Name.ToString() == "cfdi:Domicilio")
                        estado = xmlElement.GetElementsByTagName("cfdi:Receptor").Item(0).ChildNodes.Item(i).Attributes["Estado"].InnerText;
                }
            }
            catch (Exception) { }
            return estado;
        }
        /// <summary>
        /// Devuelve el contenido de la etiqueta
        /// país
        /// </summary>
        public string PaisReceptor()
        {
            // Same walk, reading Pais.
            string pais = "";
            try
            {
                int size = xmlElement.GetElementsByTagName("cfdi:Receptor").Item(0).ChildNodes.Count;
                for (int i = 0; i < size; i++)
                {
                    if (xmlElement.GetElementsByTagName("cfdi:Receptor").Item(0).ChildNodes.Item(i).Name.ToString() == "cfdi:Domicilio")
                        pais = xmlElement.GetElementsByTagName("cfdi:Receptor").Item(0).ChildNodes.Item(i).Attributes["Pais"].InnerText;
                }
            }
            catch (Exception) { }
            return pais;
        }
        /// <summary>
        /// Devuelve el contenido de la etiqueta
        /// codigo postal
        /// </summary>
        public string codigoPostalReceptor()
        {
            // Same walk, reading CodigoPostal.
            string cp = "";
            try
            {
                int size = xmlElement.GetElementsByTagName("cfdi:Receptor").Item(0).ChildNodes.Count;
                for (int i = 0; i < size; i++)
                {
                    if (xmlElement.GetElementsByTagName("cfdi:Receptor").Item(0).ChildNodes.Item(i).Name.ToString() == "cfdi:Domicilio")
                        cp = xmlElement.GetElementsByTagName("cfdi:Receptor").Item(0).ChildNodes.Item(i).Attributes["CodigoPostal"].InnerText;
                }
            }
            catch (Exception) { }
            return cp;
        }

        #region Pago 1.0
        /// <summary>
        /// Obtiene la informacion de los documentos relacionados dentro del nodo de pago
        /// </summary>
        public List<DocumentoRelacionado> Pago_DocumentosRelacionados()
        {
            // Returns one entry per child of the first pago10:Pago element; only that first
            // payment is read, even when the document holds several.
            List<DocumentoRelacionado> documentosRelacionados = new List<DocumentoRelacionado>();
            try
            {
                // Every child is treated as a related document. If a child is missing IdDocumento,
                // MonedaDR, MetodoDePagoDR or one of the three amounts, it throws, and the catch
                // returns the entries already added.
                int docs = xmlElement.GetElementsByTagName("pago10:Pago").Item(0).ChildNodes.Count;
                for (int i = 0; i < docs; i++)
                {
                    DocumentoRelacionado item = new DocumentoRelacionado();
                    item.IdDocumento = xmlElement.GetElementsByTagName("pago10:Pago").Item(0).ChildNodes.Item(i).Attributes["IdDocumento"].InnerText;
                    // Folio is optional. When absent, or not a whole number such as "A-12",
                    // NoFacturaRel keeps its default value.
                    if (xmlElement.GetElementsByTagName("pago10:Pago").Item(0).ChildNodes.Item(i).Attributes["Folio"] != null
                        && int.TryParse(xmlElement.GetElementsByTagName("pago10:Pago").Item(0).ChildNodes.Item(i).Attributes["Folio"].InnerText, out int folio))
                    {
                        item.NoFacturaRel = folio;
                    }
                    item.MonedaDR = xmlElement.GetElementsByTagName("pago10:Pago").Item(0).ChildNodes.Item(i).Attributes["MonedaDR"].InnerText;
                    item.MetodoDePagoDR = xmlElement.GetElementsByTagName("pago10:Pago").Item(0).ChildNodes.Item(i).Attributes["MetodoDePagoDR"].InnerText;

                    // NumParcialidad is optional, but when present it must be a whole number:
                    // int.Parse throws on text such as "1.0", which ends the list.
                    if (xmlElement.GetElementsByTagName("pago10:Pago").Item(0).ChildNodes.Item(i).Attributes["NumParcialidad"] != null)
                    {
                        item.NumParcialidad = int.Parse(xmlElement.GetElementsByTagName("pago10:Pago").Item(0).ChildNodes.Item(i).Attributes["NumParcialidad"].InnerText);
                    }
                    // Amounts are parsed with double.Parse under the current culture. For example,
                    // ImpSaldoAnt 1000.00, ImpPagado 400.00 and ImpSaldoInsoluto 600.00 give 1000,
                    // 400 and 600 where the period is the decimal separator.
                    item.ImpSaldoAnt = double.Parse(xmlElement.GetElementsByTagName("pago10:Pago").Item(0).ChildNodes.Item(i).Attributes["ImpSaldoAnt"].InnerText);
                    // The ImpPagado attribute is stored in the ImpPago property.
                    item.ImpPago = double.Parse(xmlElement.GetElementsByTagName("pago10:Pago").Item(0).ChildNodes.Item(i).Attributes["ImpPagado"].InnerText);
                    item.ImpSaldoInsoluto = double.Parse(xmlElement.GetElementsByTagName("pago10:Pago").Item(0).ChildNodes.Item(i).Attributes["ImpSaldoInsoluto"].InnerText);

                    // An entry is added only after all of its reads succeed, so the list holds no
                    // half-filled entry.
                    documentosRelacionados.Add(item);
                }
            }
            catch (Exception) { }

            return documentosRelacionados;
        }
        /// <summary>
        /// Obtiene la fecha del pago
        /// </summary>
        public string Pago_FechaPago()
        {
            // The payment getters read one attribute of the first pago10:Pago and return the empty
            // string when the element or the attribute is missing; FechaPago comes back as raw
            // text.
            string valor = "";
            try { valor = xmlElement.GetElementsByTagName("pago10:Pago").Item(0).Attributes["FechaPago"].InnerText; }
            catch { }
            return valor;
        }
        /// <summary>
        /// Devuelve el nombre del banco de la ordenante
        /// </summary>
        public string Pago_NomBancoOrdExt()
        {
            // Empty when NomBancoOrdExt is absent.
            string valor = "";
            try { valor = xmlElement.GetElementsByTagName("pago10:Pago").Item(0).Attributes["NomBancoOrdExt"].InnerText; }
            catch { }
            return valor;
        }
        /// <summary>
        /// Devuelve la forma de pago
        /// </summary>
        public string Pago_FormaDePagoP()
        {
            // Same lookup, reading FormaDePagoP.
            string valor = "";
            try { valor = xmlElement.GetElementsByTagName("pago10:Pago").Item(0).Attributes["FormaDePagoP"].InnerText; }
            catch { }
            return valor;
        }
        /// <summary>
        /// Devuelve la moneda de pago
        /// </summary>
        public string Pago_MonedaP()
        {
            // Same lookup, reading MonedaP.
            string valor = "";
            try { valor = xmlElement.GetElementsByTagName("pago10:Pago").Item(0).Attributes["MonedaP"].InnerText; }
            catch { }
            return valor;
        }
        /// <summary>
        /// Devuelve el monto de pago
        /// </summary>
        public double Pago_Monto()
        {
            // Returns 0 when the payment or the Monto attribute is missing, or when it fails to
            // parse under the current culture, so a 0 result cannot be told apart from a missing
            // amount.
            double valor = 0;
            try { valor = double.Parse(xmlElement.GetElementsByTagName("pago10:Pago").Item(0).Attributes["Monto"].InnerText); }
            catch { }
            return valor;
        }
        /// <summary>
        /// Devuelve el RFC de la cuenta de la ordenante
        /// </summary>
        public string Pago_RfcEmisorCtaOrd()
        {
            // Same lookup as Pago_FechaPago, reading RfcEmisorCtaOrd.
            string valor = "";
            try { valor = xmlElement.GetElementsByTagName("pago10:Pago").Item(0).Attributes["RfcEmisorCtaOrd"].InnerText; }
            catch { }
            return valor;
        }
        /// <summary>
        /// Devuelve la ctaordenante
        /// </summary>
        public string Pago_CtaOrdenante()
        {
            // Same lookup, reading CtaOrdenante; empty when absent.
            string valor = "";
            try { valor = xmlElement.GetElementsByTagName("pago10:Pago").Item(0).Attributes["CtaOrdenante"].InnerText; }
            catch { }
            return valor;
        }
        #endregion
    }
}
