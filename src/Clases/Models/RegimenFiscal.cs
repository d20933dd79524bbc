/*
 * Builds an in-memory catalog of fiscal regime entries, each pairing a three-digit clave and a
 * description with two text flags that mark whether it applies to a física or a moral. Fill is the
 * only behavior. Each call allocates a new list, fills it with 21 hard-coded entries in a fixed
 * order and returns it, so callers can alter the result without affecting later calls. The
 * instance used to call Fill contributes no data.
 */
using System.Collections.Generic;

namespace Punto_de_Venta.Clases.Models
{
    /// <summary>
    /// Serves both as the row type and as the factory, so a throwaway instance is needed only to
    /// call Fill.
    /// </summary>
    class RegimenFiscal
    {
        /// <summary>
        /// clave is text, so lookups compare strings such as "612" rather than numbers.
        /// </summary>
        public string clave { get; set; }
        public string descripcion { get; set; }
        /// <summary>
        /// fisica and moral hold the literal strings "Sí" or "No", accented as written, not
        /// booleans, and in every entry below exactly one of the two is "Sí". Filtering on fisica
        /// == "Sí" yields 12 entries (605, 606, 608, 611, 612, 614, 616, 621, 622, 629, 630, 615),
        /// and filtering on moral == "Sí" yields the other 9.
        /// </summary>
        public string fisica { get; set; }
        public string moral { get; set; }

        /// <summary>
        /// Returns a fresh list on each call because the list is a local variable, so two calls
        /// never share or duplicate entries.
        /// </summary>
        public List<RegimenFiscal> Fill()
        {
            List<RegimenFiscal> listaRegimenDos = new List<RegimenFiscal>();

            var regimen2 = new RegimenFiscal();
            regimen2.clave = "601";
            regimen2.descripcion = "General de Ley Personas Morales";
            regimen2.fisica = "No";
            regimen2.moral = "Sí";
            listaRegimenDos.Add(regimen2);

            // A new object is created before each entry; reusing the previous instance would leave
            // the list holding several references to one object, all showing the last values set.
            regimen2 = new RegimenFiscal();
            regimen2.clave = "603";
            regimen2.descripcion = "Personas Morales con Fines no Lucrativos";
            regimen2.fisica = "No";
            regimen2.moral = "Sí";
            listaRegimenDos.Add(regimen2);

            regimen2 = new RegimenFiscal();
            regimen2.clave = "605";
            regimen2.descripcion = "Sueldos y Salarios e Ingresos Asimilados a Salarios";
            regimen2.fisica = "Sí";
            regimen2.moral = "No";
            listaRegimenDos.Add(regimen2);

            regimen2 = new RegimenFiscal();
            regimen2.clave = "606";
            regimen2.descripcion = "Arrendamiento";
            regimen2.fisica = "Sí";
            regimen2.moral = "No";
            listaRegimenDos.Add(regimen2);

            regimen2 = new RegimenFiscal();
            regimen2.clave = "608";
            regimen2.descripcion = "Demás Ingresos";
            regimen2.fisica = "Sí";
            regimen2.moral = "No";
            listaRegimenDos.Add(regimen2);

            regimen2 = new RegimenFiscal();
            regimen2.clave = "609";
            regimen2.descripcion = "Consolidación";
            regimen2.fisica = "No";
            regimen2.moral = "Sí";
            listaRegimenDos.Add(regimen2);

            regimen2 = new RegimenFiscal();
            regimen2.clave = "610";
            regimen2.descripcion = "Residentes en el Extranjero sin Establecimiento Permanente en México";
            regimen2.fisica = "No";
            regimen2.moral = "Sí";
            listaRegimenDos.Add(regimen2);

            regimen2 = new RegimenFiscal();
            regimen2.clave = "611";
            regimen2.descripcion = "Ingresos por Dividendos (socios y accionistas)";
            regimen2.fisica = "Sí";
            regimen2.moral = "No";
            listaRegimenDos.Add(regimen2);

            regimen2 = new RegimenFiscal();
            regimen2.clave = "612";
            regimen2.descripcion = "Personas Físicas con Actividades Empresariales y Profesionales";
            regimen2.fisica = "Sí";
            regimen2.moral = "No";
            listaRegimenDos.Add(regimen2);

            regimen2 = new RegimenFiscal();
            regimen2.clave = "614";
            regimen2.descripcion = "Ingresos por intereses";
            regimen2.fisica = "Sí";
            regimen2.moral = "No";
            listaRegimenDos.Add(regimen2);

            regimen2 = new RegimenFiscal();
            regimen2.clave = "616";
            regimen2.descripcion = "Sin obligaciones fiscales";
            regimen2.fisica = "Sí";
            regimen2.moral = "No";
            listaRegimenDos.Add(regimen2);

            regimen2 = new RegimenFiscal();
            regimen2.clave = "620";
            regimen2.descripcion = "Sociedades Cooperativas de Producción que optan por diferir sus ingresos";
            regimen2.fisica = "No";
            regimen2.moral = "Sí";
            listaRegimenDos.Add(regimen2);

            regimen2 = new RegimenFiscal();
            regimen2.clave = "621";
            regimen2.descripcion = "Incorporación Fiscal";
            regimen2.fisica = "Sí";
            regimen2.moral = "No";
            listaRegimenDos.Add(regimen2);

            regimen2 = new RegimenFiscal();
            regimen2.clave = "622";
            regimen2.descripcion = "Actividades Agrícolas, Ganaderas, Silvícolas y Pesqueras";
            regimen2.fisica = "Sí";
            regimen2.moral = "No";
            listaRegimenDos.Add(regimen2);

            regimen2 = new RegimenFiscal();
            regimen2.clave = "623";
            regimen2.descripcion = "Opcional para Grupos de Sociedades";
            regimen2.fisica = "No";
            regimen2.moral = "Sí";
            listaRegimenDos.Add(regimen2);

            regimen2 = new RegimenFiscal();
            regimen2.clave = "624";
            regimen2.descripcion = "Coordinados";
            regimen2.fisica = "No";
            regimen2.moral = "Sí";
            listaRegimenDos.Add(regimen2);

            regimen2 = new RegimenFiscal();
            regimen2.clave = "628";
            regimen2.descripcion = "Hidrocarburos";
            regimen2.fisica = "No";
            regimen2.moral = "Sí";
            listaRegimenDos.Add(regimen2);

            // Entries are not sorted by clave: 607 comes after 628 and 615 is last, so code that
            // needs numeric order or a binary search must sort the result first.
            regimen2 = new RegimenFiscal();
            regimen2.clave = "607";
            regimen2.descripcion = "Régimen de Enajenación o Adquisición de Bienes";
            regimen2.fisica = "No";
            regimen2.moral = "Sí";
            listaRegimenDos.Add(regimen2);

            regimen2 = new RegimenFiscal();
            regimen2.clave = "629";
            regimen2.descripcion = "De los Regímenes Fiscales Preferentes y de las Empresas Multinacionales";
            regimen2.fisica = "Sí";
            regimen2.moral = "No";
            listaRegimenDos.Add(regimen2);

            regimen2 = new RegimenFiscal();
            regimen2.clave = "630";
            regimen2.descripcion = "Enajenación de acciones en bolsa de valores";
            regimen2.fisica = "Sí";
            regimen2.moral = "No";
            listaRegimenDos.Add(regimen2);

            regimen2 = new RegimenFiscal();
            regimen2.clave = "615";
            regimen2.descripcion = "Régimen de los ingresos por obtención de premios";
            regimen2.fisica = "Sí";
            regimen2.moral = "No";
            listaRegimenDos.Add(regimen2);

            // The list holds 21 entries here, and no two share a clave.
            return listaRegimenDos;
        }
    }
}
