/*
 * Builds a fixed, in-code catalog of payment-form entries, each pairing a two-digit key with a
 * display text that repeats that key. Fill appends 24 entries in ascending key order to a list
 * held by the instance it is called on, then returns that same list. The catalog instance acts as
 * the container, while each entry is a separate instance of the same class.
 */
using System.Collections.Generic;

namespace Punto_de_Venta.Clases.Models
{
    /// <summary>
    /// Each entry object that Fill creates also gets its own empty listaFormasDePago, because the
    /// field initializer runs for every instance; only the instance Fill is called on holds the
    /// entries.
    /// </summary>
    class CatalogoFormasDePago
    {
        #region Propiedades    
        /// <summary>
        /// The key is a zero-padded string such as "01" or "99". Because it is text, comparisons
        /// work on characters, not numbers.
        /// </summary>
        public string clave { get; set; }
        /// <summary>
        /// Display text is the key, then " - ", then a name; for example, clave "27" gives "27 -
        /// Tarjeta de Débito".
        /// </summary>
        public string descripcion { get; set; }

        /// <summary>
        /// Fill never clears this list, so a second call on the same instance appends the 24
        /// entries again and returns 48 items. The returned list is this field itself, so callers'
        /// changes show up in later Fill results.
        /// </summary>
        List<CatalogoFormasDePago> listaFormasDePago = new List<CatalogoFormasDePago>();
        #endregion 

        /// <summary>
        /// Fill catalog of Formas de pago
        /// </summary>
        public List<CatalogoFormasDePago> Fill()
        {
            CatalogoFormasDePago fdp = new CatalogoFormasDePago();
            fdp = new CatalogoFormasDePago();
            fdp.clave = "01";
            fdp.descripcion = "01 - Efectivo";
            listaFormasDePago.Add(fdp);

            // A new object is needed before each entry, because the list holds references; setting
            // clave and descripcion on the previous object would overwrite the entry already
            // added.
            fdp = new CatalogoFormasDePago();
            fdp.clave = "02";
            fdp.descripcion = "02 - Cheque";
            listaFormasDePago.Add(fdp);

            fdp = new CatalogoFormasDePago();
            fdp.clave = "03";
            fdp.descripcion = "03 - Transferencia Electronica de Fondos";
            listaFormasDePago.Add(fdp);

            fdp = new CatalogoFormasDePago();
            fdp.clave = "04";
            fdp.descripcion = "04 - Tarjeta de Credito";
            listaFormasDePago.Add(fdp);

            fdp = new CatalogoFormasDePago();
            fdp.clave = "05";
            fdp.descripcion = "05 - Monedero Electronico";
            listaFormasDePago.Add(fdp);

            fdp = new CatalogoFormasDePago();
            fdp.clave = "06";
            fdp.descripcion = "06 - Dinero Electronico";
            listaFormasDePago.Add(fdp);

            fdp = new CatalogoFormasDePago();
            // Keys are not contiguous: 07 and 18 through 22 are absent, so a key cannot be found
            // by treating it as a list index plus one.
            fdp.clave = "08";
            fdp.descripcion = "08 - Vales de Despensa";
            listaFormasDePago.Add(fdp);

            fdp = new CatalogoFormasDePago();
            fdp.clave = "09";
            fdp.descripcion = "09 - Bienes";
            listaFormasDePago.Add(fdp);

            fdp = new CatalogoFormasDePago();
            fdp.clave = "10";
            fdp.descripcion = "10 - Servicio";
            listaFormasDePago.Add(fdp);

            fdp = new CatalogoFormasDePago();
            fdp.clave = "11";
            fdp.descripcion = "11 - Por Cuenta de Tercero";
            listaFormasDePago.Add(fdp);

            fdp = new CatalogoFormasDePago();
            fdp.clave = "12";
            fdp.descripcion = "12 - Dacion en Pago";
            listaFormasDePago.Add(fdp);

            fdp = new CatalogoFormasDePago();
            fdp.clave = "13";
            fdp.descripcion = "13 - Pago por subrogacion";
            listaFormasDePago.Add(fdp);

            fdp = new CatalogoFormasDePago();
            fdp.clave = "14";
            fdp.descripcion = "14 - Pago por consignacion";
            listaFormasDePago.Add(fdp);

            fdp = new CatalogoFormasDePago();
            fdp.clave = "15";
            fdp.descripcion = "15 - Condonacion";
            listaFormasDePago.Add(fdp);

            fdp = new CatalogoFormasDePago();
            fdp.clave = "16";
            fdp.descripcion = "16 - Cancelacion";
            listaFormasDePago.Add(fdp);

            fdp = new CatalogoFormasDePago();
            fdp.clave = "17";
            fdp.descripcion = "17 - Compensacion";
            listaFormasDePago.Add(fdp);

            fdp = new CatalogoFormasDePago();
            fdp.clave = "23";
            fdp.descripcion = "23 - Novacion";
            listaFormasDePago.Add(fdp);

            fdp = new CatalogoFormasDePago();
            fdp.clave = "24";
            fdp.descripcion = "24 - Confusion";
            listaFormasDePago.Add(fdp);

            fdp = new CatalogoFormasDePago();
            fdp.clave = "25";
            fdp.descripcion = "25 - Remision de Deuda";
            listaFormasDePago.Add(fdp);

            fdp = new CatalogoFormasDePago();
            fdp.clave = "26";
            fdp.descripcion = "26 - Prescripción o Caducidad";
            listaFormasDePago.Add(fdp);

            fdp = new CatalogoFormasDePago();
            fdp.clave = "27";
            fdp.descripcion = "27 - Tarjeta de Débito";
            listaFormasDePago.Add(fdp);

            fdp = new CatalogoFormasDePago();
            fdp.clave = "28";
            fdp.descripcion = "28 - Otros";
            listaFormasDePago.Add(fdp);

            fdp = new CatalogoFormasDePago();
            fdp.clave = "29";
            fdp.descripcion = "29 - Tarjeta de Servicios";
            listaFormasDePago.Add(fdp);

            fdp = new CatalogoFormasDePago();
            // Key 99 is added last and is therefore the final item; the list keeps insertion order
            // and is never sorted.
            fdp.clave = "99";
            fdp.descripcion = "99 - Por Definir";
            listaFormasDePago.Add(fdp);
            return listaFormasDePago;
        }
    }
}
