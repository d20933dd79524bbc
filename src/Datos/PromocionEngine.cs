/*
 * Computes the promotional discount for a shopping cart and returns it with a count and one text
 * message per applied promotion. Evaluar keeps only currently valid promotions, puts combos in a
 * list and indexes the rest by main product id, then passes both to EvaluarIndexado. That method
 * sums cart quantities per product and applies combos first, which consume units. It then picks
 * the single best remaining promotion for each product. The final discount is capped at the cart
 * subtotal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Punto_de_Venta.Modelos;

namespace Punto_de_Venta.Datos
{
    public static class PromocionEngine
    {
        public static ResultadoPromocion Evaluar(IEnumerable<ItemCarrito> carrito, List<Promocion> promocionesActivas)
        {
            // A null cart, a null promotion list or an empty promotion list yields an empty result
            // without reading the cart.
            if (carrito == null || promocionesActivas == null || promocionesActivas.Count == 0)
                return new ResultadoPromocion();

            var vigentes = new List<Promocion>();
            // Non-combo promotions are grouped by ProductoIdPrincipal so each cart product later
            // looks up only its own candidates; several promotions can share one key.
            var indiceProductoPrincipal = new Dictionary<int, List<Promocion>>();

            foreach (var promo in promocionesActivas)
            {
                if (!promo.EstaVigente())
                    continue;

                // Combos involve two products, so they stay out of the per-product index and are
                // evaluated separately and before it.
                if (promo.Tipo == TipoPromocion.Combo)
                {
                    vigentes.Add(promo);
                    continue;
                }

                if (!indiceProductoPrincipal.TryGetValue(promo.ProductoIdPrincipal, out var lista))
                {
                    lista = new List<Promocion>();
                    indiceProductoPrincipal[promo.ProductoIdPrincipal] = lista;
                }
                lista.Add(promo);
            }

            return EvaluarIndexado(carrito, indiceProductoPrincipal, vigentes);
        }

        /// <summary>
        /// Validity and null or empty checks are repeated here because this public method can
        /// receive prebuilt collections that did not pass through Evaluar.
        /// </summary>
        public static ResultadoPromocion EvaluarIndexado(
            IEnumerable<ItemCarrito> carrito,
            IReadOnlyDictionary<int, List<Promocion>> promosPorProducto,
            IReadOnlyList<Promocion> combos)
        {
            var resultado = new ResultadoPromocion();
            if (carrito == null || !carrito.Any())
                return resultado;

            bool tieneCombos = combos != null && combos.Count > 0;
            bool tieneIndice = promosPorProducto != null && promosPorProducto.Count > 0;
            if (!tieneCombos && !tieneIndice)
                return resultado;

            // Lines with the same ProductoId are merged: quantities are summed and the first line
            // supplies the price used in every calculation below. CantidadDisponible is then
            // reduced as combos consume units.
            var resumenPorProducto = carrito
                .GroupBy(c => c.ProductoId)
                .ToDictionary(
                    g => g.Key,
                    g => new EvaluacionItem
                    {
                        Item = g.First(),
                        CantidadDisponible = g.Sum(x => x.Cantidad)
                    });

            if (tieneCombos)
            {
                foreach (var promo in combos!)
                {
                    if (!promo.EstaVigente()) continue;

                    if (!resumenPorProducto.TryGetValue(promo.ProductoIdPrincipal, out var itemA) ||
                        !resumenPorProducto.TryGetValue(promo.ProductoIdSecundario, out var itemB))
                        continue;

                    if (itemA.CantidadDisponible <= 0 || itemB.CantidadDisponible <= 0)
                        continue;

                    // Each combo takes one unit of each product, and a fractional minimum is
                    // truncated. Example: A at 30, B at 20, combo price 40, and a cart with 3 A
                    // and 2 B give 2 combos saving 10 each, 20 in total, leaving 1 A and 0 B.
                    var vecesPosibles = (int)Math.Min(itemA.CantidadDisponible, itemB.CantidadDisponible);
                    if (vecesPosibles <= 0)
                        continue;

                    var ahorroPorCombo = itemA.Item.Precio + itemB.Item.Precio - promo.PrecioComboTotal;
                    // A combo priced at or above the two separate prices is skipped and consumes
                    // no units.
                    if (ahorroPorCombo <= 0)
                        continue;

                    var ahorroAplicado = ahorroPorCombo * vecesPosibles;
                    resultado.DescuentoTotal += ahorroAplicado;
                    // Adds one per combo promotion, however many times it was applied.
                    resultado.PromocionesAplicadasCount += 1;
                    resultado.MensajesPromocion.Add($"{promo.Nombre} (-{ahorroAplicado:C2})");

                    itemA.CantidadDisponible -= vecesPosibles;
                    itemB.CantidadDisponible -= vecesPosibles;
                }
            }

            if (tieneIndice)
            {
                // Only the quantity left after combos counts here, so a product fully consumed by
                // combos gets no further promotion.
                foreach (var kvp in resumenPorProducto)
                {
                    var productoId = kvp.Key;
                    var itemData = kvp.Value;
                    if (itemData.CantidadDisponible <= 0)
                        continue;

                    if (!promosPorProducto!.TryGetValue(productoId, out var promosProducto) || promosProducto.Count == 0)
                        continue;

                    // At most one promotion is applied per product: the one with the largest
                    // saving. Because the comparisons are strict, the earlier promotion in list
                    // order wins a tie.
                    CandidatoPromo? mejor = null;
                    var subtotalProductoActual = itemData.Item.Precio * itemData.CantidadDisponible;

                    foreach (var promo in promosProducto)
                    {
                        if (!promo.EstaVigente()) continue;

                        switch (promo.Tipo)
                        {
                            case TipoPromocion.Mayoreo:
                                if (promo.CantidadMinima <= 0 || itemData.CantidadDisponible < promo.CantidadMinima)
                                    break;

                                var ahorroUnitarioMayoreo = itemData.Item.Precio - promo.PrecioEspecial;
                                if (ahorroUnitarioMayoreo <= 0)
                                    break;

                                // Once the minimum is reached, the special price applies to every
                                // unit. Example: price 10, special price 8, minimum 6 and quantity
                                // 7 give 2 per unit and 14 in total. Math.Min keeps the saving
                                // within the product subtotal.
                                var ahorroMayoreo = Math.Min(subtotalProductoActual, ahorroUnitarioMayoreo * itemData.CantidadDisponible);
                                if (mejor == null || ahorroMayoreo > mejor.Ahorro)
                                {
                                    mejor = new CandidatoPromo
                                    {
                                        Promo = promo,
                                        Ahorro = ahorroMayoreo,
                                        CantidadAplicada = 1,
                                        Mensaje = $"{promo.Nombre} (-{ahorroMayoreo:C2})"
                                    };
                                }
                                break;

                            case TipoPromocion.Volumen:
                                // PrecioEspecial is the price of a whole block of CantidadMinima
                                // units, and units beyond the last full block pay the normal
                                // price. Example: price 10, blocks of 3 for 25 and quantity 7 give
                                // 2 blocks saving 5 each, 10 in total; the seventh unit gets
                                // nothing.
                                if (promo.CantidadMinima <= 0 || itemData.CantidadDisponible < promo.CantidadMinima)
                                    break;

                                // Cantidad de veces completas que califica
                                var vecesCalifica = (int)(itemData.CantidadDisponible / promo.CantidadMinima);
                                if (vecesCalifica <= 0)
                                    break;

                                // Ahorro por cada bloque de CantidadMinima
                                var costoNormalBloque = itemData.Item.Precio * promo.CantidadMinima;
                                var ahorroPorBloque = costoNormalBloque - promo.PrecioEspecial;
                                if (ahorroPorBloque <= 0)
                                    break;

                                var ahorroVolumen = Math.Min(subtotalProductoActual, ahorroPorBloque * vecesCalifica);
                                if (mejor == null || ahorroVolumen > mejor.Ahorro)
                                {
                                    mejor = new CandidatoPromo
                                    {
                                        Promo = promo,
                                        Ahorro = ahorroVolumen,
                                        CantidadAplicada = 1,
                                        Mensaje = $"{promo.Nombre} (-{ahorroVolumen:C2})"
                                    };
                                }
                                break;

                            case TipoPromocion.PorcentajeSegundo:
                                // Each full pair earns the unit price multiplied directly by
                                // PorcentajeDescuento. Example: price 50, PorcentajeDescuento 0.5
                                // and quantity 5 give 2 pairs and 50 saved, and the odd unit gets
                                // nothing.
                                if (itemData.CantidadDisponible < 2m)
                                    break;

                                // Calcular cuántos pares de artículos hay en el carrito
                                var numPares = (int)(itemData.CantidadDisponible / 2m);
                                if (numPares <= 0)
                                    break;

                                var ahorroBase = itemData.Item.Precio * promo.PorcentajeDescuento;
                                var valorAhorro = Math.Min(subtotalProductoActual, ahorroBase * numPares);

                                // This case needs its own positive-saving check because
                                // PorcentajeDescuento is not tested for zero or negative values
                                // earlier.
                                if (valorAhorro > decimal.Zero && (mejor == null || valorAhorro > mejor.Ahorro))
                                {
                                    mejor = new CandidatoPromo
                                    {
                                        Promo = promo,
                                        Ahorro = valorAhorro,
                                        CantidadAplicada = 1,
                                        Mensaje = $"{promo.Nombre} (-{valorAhorro:C2})"
                                    };
                                }
                                break;
                        }
                    }

                    if (mejor != null && mejor.Ahorro > 0)
                    {
                        resultado.DescuentoTotal += mejor.Ahorro;
                        // Each candidate is built with CantidadAplicada set to 1, so each product
                        // with a winning promotion adds one to the count.
                        resultado.PromocionesAplicadasCount += mejor.CantidadAplicada;
                        resultado.MensajesPromocion.Add(mejor.Mensaje);
                    }
                }
            }

            // Caps the total discount at the sum of the line subtotals, so the cart total after
            // promotions cannot drop below zero.
            var subtotalSinPromo = carrito.Sum(c => c.Subtotal);
            if (resultado.DescuentoTotal > subtotalSinPromo)
                resultado.DescuentoTotal = subtotalSinPromo;

            return resultado;
        }

        /// <summary>
        /// Working state for one product: the cart line that supplies the price, and the units not
        /// yet consumed by a combo.
        /// </summary>
        private class EvaluacionItem
        {
            public ItemCarrito Item { get; set; } = null!;
            public decimal CantidadDisponible { get; set; }
        }

        /// <summary>
        /// The best promotion found so far for one product, with its saving, the amount it adds to
        /// the count and the message recorded if it wins.
        /// </summary>
        private class CandidatoPromo
        {
            public Promocion Promo { get; set; } = null!;
            public decimal Ahorro { get; set; }
            public int CantidadAplicada { get; set; }
            public string Mensaje { get; set; } = string.Empty;
        }
    }
}
