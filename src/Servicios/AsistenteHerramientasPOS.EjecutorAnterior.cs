// Moved aside, out of the build: the assistant's tool executor as written against another
// version's types (Database.Instance, Herramienta, PromocionLocal, TurnoCaja, NotaLibreta,
// AsistenteWebScraper, Vistas.Modales.ConfirmacionAsistenteModal). This version runs the executor
// in AsistenteHerramientasPOS.Ejecutor.cs, on its own Datos classes. See README.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Punto_de_Venta.Modelos;
using Punto_de_Venta.Servicios;
using Punto_de_Venta.Vistas.Modales;

namespace Punto_de_Venta.Servicios;

public static partial class AsistenteHerramientasPOS
{
    /// <summary>
    /// Dispatches one tool call by exact name and returns an anonymous object for the caller to
    /// serialize back to the model. Failures come back as { error }, and both successes and owner
    /// cancellations come back as { resultado }. Every branch that writes data first shows
    /// ConfirmacionAsistenteModal with ShowDialog, which needs the WPF UI thread, so this method
    /// must be called on that thread.
    /// </summary>
    public static async Task<object> EjecutarHerramientaAsync(string nombre, JsonElement args, Window owner)
    {
        if (nombre == "consultar_stock_bajo")
        {
            // -1 marks "limite not given", and then each product's own minimum is used. A limit of
            // 0 is valid and selects the fixed-limit query.
            double limite = Herramienta.ObtenerNumero(args, "limite", -1);
            IReadOnlyList<Producto> productos = limite >= 0 ? await Database.Instance.ObtenerStockBajoAsync(limite) : await Database.Instance.ObtenerStockBajoIndividualAsync();

            if (productos.Count == 0)
            {
                return new { resultado = "No hay productos con stock bajo." };
            }

            return new
            {
                productos = productos.Select(p => new
                {
                    id = p.Id,
                    codigo = p.CodigoBarras ?? "",
                    nombre = p.Nombre,
                    categoria = p.Categoria ?? "",
                    precio = p.Precio,
                    stock = p.Stock
                }).ToList()
            };
        }

        if (nombre == "buscar_productos")
        {
            string consulta = Herramienta.ObtenerTexto(args, "consulta");
            IReadOnlyList<Producto> productos = await Database.Instance.BuscarProductosAsync(consulta);

            if (productos.Count == 0)
            {
                return new { resultado = "No se encontraron productos con ese criterio." };
            }

            return new
            {
                productos = productos.Select(p => new
                {
                    id = p.Id,
                    codigo = p.CodigoBarras ?? "",
                    nombre = p.Nombre,
                    categoria = p.Categoria ?? "",
                    costo = p.Costo,
                    precio = p.Precio,
                    stock = p.Stock,
                    esPorPeso = p.EsPorPeso,
                    pideCantidad = p.PideCantidad
                }).ToList()
            };
        }

        if (nombre == "consultar_resumen_ventas")
        {
            int dias = Herramienta.ObtenerEntero(args, "dias", 1);
            // The day count is clamped to 1..30. A request for 90 days returns 30, and 0 or a
            // negative number returns just today.
            dias = Math.Clamp(dias, 1, 30);

            var resumen = await Database.Instance.ObtenerResumenVentasAsync(dias);
            return resumen;
        }

        if (nombre == "consultar_deudores")
        {
            string busqueda = Herramienta.ObtenerTexto(args, "nombre");
            IReadOnlyList<Deudor> todos = await Database.Instance.ObtenerDeudoresAsync();
            
            // A blank name returns every debtor from ObtenerDeudoresAsync. A non-blank name
            // filters by case-insensitive substring.
            if (!string.IsNullOrWhiteSpace(busqueda))
            {
                todos = todos.Where(d => d.Nombre.Contains(busqueda, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            if (todos.Count == 0)
            {
                return new { resultado = "No se encontraron clientes con deudas." };
            }

            return new
            {
                deudores = todos.Select(d => new
                {
                    nombre = d.Nombre,
                    montoPendiente = d.Monto,
                    concepto = d.Concepto,
                    fecha = d.Fecha.ToString("yyyy-MM-dd HH:mm")
                }).ToList()
            };
        }

        if (nombre == "crear_producto")
        {
            string nombreProd = Herramienta.ObtenerTexto(args, "nombre");
            double precio = Herramienta.ObtenerNumero(args, "precio", 0);

            // A name and a price above 0 are required. Every other field has a default: cost 0,
            // stock 0, minimum stock 5, category "General".
            if (string.IsNullOrWhiteSpace(nombreProd) || precio <= 0)
            {
                return new { error = "El nombre es obligatorio y el precio debe ser mayor a 0." };
            }

            Producto p = new()
            {
                CodigoBarras = Herramienta.ObtenerTexto(args, "codigo"),
                Nombre = nombreProd,
                Categoria = Herramienta.ObtenerTextoOpcional(args, "categoria", "General") ?? "General",
                Costo = Herramienta.ObtenerNumero(args, "costo", 0),
                Precio = precio,
                Stock = Herramienta.ObtenerNumero(args, "stock", 0),
                StockMinimo = Herramienta.ObtenerNumero(args, "stockMinimo", 5),
                EsPorPeso = Herramienta.ObtenerBooleano(args, "esPorPeso", false),
                PideCantidad = Herramienta.ObtenerBooleano(args, "esPorPeso", false)
            };

            var confirmacion = new ConfirmacionAsistenteModal(
                "Confirmar Nuevo Producto",
                $"Se agregará el nuevo producto '{p.Nombre}' con precio de ${p.Precio.ToString("N2", CultureInfo.InvariantCulture)} al inventario.",
                "info",
                "Agregar producto",
                "Cancelar"
            );

            // ShowDialog returns bool? and only an explicit true counts as confirmation. Closing
            // the window counts as a cancel.
            if (confirmacion.ShowDialog() == true)
            {
                await Database.Instance.CrearProductoCompletoAsync(p);
                return new { resultado = $"¡Éxito! El producto '{p.Nombre}' se ha agregado exitosamente al inventario." };
            }
            return new { resultado = "Creación de producto cancelada por el dueño del negocio." };
        }

        if (nombre == "actualizar_producto")
        {
            int idUsuario = Herramienta.ObtenerEntero(args, "id", -1);
            string refUsuario = Herramienta.ObtenerTexto(args, "codigoOReferencia");

            Producto? prod = null;
            // A positive id takes precedence, and the reference is then ignored even if the id is
            // not found. Otherwise an exact barcode match is tried before the first hit of the
            // free-text search.
            if (idUsuario > 0)
            {
                prod = await Database.Instance.ObtenerProductoPorIdAsync(idUsuario);
            }
            else if (!string.IsNullOrWhiteSpace(refUsuario))
            {
                prod = await Database.Instance.BuscarProductoPorCodigoBarrasAsync(refUsuario);
                if (prod == null)
                {
                    var prods = await Database.Instance.BuscarProductosAsync(refUsuario);
                    prod = prods.FirstOrDefault();
                }
            }

            if (prod == null)
            {
                return new { error = "No se encontró ningún producto con ese ID o referencia." };
            }

            string? nuevoNombre = Herramienta.ObtenerTextoOpcional(args, "nuevoNombre");
            string? nuevoCodigo = Herramienta.ObtenerTextoOpcional(args, "nuevoCodigo");
            string? nuevaCategoria = Herramienta.ObtenerTextoOpcional(args, "nuevaCategoria");
            double? costo = Herramienta.ObtenerNumeroOpcional(args, "costo");
            double? precio = Herramienta.ObtenerNumeroOpcional(args, "precio");
            double? stockFijo = Herramienta.ObtenerNumeroOpcional(args, "stock");
            double? agregarStock = Herramienta.ObtenerNumeroOpcional(args, "agregarStock");
            double? stockMinimo = Herramienta.ObtenerNumeroOpcional(args, "stockMinimo");
            bool? esPorPeso = Herramienta.ObtenerBooleanoOpcional(args, "esPorPeso");
            bool? pideCantidad = Herramienta.ObtenerBooleanoOpcional(args, "pideCantidad");

            List<string> cambios = new();
            // Each change is applied to the fetched object as it is listed. The object is only
            // written by ActualizarProductoAsync after the owner confirms, so a cancel leaves
            // storage unchanged.
            if (nuevoNombre != null) { cambios.Add($"Nombre: {nuevoNombre}"); prod.Nombre = nuevoNombre; }
            if (nuevoCodigo != null) { cambios.Add($"Código de barras: {nuevoCodigo}"); prod.CodigoBarras = nuevoCodigo; }
            if (nuevaCategoria != null) { cambios.Add($"Categoría: {nuevaCategoria}"); prod.Categoria = nuevaCategoria; }
            if (costo != null) { cambios.Add($"Costo: ${costo.Value.ToString("N2", CultureInfo.InvariantCulture)}"); prod.Costo = costo.Value; }
            if (precio != null) { cambios.Add($"Precio: ${precio.Value.ToString("N2", CultureInfo.InvariantCulture)}"); prod.Precio = precio.Value; }
            // When stock and agregarStock are both given, the exact value is set first and the
            // delta is added on top. With stock 10 and agregarStock -3 the result is 7.
            if (stockFijo != null) { cambios.Add($"Stock fijo: {stockFijo.Value}"); prod.Stock = stockFijo.Value; }
            if (agregarStock != null) { cambios.Add($"Ajuste de stock: {(agregarStock.Value >= 0 ? "+" : "")}{agregarStock.Value}"); prod.Stock += agregarStock.Value; }
            if (stockMinimo != null) { cambios.Add($"Stock mínimo: {stockMinimo.Value}"); prod.StockMinimo = stockMinimo.Value; }
            if (esPorPeso != null) { cambios.Add($"Venta por peso/granel: {(esPorPeso.Value ? "Sí" : "No")}"); prod.EsPorPeso = esPorPeso.Value; }
            if (pideCantidad != null) { cambios.Add($"Pide cantidad al cobrar: {(pideCantidad.Value ? "Sí" : "No")}"); prod.PideCantidad = pideCantidad.Value; }

            if (cambios.Count == 0)
            {
                return new { resultado = "No se especificaron datos nuevos para actualizar." };
            }

            var confirmacion = new ConfirmacionAsistenteModal(
                "Confirmar Actualización de Producto",
                $"Se actualizarán los datos del producto [{prod.Nombre}] con los siguientes cambios:\n• " + string.Join("\n• ", cambios),
                "info",
                "Guardar cambios",
                "Cancelar"
            );

            if (confirmacion.ShowDialog() == true)
            {
                await Database.Instance.ActualizarProductoAsync(prod);
                return new { resultado = $"¡Éxito! Los cambios en el producto '{prod.Nombre}' se han guardado correctamente." };
            }
            return new { resultado = "Actualización de producto cancelada por el dueño del negocio." };
        }

        if (nombre == "ajustar_precios_categoria")
        {
            string categoriaUsuario = Herramienta.ObtenerTexto(args, "categoria");
            double? porcentaje = Herramienta.ObtenerNumeroOpcional(args, "porcentaje");
            double? montoFijo = Herramienta.ObtenerNumeroOpcional(args, "montoFijo");

            if (string.IsNullOrWhiteSpace(categoriaUsuario))
            {
                return new { error = "Debes indicar el nombre de la categoría." };
            }

            // Exactly one of porcentaje and montoFijo must be present. Both absent and both
            // present are each rejected before any dialog.
            if (porcentaje == null && montoFijo == null)
            {
                return new { error = "Debes indicar un porcentaje o un monto fijo en pesos." };
            }

            if (porcentaje != null && montoFijo != null)
            {
                return new { error = "Proporciona solo porcentaje o solo monto fijo, no ambos a la vez." };
            }

            string descripcion = porcentaje != null
                ? $"{(porcentaje.Value >= 0 ? "Aumentar" : "Descontar")} {Math.Abs(porcentaje.Value).ToString("N2", CultureInfo.InvariantCulture)}% en los precios de la categoría '{categoriaUsuario}'"
                : $"{(montoFijo!.Value >= 0 ? "Sumar" : "Restar")} ${Math.Abs(montoFijo.Value).ToString("N2", CultureInfo.InvariantCulture)} fijo en los precios de la categoría '{categoriaUsuario}'";

            var confirmacion = new ConfirmacionAsistenteModal(
                "Confirmar Cambio de Precios por Categoría",
                $"¿Deseas proceder a {descripcion.ToLowerInvariant()}?\nEsta acción afectará a todos los productos activos de esa categoría.",
                "info",
                "Proceder",
                "Cancelar"
            );

            if (confirmacion.ShowDialog() == true)
            {
                int afectados;
                if (porcentaje != null)
                {
                    // A cut of -100 percent or more is rejected because it would take every price
                    // to zero or below. A cut of -10 percent on a price of 20 gives 18. This check
                    // runs after the dialog, and nothing is applied when it fails.
                    if (porcentaje.Value <= -100)
                    {
                        return new { error = "El decremento no puede ser del 100% o mayor, ya que el precio resultante sería cero o menor." };
                    }
                    afectados = await Database.Instance.AjustarPreciosPorCategoriaAsync(categoriaUsuario, porcentaje.Value, 0);
                }
                else
                {
                    // For a negative fixed amount, the threshold passed is raised by the amount
                    // removed. Subtracting 1.5 sends the default plus 1.5, and adding a positive
                    // amount sends the default unchanged.
                    double precioMinimo = Database.Instance.PrecioMinimooPredeterminado;
                    if (montoFijo!.Value < 0)
                    {
                        precioMinimo = Database.Instance.PrecioMinimooPredeterminado + Math.Abs(montoFijo.Value);
                    }
                    afectados = await Database.Instance.AjustarPreciosFijosPorCategoriaAsync(categoriaUsuario, montoFijo.Value, precioMinimo);
                }

                return new { resultado = $"¡Éxito! Se actualizaron los precios de {afectados} productos de la categoría '{categoriaUsuario}'." };
            }
            return new { resultado = "Cambio de precios por categoría cancelado por el dueño del negocio." };
        }

        if (nombre == "eliminar_producto")
        {
            int idUsuario = Herramienta.ObtenerEntero(args, "id", -1);
            string refUsuario = Herramienta.ObtenerTexto(args, "codigoONombre");

            Producto? prod = null;
            if (idUsuario > 0)
            {
                prod = await Database.Instance.ObtenerProductoPorIdAsync(idUsuario);
            }
            else if (!string.IsNullOrWhiteSpace(refUsuario))
            {
                prod = await Database.Instance.BuscarProductoPorCodigoBarrasAsync(refUsuario);
                if (prod == null)
                {
                    var prods = await Database.Instance.BuscarProductosAsync(refUsuario);
                    prod = prods.FirstOrDefault();
                }
            }

            if (prod == null)
            {
                return new { error = "No se encontró el producto a eliminar." };
            }

            var confirmacion = new ConfirmacionAsistenteModal(
                "Confirmar Eliminación de Producto",
                $"¿Estás seguro de eliminar el producto '{prod.Nombre}' del inventario de la tienda?",
                "info",
                "Sí, eliminar",
                "Cancelar"
            );

            if (confirmacion.ShowDialog() == true)
            {
                await Database.Instance.EliminarProductoAsync(prod.Id);
                return new { resultado = $"¡Éxito! El producto '{prod.Nombre}' se eliminó del inventario." };
            }
            return new { resultado = "Eliminación de producto cancelada por el dueño." };
        }

        if (nombre == "crear_deudor")
        {
            string nombreCliente = Herramienta.ObtenerTexto(args, "nombre");
            double monto = Herramienta.ObtenerNumero(args, "monto", 0);
            string concepto = Herramienta.ObtenerTexto(args, "concepto");
            string? telefono = Herramienta.ObtenerTextoOpcional(args, "telefono");
            bool tieneInteres = Herramienta.ObtenerBooleano(args, "tieneInteres", false);
            double interesMonto = Herramienta.ObtenerNumero(args, "interesMonto", 0);
            string tipoInteres = Herramienta.ObtenerTextoOpcional(args, "tipoInteres", "PorcentajeSaldo") ?? "PorcentajeSaldo";
            string frecuenciaInteres = Herramienta.ObtenerTextoOpcional(args, "frecuenciaInteres", "Unico") ?? "Unico";

            if (string.IsNullOrWhiteSpace(nombreCliente) || monto <= 0)
            {
                return new { error = "El nombre del cliente es requerido y el monto debe ser mayor a 0." };
            }

            var confirmacion = new ConfirmacionAsistenteModal(
                "Confirmar Préstamo o Fiado",
                $"Se registrará un préstamo o monto pendiente de ${monto.ToString("N2", CultureInfo.InvariantCulture)} a nombre de '{nombreCliente}'.\nConcepto: {concepto}",
                "info",
                "Registrar fiado",
                "Cancelar"
            );

            if (confirmacion.ShowDialog() == true)
            {
                // The existing-account lookup runs only after the owner confirms. It matches the
                // full name exactly, ignoring case, so "Juan" and "juan" share one account but
                // "Juan P" opens a new one.
                var deudores = await Database.Instance.ObtenerDeudoresAsync();
                var existente = deudores.FirstOrDefault(d => d.Nombre.Equals(nombreCliente, StringComparison.OrdinalIgnoreCase));
                
                if (existente != null)
                {
                    // The double is converted to decimal once and added to both the pending
                    // balance and the original total. Adding 50 to an account at 120/200 gives
                    // 170/250. A double beyond decimal's range makes the cast throw
                    // OverflowException.
                    decimal m = (decimal)monto;
                    existente.Monto += m;
                    existente.MontoOriginal += m;
                    // The new concept is appended after "; ", so an account built from two fiados
                    // reads "first; second". An empty concepto still appends the separator.
                    existente.Concepto += "; " + concepto;
                    // The phone is overwritten only when one was given. The interest settings in
                    // the request apply only to a newly created debtor and never to an existing
                    // account.
                    if (telefono != null)
                    {
                        existente.Telefono = telefono;
                    }
                    await Database.Instance.ActualizarDeudorAsync(existente);
                    return new { resultado = $"¡Éxito! Se ha sumado el fiado de ${monto.ToString("N2", CultureInfo.InvariantCulture)} a la cuenta pendiente existente de '{nombreCliente}'." };
                }
                else
                {
                    Deudor d = new()
                    {
                        Nombre = nombreCliente,
                        Monto = (decimal)monto,
                        MontoOriginal = (decimal)monto,
                        Concepto = concepto,
                        Telefono = telefono,
                        TieneInteres = tieneInteres,
                        InteresMonto = (decimal)interesMonto,
                        TipoInteres = tipoInteres,
                        FrecuenciaInteres = frecuenciaInteres
                    };

                    await Database.Instance.CrearDeudorCompletoAsync(d);
                    return new { resultado = $"¡Éxito! Se ha registrado un préstamo/fiado nuevo a favor de '{nombreCliente}' por ${monto.ToString("N2", CultureInfo.InvariantCulture)}." };
                }
            }
            return new { resultado = "Registro de fiado/préstamo cancelado por el dueño del negocio." };
        }

        if (nombre == "actualizar_deudor")
        {
            int idUsuario = Herramienta.ObtenerEntero(args, "id", -1);
            string refUsuario = Herramienta.ObtenerTexto(args, "nombreOTelefono");

            var deudores = await Database.Instance.ObtenerDeudoresAsync();
            Deudor? deudor = null;

            if (idUsuario > 0)
            {
                deudor = deudores.FirstOrDefault(d => d.Id == idUsuario);
            }
            else if (!string.IsNullOrWhiteSpace(refUsuario))
            {
                // Name matching is a case-insensitive substring, and the phone is matched with
                // plain ordinal Contains. The first debtor in list order wins, so a short
                // reference such as "Ana" can pick any debtor whose name contains it.
                deudor = deudores.FirstOrDefault(d =>
                    d.Nombre.Contains(refUsuario, StringComparison.OrdinalIgnoreCase) ||
                    (d.Telefono != null && d.Telefono.Contains(refUsuario)));
            }

            if (deudor == null)
            {
                return new { error = "No se encontró ningún cliente deudor con esos datos." };
            }

            string? nuevoNombre = Herramienta.ObtenerTextoOpcional(args, "nuevoNombre");
            string? nuevoTelefono = Herramienta.ObtenerTextoOpcional(args, "nuevoTelefono");
            string? nuevoConcepto = Herramienta.ObtenerTextoOpcional(args, "nuevoConcepto");
            double? nuevoMontoOriginal = Herramienta.ObtenerNumeroOpcional(args, "nuevoMontoOriginal");
            bool? tieneInteres = Herramienta.ObtenerBooleanoOpcional(args, "tieneInteres");
            double? interesMonto = Herramienta.ObtenerNumeroOpcional(args, "interesMonto");
            string? tipoInteres = Herramienta.ObtenerTextoOpcional(args, "tipoInteres");
            string? frecuenciaInteres = Herramienta.ObtenerTextoOpcional(args, "frecuenciaInteres");

            List<string> cambios = new();
            if (nuevoNombre != null) { cambios.Add($"Nombre: {nuevoNombre}"); deudor.Nombre = nuevoNombre; }
            if (nuevoTelefono != null) { cambios.Add($"Teléfono: {nuevoTelefono}"); deudor.Telefono = nuevoTelefono; }
            if (nuevoConcepto != null) { cambios.Add($"Concepto: {nuevoConcepto}"); deudor.Concepto = nuevoConcepto; }
            if (nuevoMontoOriginal != null)
            {
                cambios.Add($"Monto original: ${nuevoMontoOriginal.Value.ToString("N2", CultureInfo.InvariantCulture)}");
                // Only the original total changes here. The pending balance Monto is left as is,
                // so a new original does not recalculate what is owed.
                deudor.MontoOriginal = (decimal)nuevoMontoOriginal.Value;
            }
            if (tieneInteres != null) { cambios.Add($"Cobrar intereses: {(tieneInteres.Value ? "Sí" : "No")}"); deudor.TieneInteres = tieneInteres.Value; }
            if (interesMonto != null) { cambios.Add($"Monto de interés: {interesMonto.Value}"); deudor.InteresMonto = (decimal)interesMonto.Value; }
            if (tipoInteres != null) { cambios.Add($"Tipo de interés: {tipoInteres}"); deudor.TipoInteres = tipoInteres; }
            if (frecuenciaInteres != null) { cambios.Add($"Frecuencia de intereses: {frecuenciaInteres}"); deudor.FrecuenciaInteres = frecuenciaInteres; }

            if (cambios.Count == 0)
            {
                return new { resultado = "No se especificaron datos nuevos para actualizar." };
            }

            var confirmacion = new ConfirmacionAsistenteModal(
                "Confirmar Actualización de Deudor",
                $"Se actualizarán los datos del cliente deudor de [{deudor.Nombre}] con los siguientes cambios:\n• " + string.Join("\n• ", cambios),
                "info",
                "Guardar cambios",
                "Cancelar"
            );

            if (confirmacion.ShowDialog() == true)
            {
                await Database.Instance.ActualizarDeudorAsync(deudor);
                return new { resultado = $"¡Éxito! Los datos del cliente '{deudor.Nombre}' se han actualizado correctamente." };
            }
            return new { resultado = "Actualización de cliente deudor cancelada por el dueño del negocio." };
        }

        if (nombre == "registrar_abono_deudor")
        {
            int idUsuario = Herramienta.ObtenerEntero(args, "id", -1);
            string refUsuario = Herramienta.ObtenerTexto(args, "nombreOTelefono");
            double monto = Herramienta.ObtenerNumero(args, "monto", 0);
            // The method defaults to Efectivo, so omitting it triggers the open-shift requirement
            // above.
            string metodoPago = Herramienta.ObtenerTextoOpcional(args, "metodoPago", "Efectivo") ?? "Efectivo";

            if (monto <= 0)
            {
                return new { error = "El monto del abono debe ser mayor a 0." };
            }

            var activo = await Database.Instance.ObtenerTurnoActivoAsync();
            // Only cash payments require an open shift. Tarjeta and Transferencia go through
            // without one. The shift check runs before the debtor lookup, so an unknown debtor
            // paying cash with no shift gets the shift error first.
            if (metodoPago.Equals("Efectivo", StringComparison.OrdinalIgnoreCase) && activo == null)
            {
                return new { error = "Aviso: No hay turno de caja abierto. Se requiere caja abierta para registrar pagos en efectivo." };
            }

            var deudores = await Database.Instance.ObtenerDeudoresAsync();
            Deudor? deudor = null;

            if (idUsuario > 0)
            {
                deudor = deudores.FirstOrDefault(d => d.Id == idUsuario);
            }
            else if (!string.IsNullOrWhiteSpace(refUsuario))
            {
                deudor = deudores.FirstOrDefault(d =>
                    d.Nombre.Contains(refUsuario, StringComparison.OrdinalIgnoreCase) ||
                    (d.Telefono != null && d.Telefono.Contains(refUsuario)));
            }

            if (deudor == null)
            {
                return new { error = "No se encontró ningún cliente deudor con esos datos." };
            }

            // The cast to decimal lets the payment be compared with the stored decimal balance.
            // Paying exactly the balance is allowed and settles the debt, while anything above it
            // is rejected.
            if ((decimal)monto > deudor.Monto)
            {
                return new { error = $"El abono de ${monto.ToString("N2", CultureInfo.InvariantCulture)} excede el monto pendiente de '{deudor.Nombre}' (${deudor.Monto.ToString("N2", CultureInfo.InvariantCulture)})." };
            }

            var confirmacion = new ConfirmacionAsistenteModal(
                "Confirmar Abono de Deudor",
                $"Se registrará un abono de ${monto.ToString("N2", CultureInfo.InvariantCulture)} (método: {metodoPago}) a la deuda pendiente de ${deudor.Monto.ToString("N2", CultureInfo.InvariantCulture)} de [{deudor.Nombre}].",
                "info",
                "Registrar abono",
                "Cancelar"
            );

            if (confirmacion.ShowDialog() == true)
            {
                await Database.Instance.RegistrarAbonoAsync(deudor.Id, (decimal)monto, metodoPago);
                return new { resultado = $"¡Éxito! Se registró el abono de ${monto.ToString("N2", CultureInfo.InvariantCulture)} a la deuda de '{deudor.Nombre}' exitosamente." };
            }
            return new { resultado = "Registro de abono cancelado por el dueño del negocio." };
        }

        if (nombre == "eliminar_deudor")
        {
            int idUsuario = Herramienta.ObtenerEntero(args, "id", -1);
            string refUsuario = Herramienta.ObtenerTexto(args, "nombreOTelefono");

            var deudores = await Database.Instance.ObtenerDeudoresAsync();
            Deudor? deudor = null;

            if (idUsuario > 0)
            {
                deudor = deudores.FirstOrDefault(d => d.Id == idUsuario);
            }
            else if (!string.IsNullOrWhiteSpace(refUsuario))
            {
                deudor = deudores.FirstOrDefault(d =>
                    d.Nombre.Contains(refUsuario, StringComparison.OrdinalIgnoreCase) ||
                    (d.Telefono != null && d.Telefono.Contains(refUsuario)));
            }

            if (deudor == null)
            {
                return new { error = "No se encontró ningún cliente deudor con esos datos." };
            }

            var confirmacion = new ConfirmacionAsistenteModal(
                "Confirmar Eliminación de Deudor",
                $"¿Estás seguro de eliminar al cliente '{deudor.Nombre}' y su registro de préstamos/fiados de forma permanente?",
                "info",
                "Sí, eliminar",
                "Cancelar"
            );

            if (confirmacion.ShowDialog() == true)
            {
                await Database.Instance.EliminarDeudorAsync(deudor.Id);
                return new { resultado = $"¡Éxito! El cliente '{deudor.Nombre}' y sus datos se eliminaron del sistema." };
            }
            return new { resultado = "Eliminación de cliente deudor cancelada por el dueño." };
        }

        if (nombre == "consultar_promociones")
        {
            string busqueda = Herramienta.ObtenerTexto(args, "busqueda");
            bool soloActivas = Herramienta.ObtenerBooleano(args, "soloActivas", false);

            var promos = await Database.Instance.ObtenerPromocionesLocalesAsync();

            // The active-now filter runs before the text filter. The text matches either the name
            // or the Etiqueta, ignoring case.
            if (soloActivas)
            {
                promos = promos.Where(p => p.EsActivaAhora).ToList();
            }

            if (!string.IsNullOrWhiteSpace(busqueda))
            {
                promos = promos.Where(p =>
                    p.Nombre.Contains(busqueda, StringComparison.OrdinalIgnoreCase) ||
                    p.Etiqueta.Contains(busqueda, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            if (promos.Count == 0)
            {
                return new { resultado = "No se encontraron promociones con esos filtros." };
            }

            return new
            {
                promociones = promos.Select(p => new
                {
                    id = p.Id,
                    nombre = p.Nombre,
                    etiqueta = p.Etiqueta,
                    tipo = p.TipoPromocion.ToString(),
                    activa = p.EsActivaAhora,
                    tipoProducto = p.AplicaATipoProducto.ToString(),
                    valor = p.Valor,
                    condicion = p.CondicionCantidad
                }).ToList()
            };
        }

        if (nombre == "crear_promocion")
        {
            string nombreP = Herramienta.ObtenerTexto(args, "nombre");
            string tipoStr = Herramienta.ObtenerTexto(args, "tipo");

            // Enum.TryParse with ignoreCase true accepts "combo" or "COMBO". Numeric strings also
            // parse, since Enum.TryParse accepts digits.
            if (!Enum.TryParse<TipoPromocion>(tipoStr, true, out var tipoPromo))
            {
                return new { error = "El tipo de promoción debe ser exactamente: Volumen, Mayoreo, Combo o PorcentajeSegundo." };
            }

            int prodId = Herramienta.ObtenerEntero(args, "productoId", -1);
            string prodRef = Herramienta.ObtenerTexto(args, "productoReferencia");

            Producto? prod = null;
            if (prodId > 0)
            {
                prod = await Database.Instance.ObtenerProductoPorIdAsync(prodId);
            }
            else if (!string.IsNullOrWhiteSpace(prodRef))
            {
                prod = await Database.Instance.BuscarProductoPorCodigoBarrasAsync(prodRef);
                if (prod == null)
                {
                    var prds = await Database.Instance.BuscarProductosAsync(prodRef);
                    prod = prds.FirstOrDefault();
                }
            }

            if (prod == null)
            {
                return new { error = "No se encontró el producto principal de la promoción." };
            }

            // The required quantity is never below 2, whatever the type. It defaults to 2 when
            // missing, and a value of 1 or 0 becomes 2.
            int canReq = Math.Max(2, Herramienta.ObtenerEntero(args, "cantidadRequerida", 2));
            int promoId = 0;

            List<string> detallesPromo = new()
            {
                $"Nombre: {nombreP}",
                $"Tipo: {tipoPromo}",
                $"Producto principal: [{prod.CodigoBarras}] {prod.Nombre}"
            };

            // All three price inputs are read up front with default 0. Only the one that matches
            // the parsed type is validated and saved.
            double precioProm = Herramienta.ObtenerNumero(args, "precioPromocional", 0);
            double precioCombo = Herramienta.ObtenerNumero(args, "precioCombo", 0);
            double descPorcentaje = Herramienta.ObtenerNumero(args, "descuentoPorcentaje", 0);

            if (tipoPromo == TipoPromocion.Combo)
            {
                int prod2Id = Herramienta.ObtenerEntero(args, "productoSecundarioId", -1);
                string prod2Ref = Herramienta.ObtenerTexto(args, "productoSecundarioReferencia");
                Producto? prod2 = null;

                if (prod2Id > 0)
                {
                    prod2 = await Database.Instance.ObtenerProductoPorIdAsync(prod2Id);
                }
                else if (!string.IsNullOrWhiteSpace(prod2Ref))
                {
                    prod2 = await Database.Instance.BuscarProductoPorCodigoBarrasAsync(prod2Ref);
                    if (prod2 == null)
                    {
                        var prds2 = await Database.Instance.BuscarProductosAsync(prod2Ref);
                        prod2 = prds2.FirstOrDefault();
                    }
                }

                if (prod2 == null)
                {
                    return new { error = "No se encontró el segundo producto del combo." };
                }

                detallesPromo.Add($"Segundo producto: [{prod2.CodigoBarras}] {prod2.Nombre}");
                detallesPromo.Add($"Precio total combo: ${precioCombo.ToString("N2", CultureInfo.InvariantCulture)}");

                var confirmCombo = new ConfirmacionAsistenteModal(
                    "Confirmar Creación de Promoción",
                    $"Se creará la siguiente promoción:\n• " + string.Join("\n• ", detallesPromo),
                    "info",
                    "Crear promoción",
                    "Cancelar"
                );

                if (confirmCombo.ShowDialog() == true)
                {
                    // Combo saves the combo total in the value slot and the second product's Id in
                    // its own slot, with 0 in the slot the other types fill with the principal
                    // product.
                    promoId = await Database.Instance.GuardarPromocionLocalAsync(0, nombreP, tipoPromo, true, prod.Id, 0, prod2.Id, 0, precioCombo, 0);
                    return new { resultado = $"¡Éxito! Se creó la promoción '{nombreP}' correctamente.", promocionId = promoId };
                }
                return new { resultado = "Creación de promoción cancelada por el dueño del negocio." };
            }
            else if (tipoPromo == TipoPromocion.PorcentajeSegundo)
            {
                if (descPorcentaje <= 0 || descPorcentaje > 100)
                {
                    return new { error = "El porcentaje de descuento debe ser mayor a 0 y no mayor a 100." };
                }

                detallesPromo.Add($"Unidad a: {canReq}");
                detallesPromo.Add($"Descuento de: {descPorcentaje}%");

                var confirmPorc = new ConfirmacionAsistenteModal(
                    "Confirmar Creación de Promoción",
                    $"Se creará la siguiente promoción:\n• " + string.Join("\n• ", detallesPromo),
                    "info",
                    "Crear promoción",
                    "Cancelar"
                );

                if (confirmPorc.ShowDialog() == true)
                {
                    // PorcentajeSegundo reuses the principal product for both product slots and
                    // stores the discount percent in the value slot.
                    promoId = await Database.Instance.GuardarPromocionLocalAsync(0, nombreP, tipoPromo, true, prod.Id, prod.Id, 0, canReq, descPorcentaje, 0);
                    return new { resultado = $"¡Éxito! Se creó la promoción '{nombreP}' correctamente.", promocionId = promoId };
                }
                return new { resultado = "Creación de promoción cancelada por el dueño del negocio." };
            }
            else
            {
                if (precioProm <= 0)
                {
                    return new { error = "El precio promocional debe ser mayor a 0." };
                }

                detallesPromo.Add($"Unidades requeridas: {canReq}");
                detallesPromo.Add($"Precio especial: ${precioProm.ToString("N2", CultureInfo.InvariantCulture)}");

                var confirmVolumen = new ConfirmacionAsistenteModal(
                    "Confirmar Creación de Promoción",
                    $"Se creará la siguiente promoción:\n• " + string.Join("\n• ", detallesPromo),
                    "info",
                    "Crear promoción",
                    "Cancelar"
                );

                if (confirmVolumen.ShowDialog() == true)
                {
                    promoId = await Database.Instance.GuardarPromocionLocalAsync(0, nombreP, tipoPromo, true, prod.Id, prod.Id, 0, canReq, precioProm, 0);
                    return new { resultado = $"¡Éxito! Se creó la promoción '{nombreP}' correctamente.", promocionId = promoId };
                }
                return new { resultado = "Creación de promoción cancelada por el dueño del negocio." };
            }
        }

        if (nombre == "actualizar_promocion")
        {
            int promoId = Herramienta.ObtenerEntero(args, "id", -1);
            string nombrePromRef = Herramienta.ObtenerTexto(args, "nombreOReferencia");

            var promos = await Database.Instance.ObtenerPromocionesLocalesAsync();
            PromocionLocal? promo = null;

            if (promoId > 0)
            {
                promo = promos.FirstOrDefault(p => p.Id == promoId);
            }
            else if (!string.IsNullOrWhiteSpace(nombrePromRef))
            {
                // Lookup by name is a case-insensitive substring, and the first promotion in list
                // order wins.
                promo = promos.FirstOrDefault(p => p.Nombre.Contains(nombrePromRef, StringComparison.OrdinalIgnoreCase));
            }

            if (promo == null)
            {
                return new { error = "No se encontró la promoción a actualizar." };
            }

            string? nuevoNombre = Herramienta.ObtenerTextoOpcional(args, "nuevoNombre");
            bool? activa = Herramienta.ObtenerBooleanoOpcional(args, "activa");
            string? tipoStr = Herramienta.ObtenerTextoOpcional(args, "tipo");

            int pId1 = Herramienta.ObtenerEntero(args, "productoId", -1);
            string pRef1 = Herramienta.ObtenerTexto(args, "productoReferencia");

            int? cantidadReq = null;
            // cantidadRequerida is read straight from the JSON with TryGetInt32, so a fractional
            // value such as 2.5 fails to parse and is treated as not given. It is not rounded. Any
            // integer below 2 is raised to 2.
            if (args.TryGetProperty("cantidadRequerida", out JsonElement qReqEl) && qReqEl.TryGetInt32(out int qReqVal))
            {
                cantidadReq = Math.Max(2, qReqVal);
            }

            double? precioProm = Herramienta.ObtenerNumeroOpcional(args, "precioPromocional");
            double? precioCombo = Herramienta.ObtenerNumeroOpcional(args, "precioCombo");
            double? descPorcentaje = Herramienta.ObtenerNumeroOpcional(args, "descuentoPorcentaje");

            int pId2 = Herramienta.ObtenerEntero(args, "productoSecundarioId", -1);
            string pRef2 = Herramienta.ObtenerTexto(args, "productoSecundarioReferencia");

            DateTime? fInicio = Herramienta.ObtenerFechaOpcional(args, "fechaInicio");
            DateTime? fFin = Herramienta.ObtenerFechaOpcional(args, "fechaFin");
            bool quitarVigencia = Herramienta.ObtenerBooleano(args, "quitarVigencia", false);

            List<string> cambios = new();

            // Nombre
            string pNombre = nuevoNombre ?? promo.Nombre;
            if (nuevoNombre != null && nuevoNombre != promo.Nombre)
            {
                cambios.Add($"Nombre: [{promo.Nombre}] -> [{nuevoNombre}]");
            }

            // Tipo
            TipoPromocion pTipo = promo.TipoPromocion;
            if (tipoStr != null)
            {
                if (!Enum.TryParse<TipoPromocion>(tipoStr, true, out pTipo))
                {
                    return new { error = "El tipo a editar debe ser Volumen, Mayoreo, Combo o PorcentajeSegundo." };
                }
                if (pTipo != promo.TipoPromocion)
                {
                    cambios.Add($"Tipo: {promo.TipoPromocion} -> {pTipo}");
                }
            }

            // Activa
            bool pActiva = activa ?? promo.Activa;
            if (activa != null && activa.Value != promo.Activa)
            {
                cambios.Add($"Estado activa: {(promo.Activa ? "Sí" : "No")} -> {(activa.Value ? "Sí" : "No")}");
            }

            // Producto principal
            Producto? pPrincipal = await DeterminarProductoAsync(pId1, pRef1, promo.ProductoId, promo.Producto);
            // DeterminarProductoAsync falls back to the current product when no id or reference is
            // given. This error therefore only fires when the caller named a product that could
            // not be found.
            if (pId1 > 0 || !string.IsNullOrWhiteSpace(pRef1))
            {
                if (pPrincipal == null)
                {
                    return new { error = "No se encontró el nuevo producto principal indicado." };
                }
                if (pPrincipal.Id != promo.ProductoId)
                {
                    cambios.Add($"Producto principal: [{promo.Producto?.CodigoBarras}] {promo.Producto?.Nombre} -> [{pPrincipal.CodigoBarras}] {pPrincipal.Nombre}");
                }
            }

            // Segundo producto (para Combo)
            int pSecId = promo.ProductoSecundarioId;
            Producto? pSec = promo.ProductoSecundario;
            // The second product is resolved again when a new one is named, or when the type has
            // just become Combo. A promotion that was already a Combo keeps its stored second
            // product untouched if none is given.
            if (pTipo == TipoPromocion.Combo && (pId2 > 0 || !string.IsNullOrWhiteSpace(pRef2) || pTipo != promo.TipoPromocion))
            {
                // Switching to Combo with no second product named and none stored is rejected. A
                // Combo must always end up with two products.
                if (pId2 <= 0 && string.IsNullOrWhiteSpace(pRef2) && pSec == null)
                {
                    return new { error = "Para una promoción tipo Combo es obligatorio indicar el segundo producto." };
                }

                Producto? cand = null;
                if (pId2 > 0)
                {
                    cand = await Database.Instance.ObtenerProductoPorIdAsync(pId2);
                }
                else if (!string.IsNullOrWhiteSpace(pRef2))
                {
                    cand = await Database.Instance.BuscarProductoPorCodigoBarrasAsync(pRef2);
                    if (cand == null)
                    {
                        var prds2 = await Database.Instance.BuscarProductosAsync(pRef2);
                        cand = prds2.FirstOrDefault();
                    }
                }
                else if (pSec != null)
                {
                    // When nothing new was named, the stored second product is reloaded by Id. A
                    // product deleted since then yields null, and the edit fails below.
                    cand = await Database.Instance.ObtenerProductoPorIdAsync(pSec.Id);
                }

                if (cand == null)
                {
                    return new { error = "No se encontró el segundo producto indicado." };
                }

                if (cand.Id != pSecId)
                {
                    cambios.Add($"Producto secundario: [{pSec?.CodigoBarras}] {pSec?.Nombre} -> [{cand.CodigoBarras}] {cand.Nombre}");
                    pSecId = cand.Id;
                    pSec = cand;
                }
            }
            else if (pTipo != TipoPromocion.Combo)
            {
                // Leaving Combo clears the second product, so a non-Combo promotion is never saved
                // with a leftover secondary Id.
                pSecId = 0;
                pSec = null;
            }

            // Cantidad Requerida
            int pCantidadReq = cantidadReq ?? promo.CantidadRequerida;
            if (cantidadReq != null && cantidadReq.Value != promo.CantidadRequerida)
            {
                cambios.Add($"Unidades requeridas: {promo.CantidadRequerida} -> {cantidadReq.Value}");
            }

            // Valores de precio o descuento
            double pPrecioProm = promo.PrecioTotalPreferente;
            // Both price candidates start from the same stored field, PrecioTotalPreferente,
            // because only one of them is ever saved, chosen by type. The discount lives in its
            // own field, PorcentajeDescuentoSegundo.
            double pPrecioCombo = promo.PrecioTotalPreferente;
            double pDesc = (double)promo.PorcentajeDescuentoSegundo;

            if (pTipo == TipoPromocion.PorcentajeSegundo)
            {
                double dp = descPorcentaje ?? pDesc;
                // If the type switches to PorcentajeSegundo and no new percent is given, the
                // stored discount is used. A stored 0 then fails this range check, so the caller
                // must send descuentoPorcentaje along with the type change.
                if (dp <= 0 || dp > 100)
                {
                    return new { error = "El descuento debe ser mayor a 0 y menor o igual a 100." };
                }
                pDesc = dp;
                if (descPorcentaje != null && descPorcentaje.Value != (double)promo.PorcentajeDescuentoSegundo)
                {
                    cambios.Add($"Descuento: {promo.PorcentajeDescuentoSegundo}% -> {pDesc}%");
                }
            }
            else if (pTipo == TipoPromocion.Combo)
            {
                double pc = precioCombo ?? pPrecioCombo;
                if (pc <= 0)
                {
                    return new { error = "El precio total del combo debe ser mayor a 0." };
                }
                pPrecioCombo = pc;
                if (precioCombo != null && precioCombo.Value != promo.PrecioTotalPreferente)
                {
                    cambios.Add($"Precio total combo: ${promo.PrecioTotalPreferente.ToString("N2", CultureInfo.InvariantCulture)} -> ${pc.ToString("N2", CultureInfo.InvariantCulture)}");
                }
            }
            else
            {
                double pp = precioProm ?? pPrecioProm;
                if (pp <= 0)
                {
                    return new { error = "El precio promocional debe ser mayor a 0." };
                }
                pPrecioProm = pp;
                if (precioProm != null && precioProm.Value != promo.PrecioTotalPreferente)
                {
                    cambios.Add($"Precio promocional: ${promo.PrecioTotalPreferente.ToString("N2", CultureInfo.InvariantCulture)} -> ${pp.ToString("N2", CultureInfo.InvariantCulture)}");
                }
            }

            // Fechas
            DateTime? pFInicio = promo.FechaInicio;
            DateTime? pFFin = promo.FechaFin;
            if (quitarVigencia)
            {
                if (promo.FechaInicio != null || promo.FechaFin != null)
                {
                    cambios.Add("Vigencia: se removió (ahora siempre activa)");
                }
                pFInicio = null;
                pFFin = null;
            }
            else
            {
                if (fInicio != null)
                {
                    DateTime curInicio = fInicio.Value;
                    // A start date with no time stays at midnight of that day, the opposite end of
                    // the range from the end-date rule below.
                    if (curInicio.TimeOfDay == TimeSpan.Zero)
                    {
                        curInicio = curInicio.Date;
                    }
                    if (promo.FechaInicio != curInicio)
                    {
                        cambios.Add($"Inicio: {promo.FechaInicio?.ToString("yyyy-MM-dd") ?? "nada"} -> {curInicio.ToString("yyyy-MM-dd")}");
                        pFInicio = curInicio;
                    }
                }
                if (fFin != null)
                {
                    DateTime curFin = fFin.Value;
                    if (curFin.TimeOfDay == TimeSpan.Zero)
                    {
                        // A bare yyyy-MM-dd end date parses to midnight, so it is moved to
                        // 23:59:59 of that same day and the whole last day counts. A date given
                        // with a time of day is kept as is.
                        curFin = curFin.Date.AddDays(1).AddSeconds(-1);
                    }
                    if (promo.FechaFin != curFin)
                    {
                        cambios.Add($"Fin: {promo.FechaFin?.ToString("yyyy-MM-dd") ?? "nada"} -> {curFin.ToString("yyyy-MM-dd")}");
                        pFFin = curFin;
                    }
                }
            }

            // Every field is compared with its stored value before it is listed. An edit that
            // repeats current values is reported as "no changes" and shows no dialog.
            if (cambios.Count == 0)
            {
                return new { resultado = "No se detectaron nuevos cambios para aplicar." };
            }

            var confirmEditar = new ConfirmacionAsistenteModal(
                "Confirmar Edición de Promoción",
                $"Se realizarán los siguientes cambios en la promoción '{promo.Nombre}':\n• " + string.Join("\n• ", cambios),
                "info",
                "Guardar cambios",
                "Cancelar"
            );

            if (confirmEditar.ShowDialog() == true)
            {
                await Database.Instance.GuardarPromocionLocalAsync(
                    promo.Id,
                    pNombre,
                    pTipo,
                    pActiva,
                    pPrincipal?.Id ?? promo.ProductoId,
                    pTipo != TipoPromocion.Combo ? pPrincipal?.Id ?? promo.ProductoId : 0,
                    pSecId,
                    pCantidadReq,
                    pTipo == TipoPromocion.Combo ? pPrecioCombo : (pTipo == TipoPromocion.PorcentajeSegundo ? pDesc : pPrecioProm),
                    0);

                return new { resultado = $"¡Éxito! Se actualizó la promoción '{pNombre}' correctamente." };
            }
            return new { resultado = "Actualización de promoción cancelada por el dueño del negocio." };
        }

        if (nombre == "eliminar_promocion")
        {
            int promoId = Herramienta.ObtenerEntero(args, "id", -1);
            string nombrePromRef = Herramienta.ObtenerTexto(args, "nombreOReferencia");

            var promos = await Database.Instance.ObtenerPromocionesLocalesAsync();
            PromocionLocal? promo = null;

            if (promoId > 0)
            {
                promo = promos.FirstOrDefault(p => p.Id == promoId);
            }
            else if (!string.IsNullOrWhiteSpace(nombrePromRef))
            {
                promo = promos.FirstOrDefault(p => p.Nombre.Contains(nombrePromRef, StringComparison.OrdinalIgnoreCase));
            }

            if (promo == null)
            {
                return new { error = "No se encontró la promoción a eliminar." };
            }

            var confirmEliminar = new ConfirmacionAsistenteModal(
                "Confirmar Eliminación de Promoción",
                $"¿Deseas eliminar de forma definitiva la promoción '{promo.Nombre}'?",
                "info",
                "Sí, eliminar",
                "Cancelar"
            );

            if (confirmEliminar.ShowDialog() == true)
            {
                await Database.Instance.EliminarPromocionLocalAsync(promo.Id);
                return new { resultado = $"¡Éxito! Se eliminó la promoción '{promo.Nombre}' correctamente." };
            }
            return new { resultado = "Eliminación de promoción cancelada por el dueño." };
        }

        if (nombre == "consultar_estado_caja")
        {
            var activo = await Database.Instance.ObtenerTurnoActivoAsync();
            TurnoCaja? ultimo = null;
            // With an open shift its live figures are reported. Otherwise the most recent shift is
            // shown, and turnoActivo tells the two cases apart.
            if (activo == null)
            {
                ultimo = await Database.Instance.ObtenerUltimoTurnoAsync();
            }
            else
            {
                ultimo = activo;
            }

            if (ultimo == null)
            {
                return new { resultado = "No hay ningún historial de turnos de caja registrado." };
            }

            var cortes = await Database.Instance.ObtenerCortesCerradosAsync();
            return new
            {
                turnoActivo = activo != null,
                turno = new
                {
                    id = ultimo.Id,
                    fondoInicial = ultimo.FondoInicial,
                    entradas = ultimo.Entradas,
                    salidas = ultimo.Salidas,
                    efectivoEsperado = ultimo.Esperado,
                    totalEfectivoContado = ultimo.TotalEfectivo,
                    diferencia = ultimo.Diferencia,
                    fechaApertura = ultimo.FechaApertura,
                    fechaCorte = ultimo.FechaCorte,
                    observaciones = ultimo.Observaciones
                },
                historialCortes = cortes.Take(5).Select(c => new
                {
                    id = c.Id,
                    fechaCorte = c.FechaCorte,
                    fondoInicial = c.FondoInicial,
                    entradas = c.Entradas,
                    salidas = c.Salidas,
                    efectivoEsperado = c.Esperado,
                    totalEfectivoContado = c.TotalEfectivo,
                    diferencia = c.Diferencia,
                    observaciones = c.Observaciones
                }).ToList()
            };
        }

        if (nombre == "abrir_turno_caja")
        {
            var activo = await Database.Instance.ObtenerTurnoActivoAsync();
            // Only one shift may be open. The check runs before the arguments are read, so a
            // second open request never reaches the dialog.
            if (activo != null)
            {
                return new { resultado = "Ya existe un turno de caja abierto actualmente." };
            }

            double fondoInicial = Herramienta.ObtenerNumero(args, "fondoInicial", 0);
            // A starting float of 0 is allowed, and only negative values are rejected. A missing
            // value also becomes 0.
            if (fondoInicial < 0)
            {
                return new { error = "El fondo inicial no puede ser negativo." };
            }

            string obs = Herramienta.ObtenerTextoOpcional(args, "observaciones", "Apertura de turno") ?? "Apertura de turno";

            var confirmAbrir = new ConfirmacionAsistenteModal(
                "Confirmar Apertura de Turno",
                $"Se abrirá un nuevo turno de caja con un fondo inicial de ${fondoInicial.ToString("N2", CultureInfo.InvariantCulture)}, concepto: {obs}.",
                "info",
                "Abrir turno",
                "Cancelar"
            );

            if (confirmAbrir.ShowDialog() == true)
            {
                await Database.Instance.AbrirTurnoAsync(fondoInicial, obs);
                return new { resultado = $"¡Éxito! Se abrió un nuevo turno de caja con fondo inicial de ${fondoInicial.ToString("N2", CultureInfo.InvariantCulture)}." };
            }
            return new { resultado = "Apertura de turno cancelada por el dueño." };
        }

        if (nombre == "registrar_movimiento_caja")
        {
            var activo = await Database.Instance.ObtenerTurnoActivoAsync();
            if (activo == null)
            {
                return new { error = "Aviso: No hay turno de caja abierto. Debe abrir un turno antes de registrar movimientos." };
            }

            string tipoMov = Herramienta.ObtenerTexto(args, "tipo");
            double monto = Herramienta.ObtenerNumero(args, "monto", 0);
            string concepto = Herramienta.ObtenerTexto(args, "concepto");

            // The type compare is exact and case-sensitive. "entrada" and "Gasto" are both
            // rejected, and only "Entrada" and "Salida" reach the database.
            if (tipoMov != "Entrada" && tipoMov != "Salida")
            {
                return new { error = "El tipo de movimiento debe ser exactamente 'Entrada' o 'Salida'." };
            }
            if (monto <= 0)
            {
                return new { error = "El monto del movimiento debe ser mayor a 0." };
            }

            string verbo = tipoMov == "Entrada" ? "un ingreso adicional de efectivo (Entrada)" : "una salida o retiro de efectivo (Salida)";

            var confirmCaja = new ConfirmacionAsistenteModal(
                "Confirmar Movimiento de Efectivo",
                $"Se registrará {verbo} por un monto de ${monto.ToString("N2", CultureInfo.InvariantCulture)}.\nMotivo: {concepto}",
                "info",
                "Registrar movimiento",
                "Cancelar"
            );

            if (confirmCaja.ShowDialog() == true)
            {
                await Database.Instance.RegistrarMovimientoAsync(tipoMov, monto, concepto);
                return new { resultado = $"¡Éxito! Se registró correctamente {verbo} por ${monto.ToString("N2", CultureInfo.InvariantCulture)}." };
            }
            return new { resultado = "Movimiento de caja cancelado por el dueño." };
        }

        if (nombre == "cerrar_turno_caja")
        {
            var activo = await Database.Instance.ObtenerTurnoActivoAsync();
            if (activo == null)
            {
                return new { error = "Aviso: No hay turno de caja abierto para cerrar." };
            }

            // -1 marks "totalContado not given". A count of exactly 0 is accepted as a real count
            // of an empty drawer.
            double totalContado = Herramienta.ObtenerNumero(args, "totalContado", -1);
            if (totalContado < 0)
            {
                return new { error = "Debe proporcionar el efectivo contado real (totalContado) al cerrar el turno." };
            }

            string obs = Herramienta.ObtenerTextoOpcional(args, "observaciones", "Corte de caja desde asistente IA") ?? "Corte de caja desde asistente IA";

            var confirmCerrar = new ConfirmacionAsistenteModal(
                "Confirmar Cierre de Turno (Corte de Caja Ciego)",
                $"Se realizará el cierre del turno de caja.\nEfectivo físico contado: ${totalContado.ToString("N2", CultureInfo.InvariantCulture)}.\nObservaciones: {obs}",
                "info",
                "Cerrar turno",
                "Cancelar"
            );

            if (confirmCerrar.ShowDialog() == true)
            {
                await Database.Instance.CerrarCorteAsync(totalContado, obs);
                return new { resultado = $"¡Éxito! Se cerró el turno de caja exitosamente con un efectivo contado de ${totalContado.ToString("N2", CultureInfo.InvariantCulture)}." };
            }
            return new { resultado = "Cierre de turno de caja cancelado por el dueño." };
        }

        if (nombre == "consultar_ventas_recientes")
        {
            // The limit defaults to 10 and is clamped to 1..30, matching the 30-sale window
            // cancelar_venta searches.
            int limite = Math.Clamp(Herramienta.ObtenerEntero(args, "limite", 10), 1, 30);
            var ventas = await Database.Instance.ObtenerVentasRecientesCompletasAsync(limite);

            if (ventas.Count == 0)
            {
                return new { resultado = "No hay ventas recientes registradas." };
            }

            return new
            {
                ventas = ventas.Select(v => new
                {
                    id = v.VentaId,
                    turnoCajaId = v.TurnoCajaId,
                    total = v.Total,
                    metodoPago = v.MetodoPago,
                    estado = v.Estado,
                    fecha = v.Fecha,
                    clienteNombre = v.ClienteNombre,
                    productos = v.Productos.Select(p => new
                    {
                        productoId = p.ProductoId,
                        nombreSnapshot = p.NombreSnapshot,
                        cantidad = p.Cantidad,
                        precioVenta = p.PrecioVenta,
                        subtotal = p.Subtotal
                    }).ToList()
                }).ToList()
            };
        }

        if (nombre == "cancelar_venta")
        {
            int ventaId = Herramienta.ObtenerEntero(args, "ventaId", -1);
            if (ventaId <= 0)
            {
                return new { error = "ID de venta inválido." };
            }

            // Verificar si la venta existe y obtener sus detalles
            var ventasRecientes = await Database.Instance.ObtenerVentasRecientesCompletasAsync(30);
            // The ticket is only looked up among the 30 most recent sales, the same cap as
            // consultar_ventas_recientes. An older ticket Id is reported as not found even if it
            // exists.
            var venta = ventasRecientes.FirstOrDefault(v => v.VentaId == ventaId);

            if (venta == null)
            {
                return new { error = "No se encontró ninguna venta con ese ID de ticket." };
            }

            // The state is compared as the exact string "Cancelada". A repeated cancel returns a
            // resultado instead of an error and never restocks twice through this path.
            if (venta.Estado == "Cancelada")
            {
                return new { resultado = "La venta ya se encuentra cancelada." };
            }

            string productosStr = string.Join(", ", venta.Productos.Select(p => $"{p.Cantidad}x {p.NombreSnapshot}"));
            string descVenta = $"Ticket #{ventaId} por ${venta.Total.ToString("N2", CultureInfo.InvariantCulture)} ({productosStr})";

            var confirmCancel = new ConfirmacionAsistenteModal(
                "Confirmar Cancelación de Venta",
                $"¿Estás seguro de cancelar y devolver al inventario la venta '{descVenta}'?",
                "info",
                "Sí, cancelar",
                "Cancelar"
            );

            if (confirmCancel.ShowDialog() == true)
            {
                await Database.Instance.CancelarVentaAsync(ventaId);
                return new { resultado = "¡Éxito! La venta ha sido cancelada y el stock fue devuelto correctamente." };
            }
            return new { resultado = "Cancelación de venta cancelada por el dueño." };
        }

        if (nombre == "consultar_libreta")
        {
            string busqueda = Herramienta.ObtenerTexto(args, "busqueda");
            var todas = await Database.Instance.ObtenerNotasLibretaAsync();

            // The phone is matched case-sensitively, while the title and content ignore case.
            var filtradas = string.IsNullOrWhiteSpace(busqueda)
                ? todas
                : todas.Where(n =>
                    n.Titulo.Contains(busqueda, StringComparison.OrdinalIgnoreCase) ||
                    n.Contenido.Contains(busqueda, StringComparison.OrdinalIgnoreCase) ||
                    (n.Telefono != null && n.Telefono.Contains(busqueda))).ToList();

            if (filtradas.Count == 0)
            {
                return new { resultado = "No se encontraron notas o proveedores en la libreta." };
            }

            return new
            {
                notas = filtradas.Select(n => new
                {
                    id = n.Id,
                    titulo = n.Titulo,
                    telefono = n.Telefono ?? "",
                    contenido = n.Contenido,
                    fijada = n.Fijada
                }).ToList()
            };
        }

        if (nombre == "guardar_nota_libreta")
        {
            // Id 0 is the default and means a new note. Any positive Id edits that note. The phone
            // is saved but not shown in the dialog.
            int idUsuario = Herramienta.ObtenerEntero(args, "id", 0);
            string titulo = Herramienta.ObtenerTexto(args, "titulo");
            string contenido = Herramienta.ObtenerTextoOpcional(args, "contenido", "") ?? "";
            string? telefono = Herramienta.ObtenerTextoOpcional(args, "telefono");
            bool fijada = Herramienta.ObtenerBooleano(args, "fijada", false);

            if (string.IsNullOrWhiteSpace(titulo))
            {
                return new { error = "El título de la nota o contacto es obligatorio." };
            }

            string accion = idUsuario > 0 ? "editar la nota/contacto existente" : "añadir una nueva nota/contacto";

            var confirmGuardar = new ConfirmacionAsistenteModal(
                "Confirmar Guardar en Libreta",
                $"Se desea {accion} en la libreta del negocio:\n• Título: {titulo}\n• Contenido: {contenido}",
                "info",
                "Guardar",
                "Cancelar"
            );

            if (confirmGuardar.ShowDialog() == true)
            {
                await Database.Instance.GuardarNotaLibretaAsync(idUsuario, titulo, contenido, telefono, fijada);
                return new { resultado = $"¡Éxito! Se {(idUsuario > 0 ? "actualizó" : "guardó con éxito")} el contacto o nota '{titulo}' en la libreta." };
            }
            return new { resultado = "Guardado de nota o contacto en la libreta cancelado por el dueño." };
        }

        if (nombre == "eliminar_nota_libreta")
        {
            int idUsuario = Herramienta.ObtenerEntero(args, "id", -1);
            string tituloUsuario = Herramienta.ObtenerTexto(args, "titulo");

            var todas = await Database.Instance.ObtenerNotasLibretaAsync();
            NotaLibreta? nota = null;

            if (idUsuario > 0)
            {
                nota = todas.FirstOrDefault(n => n.Id == idUsuario);
            }
            else if (!string.IsNullOrWhiteSpace(tituloUsuario))
            {
                // The titulo argument also matches the phone, and the first note in list order
                // wins.
                nota = todas.FirstOrDefault(n =>
                    n.Titulo.Contains(tituloUsuario, StringComparison.OrdinalIgnoreCase) ||
                    (n.Telefono != null && n.Telefono.Contains(tituloUsuario)));
            }

            if (nota == null)
            {
                return new { error = "No se encontró ninguna nota o contacto en la libreta con esos datos." };
            }

            var confirmElim = new ConfirmacionAsistenteModal(
                "Confirmar Eliminación de Contacto/Nota",
                $"¿Estás seguro de eliminar de forma permanente la nota o contacto '{nota.Titulo}' de la libreta?",
                "info",
                "Sí, eliminar",
                "Cancelar"
            );

            if (confirmElim.ShowDialog() == true)
            {
                await Database.Instance.EliminarNotaLibretaAsync(nota.Id);
                return new { resultado = $"¡Éxito! Se eliminó la nota o contacto '{nota.Titulo}' de la libreta de forma permanente." };
            }
            return new { resultado = "Eliminación de nota o contacto cancelada por el dueño." };
        }

        if (nombre == "buscar_productos_internet")
        {
            string consulta = Herramienta.ObtenerTexto(args, "consulta");
            if (string.IsNullOrWhiteSpace(consulta))
            {
                return new { error = "Debes indicar la consulta de productos a realizar en internet." };
            }

            // Fixed extra terms are appended to the model's query to bias the results toward
            // products and prices. The query is URL-escaped before it goes into the Bing URL,
            // whose mkt and cc values pin the market to Mexico.
            string query = consulta + " productos precio placa categoria mexico farmacia ananea abarrotera";
            string url = $"https://www.bing.com/search?q={Uri.EscapeDataString(query)}&mkt=es-MX&cc=MX";

            string textoInternet = await AsistenteWebScraper.ObtenerTextoUrlAsync(url);

            // The scraped page text is passed back unparsed along with instructions for the model.
            // Product creation only happens through a later crear_productos_lote call, which has
            // its own dialog.
            return new
            {
                consulta = consulta,
                fuente = "Bing Mexico",
                informacion_web = textoInternet,
                instrucciones = "Con base en este texto, enumera y muestra claramente al usuario los productos encontrados con placas (nombres comerciales), categorias, precios y codigos de barras estimados. Luego, preguntale si desea que los cree en su inventario proporcionando un costo estimado (~70% del precio) y stock inicial de 0."
            };
        }

        if (nombre == "crear_productos_lote")
        {
            // The out parameter needs a value before TryGetProperty. TryGetProperty also throws
            // InvalidOperationException when args is not a JSON object, so args must be an object
            // here.
            JsonElement arrProds = new();
            if (!args.TryGetProperty("productos", out arrProds) || arrProds.ValueKind != JsonValueKind.Array)
            {
                return new { error = "La lista de productos debe ser válida." };
            }

            List<Producto> paraCrear = new();
            List<string> resListados = new();

            foreach (JsonElement p in arrProds.EnumerateArray())
            {
                string cod = Herramienta.ObtenerTexto(p, "codigo");
                string nom = Herramienta.ObtenerTexto(p, "nombre");
                if (string.IsNullOrWhiteSpace(nom))
                {
                    // Entries without a name are skipped without any message. The dialog count and
                    // the final count only include named entries.
                    continue;
                }

                double prc = Herramienta.ObtenerNumero(p, "precio", 0);
                if (prc <= 0)
                {
                    // Estimacion de precio si falta
                    prc = 10;
                }

                double cst = Herramienta.ObtenerNumero(p, "costo", 0);
                if (cst <= 0)
                {
                    // A missing or non-positive cost falls back to 70 percent of the price: a
                    // price of 20 gives a cost of 14. This is the same ratio the web-search tool
                    // tells the model to propose.
                    cst = prc * 0.7;
                }

                // The batch default category is "Abarrotes", while the single-product tool
                // defaults to "General".
                string cat = Herramienta.ObtenerTextoOpcional(p, "categoria", "Abarrotes") ?? "Abarrotes";
                double stk = Herramienta.ObtenerNumero(p, "stock", 0);
                double stkMin = Herramienta.ObtenerNumero(p, "stockMinimo", 5);
                bool porPeso = Herramienta.ObtenerBooleano(p, "esPorPeso", false);

                var nuevo = new Producto
                {
                    CodigoBarras = cod,
                    Nombre = nom,
                    Categoria = cat,
                    Costo = cst,
                    Precio = prc,
                    Stock = stk,
                    StockMinimo = stkMin,
                    EsPorPeso = porPeso,
                    PideCantidad = porPeso
                };

                // Weight-sold items show "A granel" instead of a stock figure in the dialog. The
                // stock value is still stored as given.
                string musgoDesc = $"• {nom} | Categoria: {cat} | Precio: ${prc.ToString("N2", CultureInfo.InvariantCulture)} | Costo: ${cst.ToString("N2", CultureInfo.InvariantCulture)} | Existencia: {(porPeso ? "A granel" : stk.ToString(CultureInfo.InvariantCulture))}";
                resListados.Add(musgoDesc);
                paraCrear.Add(nuevo);
            }

            if (paraCrear.Count == 0)
            {
                return new { error = "No se encontraron productos válidos en la solicitud." };
            }

            string msgConfirm = string.Join("\n", resListados);

            var confirmacion = new ConfirmacionAsistenteModal(
                "Confirmar Carga de Múltiples Productos",
                $"Se crearán {paraCrear.Count} productos nuevos en el inventario del negocio:\n\n{msgConfirm}",
                "info",
                "Crear todos",
                "Cancelar"
            );

            if (confirmacion.ShowDialog() == true)
            {
                int anadidos = 0;
                foreach (var pr in paraCrear)
                {
                    // Each product is saved on its own and any exception is swallowed. A duplicate
                    // or otherwise rejected product does not stop the rest, and anadidos counts
                    // only the ones that were saved. The reported number can therefore be lower
                    // than the count the owner confirmed.
                    try
                    {
                        await Database.Instance.CrearProductoCompletoAsync(pr);
                        anadidos++;
                    }
                    catch
                    {
                        // Saltar simbologias o codigos duplicados
                    }
                }

                return new { resultado = $"¡Éxito! Se registraron y agregaron {anadidos} productos comerciales al inventario exitosamente." };
            }
            return new { resultado = "Registro múltiple de productos cancelado por el dueño del negocio." };
        }

        // Any name not handled above, including a misspelled one, ends here as an error the model
        // can read.
        return new { error = $"Herramienta desconocida: {nombre}" };
    }

    /// <summary>
    /// Resolution order is: a positive id, then an exact barcode, then the first free-text hit,
    /// then the current product. A positive id that matches nothing returns null without trying the
    /// reference. The last fallback reloads by idActual only when no current product object is
    /// loaded.
    /// </summary>
    private static async Task<Producto?> DeterminarProductoAsync(int idUsuario, string refUsuario, int idActual, Producto? productoActual)
    {
        if (idUsuario > 0)
        {
            return await Database.Instance.ObtenerProductoPorIdAsync(idUsuario);
        }
        if (!string.IsNullOrWhiteSpace(refUsuario))
        {
            var p = await Database.Instance.BuscarProductoPorCodigoBarrasAsync(refUsuario);
            if (p == null)
            {
                var prs = await Database.Instance.BuscarProductosAsync(refUsuario);
                p = prs.FirstOrDefault();
            }
            return p;
        }
        // This path is reached only when neither an id nor a reference was given. It keeps the
        // promotion's existing principal product.
        return productoActual ?? await Database.Instance.ObtenerProductoPorIdAsync(idActual);
    }
}
