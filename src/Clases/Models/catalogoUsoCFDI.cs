/*
 * Holds a catalog of CFDI use codes as clave and description pairs and fills it with 22 hard-coded
 * entries on demand. The backing list is an instance field rather than a local variable, so Fill
 * appends to and returns the same list object owned by the instance it is called on. Entries are
 * grouped G, I, D, then P, and the list keeps that insertion order.
 */
using System.Collections.Generic;

namespace Punto_de_Venta.Clases.Models
{
    class CatalogoUsoCFDI
    {
        public string clave { get; set; }
        /// <summary>
        /// Every descripcion begins with its clave, so a control that shows only descripcion still
        /// shows the code.
        /// </summary>
        public string descripcion { get; set; }

        /// <summary>
        /// This list is shared by every Fill call on this instance: calling Fill twice on the same
        /// object returns one list with 44 entries, each clave twice, so each catalog load needs a
        /// new instance. Each entry object also gets its own empty list from this initializer.
        /// </summary>
        List<CatalogoUsoCFDI> listaCatalogoUsoCFDI = new List<CatalogoUsoCFDI>();

        /// <summary>
        /// Returns the field itself, not a copy, so changes the caller makes to the result show up
        /// in the instance and in any later Fill result from it.
        /// </summary>
        public List<CatalogoUsoCFDI> Fill()
        {
            // A fresh object per entry keeps list items from aliasing; reassigning the same
            // variable works because Add has already stored the previous reference.
            var catUsoCFDI = new CatalogoUsoCFDI();

            catUsoCFDI.clave = "G01";
            catUsoCFDI.descripcion = "G01 - Adquisición de mercancias";
            listaCatalogoUsoCFDI.Add(catUsoCFDI);

            catUsoCFDI = new CatalogoUsoCFDI();
            catUsoCFDI.clave = "G02";
            catUsoCFDI.descripcion = "G02 - Devoluciones, descuentos o bonificaciones";
            listaCatalogoUsoCFDI.Add(catUsoCFDI);

            catUsoCFDI = new CatalogoUsoCFDI();
            catUsoCFDI.clave = "G03";
            catUsoCFDI.descripcion = "G03 - Gastos en general";
            listaCatalogoUsoCFDI.Add(catUsoCFDI);

            catUsoCFDI = new CatalogoUsoCFDI();
            catUsoCFDI.clave = "I01";
            catUsoCFDI.descripcion = "I01 - Construcciones";
            listaCatalogoUsoCFDI.Add(catUsoCFDI);

            catUsoCFDI = new CatalogoUsoCFDI();
            catUsoCFDI.clave = "I02";
            catUsoCFDI.descripcion = "I02 - Mobilario y equipo de oficina por inversiones";
            listaCatalogoUsoCFDI.Add(catUsoCFDI);

            catUsoCFDI = new CatalogoUsoCFDI();
            catUsoCFDI.clave = "I03";
            catUsoCFDI.descripcion = "I03 - Equipo de transporte";
            listaCatalogoUsoCFDI.Add(catUsoCFDI);

            catUsoCFDI = new CatalogoUsoCFDI();
            catUsoCFDI.clave = "I04";
            catUsoCFDI.descripcion = "I04 - Equipo de computo y accesorios";
            listaCatalogoUsoCFDI.Add(catUsoCFDI);

            catUsoCFDI = new CatalogoUsoCFDI();
            catUsoCFDI.clave = "I05";
            catUsoCFDI.descripcion = "I05 - Dados, troqueles, moldes, matrices y herramental";
            listaCatalogoUsoCFDI.Add(catUsoCFDI);

            catUsoCFDI = new CatalogoUsoCFDI();
            catUsoCFDI.clave = "I06";
            catUsoCFDI.descripcion = "I06 - Comunicaciones telefónicas";
            listaCatalogoUsoCFDI.Add(catUsoCFDI);

            catUsoCFDI = new CatalogoUsoCFDI();
            catUsoCFDI.clave = "I07";
            catUsoCFDI.descripcion = "I07 - Comunicaciones satelitales";
            listaCatalogoUsoCFDI.Add(catUsoCFDI);

            catUsoCFDI = new CatalogoUsoCFDI();
            catUsoCFDI.clave = "I08";
            catUsoCFDI.descripcion = "I08 Otra maquinaria y equipo";
            listaCatalogoUsoCFDI.Add(catUsoCFDI);

            // The D entries, D01 to D10, are ten consecutive codes; a lookup by clave must match
            // the zero-padded text, so "D1" finds nothing.
            catUsoCFDI = new CatalogoUsoCFDI();
            catUsoCFDI.clave = "D01";
            catUsoCFDI.descripcion = "D01 - Honorarios médicos, dentales y gastos hospitalarios.";
            listaCatalogoUsoCFDI.Add(catUsoCFDI);

            catUsoCFDI = new CatalogoUsoCFDI();
            catUsoCFDI.clave = "D02";
            catUsoCFDI.descripcion = "D02 - Gastos médicos por incapacidad o discapacidad";
            listaCatalogoUsoCFDI.Add(catUsoCFDI);

            catUsoCFDI = new CatalogoUsoCFDI();
            catUsoCFDI.clave = "D03";
            catUsoCFDI.descripcion = "D03 - Gastos funerales";
            listaCatalogoUsoCFDI.Add(catUsoCFDI);

            catUsoCFDI = new CatalogoUsoCFDI();
            catUsoCFDI.clave = "D04";
            catUsoCFDI.descripcion = "D04 - Donativos";
            listaCatalogoUsoCFDI.Add(catUsoCFDI);

            catUsoCFDI = new CatalogoUsoCFDI();
            catUsoCFDI.clave = "D05";
            catUsoCFDI.descripcion = "D05 - Intereses reales efectivamente pagados por créditos hipotecarios (casa habitación)";
            listaCatalogoUsoCFDI.Add(catUsoCFDI);

            catUsoCFDI = new CatalogoUsoCFDI();
            catUsoCFDI.clave = "D06";
            catUsoCFDI.descripcion = "D06 - Aportaciones voluntarias al SAR.";
            listaCatalogoUsoCFDI.Add(catUsoCFDI);

            catUsoCFDI = new CatalogoUsoCFDI();
            catUsoCFDI.clave = "D07";
            catUsoCFDI.descripcion = "D07 - Primas por seguros de gastos médicos";
            listaCatalogoUsoCFDI.Add(catUsoCFDI);

            catUsoCFDI = new CatalogoUsoCFDI();
            catUsoCFDI.clave = "D08";
            catUsoCFDI.descripcion = "D08 - Gastos de transportación escolar obligatoria";
            listaCatalogoUsoCFDI.Add(catUsoCFDI);

            catUsoCFDI = new CatalogoUsoCFDI();
            catUsoCFDI.clave = "D09";
            catUsoCFDI.descripcion = "D09 - Depósitos en cuentas para el ahorro, primas que tengan como base planes de pensiones";
            listaCatalogoUsoCFDI.Add(catUsoCFDI);

            catUsoCFDI = new CatalogoUsoCFDI();
            catUsoCFDI.clave = "D10";
            catUsoCFDI.descripcion = "D10 - Pagos por servicios educativos (colegiaturas)";
            listaCatalogoUsoCFDI.Add(catUsoCFDI);

            // P01 is the last entry added, so it sits at index 21 of a list filled once.
            catUsoCFDI = new CatalogoUsoCFDI();
            catUsoCFDI.clave = "P01";
            catUsoCFDI.descripcion = "P01 - Por definir";
            listaCatalogoUsoCFDI.Add(catUsoCFDI);

            return listaCatalogoUsoCFDI;
        }
    }
}
