/*
 * Provides the two payment-method entries, PUE and PPD. The list is an instance field, so each
 * extra Fill on the same object appends both entries again, giving 4 entries, then 6.
 */
using System.Collections.Generic;

namespace Punto_de_Venta.Clases.Models
{
    class MetodoPago
    {
        public string clave { get; set; }
        public string descripcion { get; set; }

        List<MetodoPago> metodos = new List<MetodoPago>();

        public List<MetodoPago> Fill()
        {
            var metodo = new MetodoPago();

            metodo.clave = "PUE";
            metodo.descripcion = "PUE - Pago en una sola exhibición";
            metodos.Add(metodo);

            metodo = new MetodoPago();
            metodo.clave = "PPD";
            metodo.descripcion = "PPD - Pago en parcialidades o diferido";
            metodos.Add(metodo);

            return metodos;
        }
    }
}
