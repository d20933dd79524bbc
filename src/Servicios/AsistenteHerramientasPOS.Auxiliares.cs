/*
 * Turns the JSON arguments of assistant tool calls into records, validated promotion fields and UI
 * actions. The search helpers look up debtors, promotions and products by a positive id, then by
 * exact code or name, then by partial text capped at 8 hits. Each returns a (match, candidates)
 * pair: a match means one record was settled, several candidates with no match means the query was
 * ambiguous, and an empty list means nothing was found. The promotion helpers write type-specific
 * fields and dates straight onto a Promocion object and report (ok, error) instead of throwing.
 * The extractors accept JSON numbers, booleans or strings and fall back to a caller-given default,
 * and the UI helpers marshal modal confirmations and catalog refreshes onto the WPF dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Punto_de_Venta.Datos;
using Punto_de_Venta.Modelos;
using Punto_de_Venta.Vistas;

namespace Punto_de_Venta.Servicios
{
    /// <summary>
    /// Herramientas que el asistente puede invocar via function calling. Cada herramienta
    /// aplica cambios directos en DB, confirma en pantalla (excepto consultas de solo lectura),
    /// y notifica a la interfaz para refrescar el catalogo visible.
    /// </summary>
    public static partial class AsistenteHerramientasPOS
    {
        // ============================================================
        // Helpers de busqueda de objetivos (por id exacto o match parcial)
        // ============================================================

        private static (Deudor? deudor, List<Deudor> candidatos) BuscarDeudorObjetivo(JsonElement args)
        {
            // The whole debtor list is loaded on every call and filtered in memory.
            var todos = PrestamoDB.Load();
            int id = ExtraerEntero(args, "id", 0);
            // A positive id takes priority, and busqueda is then ignored even if sent. An unknown
            // id returns no match and an empty list, with no fallback to the text search.
            if (id > 0)
            {
                var encontrado = todos.FirstOrDefault(d => d.Id == id);
                return (encontrado, encontrado == null ? new List<Deudor>() : new List<Deudor> { encontrado });
            }

            string q = ExtraerTexto(args, "busqueda").Trim();
            // An empty query gives the same shape as "not found": no match and no candidates.
            if (string.IsNullOrWhiteSpace(q)) return (null, new List<Deudor>());

            // An exact, case-insensitive match on the trimmed name beats partial matches, so "ana"
            // picks "Ana" even when "Mariana" also contains the text.
            var exacto = todos.FirstOrDefault(d => string.Equals(d.Nombre?.Trim(), q, StringComparison.OrdinalIgnoreCase));
            if (exacto != null) return (exacto, new List<Deudor> { exacto });

            // Partial matches look at both the name and the phone, and at most 8 are kept for the
            // caller to show.
            var parciales = todos
                .Where(d => d.Nombre.Contains(q, StringComparison.OrdinalIgnoreCase)
                         || d.Telefono.Contains(q, StringComparison.OrdinalIgnoreCase))
                .Take(8)
                .ToList();
            // Exactly one partial hit counts as the match. For example, "55" found in three phones
            // returns (null, 3 candidates), so the caller can ask for an id.
            return parciales.Count == 1 ? (parciales[0], parciales) : (null, parciales);
        }

        /// <summary>
        /// Follows the same id, exact name, partial name order as the debtor search, but partial
        /// matching looks only at the name.
        /// </summary>
        private static (Promocion? promo, List<Promocion> candidatos) BuscarPromocionObjetivo(JsonElement args)
        {
            var todas = PromocionDbStore.LoadAll();
            int id = ExtraerEntero(args, "id", 0);
            if (id > 0)
            {
                var encontrado = todas.FirstOrDefault(p => p.Id == id);
                return (encontrado, encontrado == null ? new List<Promocion>() : new List<Promocion> { encontrado });
            }

            string q = ExtraerTexto(args, "busqueda").Trim();
            if (string.IsNullOrWhiteSpace(q)) return (null, new List<Promocion>());

            var exacto = todas.FirstOrDefault(p => string.Equals(p.Nombre?.Trim(), q, StringComparison.OrdinalIgnoreCase));
            if (exacto != null) return (exacto, new List<Promocion> { exacto });

            var parciales = todas
                .Where(p => p.Nombre.Contains(q, StringComparison.OrdinalIgnoreCase))
                .Take(8)
                .ToList();
            return parciales.Count == 1 ? (parciales[0], parciales) : (null, parciales);
        }

        /// <summary>
        /// Takes the property names as parameters so the same lookup can resolve the second product
        /// of a combo against a catalog the caller already loaded. The order is id, exact code,
        /// exact name, then partial name.
        /// </summary>
        private static (Producto? producto, List<Producto> candidatos) ResolverProductoPromocion(
            JsonElement args,
            string idProp,
            string busquedaProp,
            List<Producto> catalogo)
        {
            int id = ExtraerEntero(args, idProp, 0);
            if (id > 0)
            {
                var encontrado = catalogo.FirstOrDefault(p => p.Id == id);
                return (encontrado, encontrado == null ? new List<Producto>() : new List<Producto> { encontrado });
            }

            string q = ExtraerTexto(args, busquedaProp).Trim();
            if (string.IsNullOrWhiteSpace(q)) return (null, new List<Producto>());

            // An exact code wins before any name check, so a code that also appears inside other
            // product names still resolves to one product.
            var porCodigo = catalogo.FirstOrDefault(p => string.Equals(p.Codigo?.Trim(), q, StringComparison.OrdinalIgnoreCase));
            if (porCodigo != null) return (porCodigo, new List<Producto> { porCodigo });

            var porNombreExacto = catalogo.FirstOrDefault(p => string.Equals(p.Nombre?.Trim(), q, StringComparison.OrdinalIgnoreCase));
            if (porNombreExacto != null) return (porNombreExacto, new List<Producto> { porNombreExacto });

            var parciales = catalogo.Where(p => p.Nombre.Contains(q, StringComparison.OrdinalIgnoreCase)).Take(8).ToList();
            return parciales.Count == 1 ? (parciales[0], parciales) : (null, parciales);
        }

        /// <summary>
        /// Valida y aplica los campos especificos del tipo de promocion sobre el objeto.
        /// Retorna (exito, mensajeError).
        /// </summary>
        private static (bool ok, string error) ValidarYAplicarCamposPromocion(
            Promocion promo,
            TipoPromocion tipo,
            JsonElement args,
            List<Producto> catalogo,
            Producto prodPrincipal,
            bool esActualizacion)
        {
            // Mayoreo and Volumen share the minimum-quantity and special-price fields. A
            // cantidadMinima argument is parsed with the stored value as its fallback. Without
            // one, an update keeps the stored quantity and a new promotion gets 3.
            if (tipo == TipoPromocion.Mayoreo || tipo == TipoPromocion.Volumen)
            {
                int qty = TienePropiedad(args, "cantidadMinima")
                    ? ExtraerEntero(args, "cantidadMinima", promo.CantidadMinima)
                    : (esActualizacion ? promo.CantidadMinima : 3);
                // The price is rounded to 2 decimals. If it is not sent, the value already on the
                // object is used, so it must already be positive to pass the check below.
                decimal precio = TienePropiedad(args, "precioEspecial")
                    ? Math.Round(ExtraerDecimal(args, "precioEspecial", promo.PrecioEspecial), 2)
                    : promo.PrecioEspecial;

                // For example, cantidadMinima 1 is refused and 2 is accepted.
                if (qty < 2)
                    return (false, "La cantidad minima debe ser al menos 2.");
                if (precio <= 0m)
                    return (false, "El precio especial debe ser mayor a $0.00.");
                // Only Mayoreo compares against the normal price. For example, with a normal price
                // of 20.00, a special price of 20.00 is refused. Volumen only needs a price
                // above zero.
                if (tipo == TipoPromocion.Mayoreo && precio >= prodPrincipal.Precio)
                    return (false, $"En Mayoreo el precio especial unitario ({precio:C2}) debe ser menor al precio normal ({prodPrincipal.Precio:C2}).");

                // Fields that belong to the other types are reset, so the promotion only carries
                // values for its own type.
                promo.CantidadMinima = qty;
                promo.PrecioEspecial = precio;
                promo.ProductoIdSecundario = 0;
                promo.PrecioComboTotal = 0m;
                promo.PorcentajeDescuento = 0m;
                return (true, null);
            }

            if (tipo == TipoPromocion.Combo)
            {
                // The stored second product is kept unless one of the two lookup arguments is
                // sent. Only then is it resolved again.
                int secId = promo.ProductoIdSecundario;
                if (TienePropiedad(args, "productoSecundarioId") || TienePropiedad(args, "productoSecundarioBusqueda"))
                {
                    var resolved = ResolverProductoPromocion(args, "productoSecundarioId", "productoSecundarioBusqueda", catalogo);
                    if (resolved.producto == null)
                    {
                        // Several candidates mean the search was ambiguous, while none means
                        // nothing matched, and each gets its own message.
                        string msgSec = resolved.candidatos.Count > 1
                            ? "Varios productos coinciden con el segundo producto del combo. Indica su ID exacto."
                            : "No se encontro el segundo producto del combo.";
                        return (false, msgSec);
                    }
                    secId = resolved.producto.Id;
                }
                // Catches a combo that has no second product stored and none resolved from the
                // arguments.
                if (secId <= 0)
                    return (false, "Para promocion tipo Combo se requiere un segundo producto valido.");

                // The combo total is rounded to 2 decimals and falls back to the stored total when
                // it is not sent.
                decimal total = TienePropiedad(args, "precioComboTotal")
                    ? Math.Round(ExtraerDecimal(args, "precioComboTotal", promo.PrecioComboTotal), 2)
                    : promo.PrecioComboTotal;
                if (total <= 0m)
                    return (false, "El precio total del combo debe ser mayor a $0.00.");

                promo.ProductoIdSecundario = secId;
                promo.PrecioComboTotal = total;
                promo.CantidadMinima = 0;
                promo.PrecioEspecial = 0m;
                promo.PorcentajeDescuento = 0m;
                return (true, null);
            }

            // Any type other than Mayoreo, Volumen or Combo is handled here as a discount on the
            // second unit.
            decimal descuentoPct;
            // The percentage is taken either as a fraction or as a percent. A value of 1 or more
            // is divided by 100, so 30 gives 0.30, 0.3 stays 0.3, 1 gives 0.01 and 150 gives 1.5.
            if (TienePropiedad(args, "porcentajeDescuento"))
            {
                decimal raw = ExtraerDecimal(args, "porcentajeDescuento", 0m);
                descuentoPct = raw >= 1m ? raw / 100m : raw;
            }
            else
            {
                // Without the argument, a positive stored fraction is kept. Otherwise the default
                // is 0.5.
                descuentoPct = promo.PorcentajeDescuento > 0m ? promo.PorcentajeDescuento : 0.5m;
            }
            // Zero, negative values and anything above 1 after conversion are refused, for example
            // 150.
            if (descuentoPct <= 0m || descuentoPct > 1m)
                return (false, "El porcentaje de descuento en la segunda unidad debe estar entre 1 y 100.");

            // The value is stored as a fraction with 4 decimals, so 33.333 becomes 0.33333 and
            // then 0.3333.
            promo.PorcentajeDescuento = Math.Round(descuentoPct, 4);
            promo.CantidadMinima = 0;
            promo.PrecioEspecial = 0m;
            promo.ProductoIdSecundario = 0;
            promo.PrecioComboTotal = 0m;
            return (true, null);
        }

        /// <summary>
        /// Aplica los campos de fecha sobre la promocion. Si quitarLimiteFechas=true, anula ambas fechas.
        /// Si se provee fechaInicio/fechaFin valida el formato y la logica inicio≤fin.
        /// </summary>
        private static (bool ok, string error) AplicarFechasPromocion(Promocion promo, JsonElement args)
        {
            // When quitarLimiteFechas is true, fechaInicio and fechaFin are ignored entirely.
            if (ExtraerBool(args, "quitarLimiteFechas", false))
            {
                // The flag is read before the dates are nulled, so the reactivation below uses the
                // state the promotion had on entry.
                bool eraVencida = promo.EstaVencida;
                promo.FechaInicio = null;
                promo.FechaFin = null;
                if (eraVencida) promo.Activa = true; // quedaba inactiva por vencimiento; al quitar fechas la reactivamos
                return (true, null);
            }

            // TienePropiedad is false for JSON null, so a null leaves the date unchanged. An empty
            // string clears it, and so does a non-string value, because ExtraerTexto returns empty
            // for those.
            if (TienePropiedad(args, "fechaInicio"))
            {
                string raw = ExtraerTexto(args, "fechaInicio").Trim();
                if (string.IsNullOrEmpty(raw))
                {
                    promo.FechaInicio = null;
                }
                else
                {
                    // Only the exact yyyy-MM-dd pattern parses, so a month or day without a
                    // leading zero is refused. The time part is dropped.
                    if (DateTime.TryParseExact(raw, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dI))
                        promo.FechaInicio = dI.Date;
                    else
                        return (false, "Formato invalido en fechaInicio. Usa yyyy-MM-dd.");
                }
            }

            // Same rules as fechaInicio. If this date is refused, a new fechaInicio may already
            // have been written to the object.
            if (TienePropiedad(args, "fechaFin"))
            {
                string raw = ExtraerTexto(args, "fechaFin").Trim();
                if (string.IsNullOrEmpty(raw))
                {
                    promo.FechaFin = null;
                }
                else
                {
                    if (DateTime.TryParseExact(raw, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dF))
                        promo.FechaFin = dF.Date;
                    else
                        return (false, "Formato invalido en fechaFin. Usa yyyy-MM-dd.");
                }
            }

            // The check uses the resulting values, mixing new and stored dates. If only fechaFin
            // is sent and it is earlier than the stored start, it is refused.
            if (promo.FechaInicio.HasValue && promo.FechaFin.HasValue && promo.FechaFin.Value < promo.FechaInicio.Value)
                return (false, "La fecha de fin no puede ser menor a la fecha de inicio.");

            // Guardia extra: bloquear fechas pasadas explícitamente enviadas por el usuario
            if ((TienePropiedad(args, "fechaInicio") || TienePropiedad(args, "fechaFin"))
                && promo.FechaFin.HasValue && promo.FechaFin.Value < DateTime.Today)
                return (false, "La fecha limite no puede ser una fecha pasada.");

            return (true, null);
        }

        /// <summary>
        /// Same lookup order as ResolverProductoPromocion, but it loads the catalog itself and
        /// reads the fixed "id" and "busqueda" properties.
        /// </summary>
        private static (Producto? producto, List<Producto> candidatos) BuscarProductoObjetivo(JsonElement args)
        {
            var catalogo = ProductoDB.Load();
            int id = ExtraerEntero(args, "id", 0);
            if (id > 0)
            {
                var porId = catalogo.FirstOrDefault(p => p.Id == id);
                return (porId, porId == null ? new List<Producto>() : new List<Producto> { porId });
            }
            string q = ExtraerTexto(args, "busqueda").Trim();
            if (string.IsNullOrWhiteSpace(q)) return (null, new List<Producto>());

            var porCodigo = catalogo.FirstOrDefault(p => string.Equals(p.Codigo?.Trim(), q, StringComparison.OrdinalIgnoreCase));
            if (porCodigo != null) return (porCodigo, new List<Producto> { porCodigo });

            var porNombreExacto = catalogo.FirstOrDefault(p => string.Equals(p.Nombre?.Trim(), q, StringComparison.OrdinalIgnoreCase));
            if (porNombreExacto != null) return (porNombreExacto, new List<Producto> { porNombreExacto });

            var parciales = catalogo.Where(p => p.Nombre.Contains(q, StringComparison.OrdinalIgnoreCase)).Take(8).ToList();
            return parciales.Count == 1 ? (parciales[0], parciales) : (null, parciales);
        }

        // ============================================================
        // UI helpers: confirmaciones modales y refresco de la vista activa
        // ============================================================

        private static async Task<bool> ConfirmarEnPantallaAsync(Window? owner, string titulo, string mensaje, MessageBoxImage icono)
        {
            // With no application or dispatcher, the confirmation counts as declined.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null) return false;

            // The dialog runs on the UI thread, and the task completes with the user's answer.
            return await dispatcher.InvokeAsync(() =>
            {
                // The given owner is used only if it is loaded, visible and attached to a
                // presentation source. Otherwise the main window is used if it is loaded and
                // visible, and if neither fits the box is shown without an owner.
                var ownerSafe = owner != null && owner.IsLoaded && owner.IsVisible && PresentationSource.FromVisual(owner) != null
                    ? owner
                    : Application.Current?.MainWindow is { IsLoaded: true, IsVisible: true } mw ? mw : null;
                // Activating the owner first brings the window forward so the modal box appears in
                // front of it.
                ownerSafe?.Activate();
                var resultado = ownerSafe != null
                    ? CustomMessageBox.Show(ownerSafe, mensaje, titulo, MessageBoxButton.YesNo, icono)
                    : CustomMessageBox.Show(mensaje, titulo, MessageBoxButton.YesNo, icono);
                // Only Yes approves. No, or closing the box, returns false.
                return resultado == MessageBoxResult.Yes;
            });
        }

        private static async Task RefrescarVistaActivaAsync()
        {
            // The refresh runs on the UI thread and does nothing when the main window is not a
            // MainWindow.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (Application.Current?.MainWindow is MainWindow mw)
                {
                    mw.RefrescarCatalogoVistaActiva();
                }
            });
        }

        // ============================================================
        // Helpers de extraccion de args (tolerantes a tipos en string o number)
        // ============================================================

        private static bool TienePropiedad(JsonElement args, string prop)
        {
            // True only when args is an object and the property exists with a non-null value.
            // Callers use it to tell "not sent" apart from "sent".
            return args.ValueKind == JsonValueKind.Object &&
                   args.TryGetProperty(prop, out var v) &&
                   v.ValueKind != JsonValueKind.Null;
        }

        /// <summary>
        /// Only JSON strings are read. Numbers, booleans and missing properties give an empty
        /// string.
        /// </summary>
        private static string ExtraerTexto(JsonElement args, string prop)
        {
            if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String)
                return v.GetString() ?? string.Empty;
            return string.Empty;
        }

        /// <summary>
        /// Accepts a JSON number or a numeric string parsed with the invariant culture, where '.'
        /// is the decimal point and ',' is read as a thousands separator, so "1,250.50" gives
        /// 1250.50. Missing, null or unparseable values return the default.
        /// </summary>
        private static decimal ExtraerDecimal(JsonElement args, string prop, decimal defecto)
        {
            if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty(prop, out var v))
            {
                if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var n)) return n;
                if (v.ValueKind == JsonValueKind.String && decimal.TryParse(v.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var ns)) return ns;
            }
            return defecto;
        }

        /// <summary>
        /// Integers are read directly. Fractional numbers or strings are truncated toward zero, so
        /// 3.9 gives 3, -2.7 gives -2 and "7.8" gives 7.
        /// </summary>
        private static int ExtraerEntero(JsonElement args, string prop, int defecto)
        {
            if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty(prop, out var v))
            {
                if (v.ValueKind == JsonValueKind.Number)
                {
                    if (v.TryGetInt32(out var n)) return n;
                    if (v.TryGetDecimal(out var nd)) return (int)Math.Truncate(nd);
                }
                if (v.ValueKind == JsonValueKind.String)
                {
                    string raw = (v.GetString() ?? string.Empty).Trim();
                    if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ni)) return ni;
                    if (decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var nd)) return (int)Math.Truncate(nd);
                }
            }
            return defecto;
        }

        /// <summary>
        /// Accepts JSON true or false and the strings "true" or "false" in any case. Anything else,
        /// such as 1 or "si", returns the default.
        /// </summary>
        private static bool ExtraerBool(JsonElement args, string prop, bool defecto)
        {
            if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty(prop, out var v))
            {
                if (v.ValueKind == JsonValueKind.True) return true;
                if (v.ValueKind == JsonValueKind.False) return false;
                if (v.ValueKind == JsonValueKind.String && bool.TryParse((v.GetString() ?? string.Empty).Trim(), out var b)) return b;
            }
            return defecto;
        }

        /// <summary>
        /// Maps case variants to the canonical spelling. Null, empty or unknown values all become
        /// PorcentajeSaldo.
        /// </summary>
        private static string NormalizarTipoInteres(string? raw)
        {
            if (string.Equals(raw?.Trim(), "PorcentajeOriginal", StringComparison.OrdinalIgnoreCase)) return "PorcentajeOriginal";
            if (string.Equals(raw?.Trim(), "MontoFijo", StringComparison.OrdinalIgnoreCase)) return "MontoFijo";
            return "PorcentajeSaldo";
        }

        /// <summary>
        /// Maps case variants to the canonical spelling. Null, empty or unknown values all become
        /// Unico.
        /// </summary>
        private static string NormalizarFrecuenciaInteres(string? raw)
        {
            if (string.Equals(raw?.Trim(), "Diario", StringComparison.OrdinalIgnoreCase)) return "Diario";
            if (string.Equals(raw?.Trim(), "Semanal", StringComparison.OrdinalIgnoreCase)) return "Semanal";
            if (string.Equals(raw?.Trim(), "Mensual", StringComparison.OrdinalIgnoreCase)) return "Mensual";
            return "Unico";
        }
    }
}
