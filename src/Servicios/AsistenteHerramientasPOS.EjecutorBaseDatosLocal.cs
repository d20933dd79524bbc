/*
 * Dispatches a named assistant tool to reads or writes against BaseDatosLocal and returns an
 * anonymous result object. Arguments arrive as one JsonElement; each branch probes its own
 * properties, usually checking ValueKind before reading and falling back to a default when a
 * property is absent or of another kind. Read branches load whole lists from BaseDatosLocal, then
 * filter, sort and cap them in memory with LINQ. Write branches build or change a model object,
 * check it, and only then call the matching Insertar or Actualizar method. Many bad inputs come
 * back as an object carrying error, or exito = false with razon, rather than as a thrown
 * exception.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Windows;
using Punto_de_Venta.Modelos;

namespace Punto_de_Venta.Servicios;

public static partial class AsistenteHerramientasPOS
{
    /// <summary>
    /// True whenever the active provider is anything other than Offline. Several listing branches
    /// read it to raise their caps, e.g. 200 promotions instead of 100, 300 products instead of
    /// 150, 120 notes instead of 80.
    /// </summary>
    static bool EsIA => AvisoAsistente.ProveedorActivo != ProveedorIA.Offline;
    /// <summary>
    /// Switches on the exact tool name, which is case-sensitive. Each case returns from inside its
    /// own block, so no branch falls through to another. An unrecognised name reaches default and
    /// gets exito = false.
    /// </summary>
    public static async Task<object> EjecutarHerramientaAsync(string nombre, JsonElement args, Window owner)
    {
        switch (nombre)
        {
            case "productos_bajo_stock":
            {
                var todos = BaseDatosLocal.ObtenerTodosProductos();
                // A limit is used only when stock_max is a JSON number. A string such as "5" is
                // ignored, and the per-product minimum is used instead.
                var tieneLimite = args.TryGetProperty("stock_max", out var sm) && sm.ValueKind == JsonValueKind.Number;
                var limite = tieneLimite ? sm.GetDecimal() : 0m;
                // With stock_max 5, products with stock 0 through 5 pass. Without it, a product
                // with Stock 3 and StockMinimo 4 passes, and one with Stock 4 and StockMinimo 4
                // also passes because the test is <=. Results are ordered from lowest stock up.
                var filtrados = todos.Where(p => tieneLimite ? p.Stock <= limite : p.Stock <= p.StockMinimo).OrderBy(p => p.Stock).Select(p => new { id = p.Id, codigo = p.Codigo, nombre = p.Nombre, categoria = p.Categoria, stock = p.Stock, stockMinimo = p.StockMinimo, precio = p.Precio });
                var list=filtrados.ToList();
                // criterio echoes the rule that was applied. The 0.## format drops trailing zeros,
                // so a limit of 5 prints "stock <= 5" and 5.5 prints "stock <= 5.5".
                return new
                {
                    total = list.Count,
                    criterio = tieneLimite ? $"stock <= {limite:0.##}" : "stock <= stock mínimo configurado",
                    productos=list
                };
            }
                
            case "buscar_productos":
            {
                // A missing query becomes the empty string, and Contains("") is true for every
                // string, so an absent query matches every product.
                var q = args.TryGetProperty("query", out var qq) ? qq.GetString() ?? "" : "";
                // Matches on name, code or category, ignoring case. The full match list is kept so
                // the reported total can exceed what is shown.
                var resultados = BaseDatosLocal.ObtenerTodosProductos()
                    .Where(p => p.Nombre.Contains(q, StringComparison.OrdinalIgnoreCase)
                        || p.Codigo.Contains(q, StringComparison.OrdinalIgnoreCase)
                        || p.Categoria.Contains(q, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // At most 40 products go back. total still counts every match, so with 95 matches
                // the caller gets total 95 and resultadosMostrados 40.
                var export = resultados.Take(40).Select(p => new
                {
                    id = p.Id, codigo = p.Codigo, nombre = p.Nombre, precio = p.Precio,
                    stock = p.Stock, stockMinimo = p.StockMinimo
                }).ToList();
                return new { query = q, total = resultados.Count, resultadosMostrados = export.Count, productos = export };
            }
            case "listar_promociones":
            {
                // Only a literal JSON true turns the filter on. Any other value or an absent
                // property lists every promotion.
                var soloActivas = args.TryGetProperty("solo_activas", out var sa) && sa.ValueKind == JsonValueKind.True;
                // The search text is trimmed. It is used only when it is a JSON string and not
                // blank after trimming.
                var q = args.TryGetProperty("query", out var qe) && qe.ValueKind == JsonValueKind.String
                    ? (qe.GetString()?.Trim() ?? "")
                    : "";

                // When soloActivas is set, a promotion must be both Activa and not EstaVencida.
                // The text filter compares against the name and against the Tipo enum's name as
                // text.
                var promos = BaseDatosLocal.ObtenerTodosPromocionesFiltradasPorProductoId()
                    .Where(p => !soloActivas || (p.Activa && !p.EstaVencida))
                    .Where(p => string.IsNullOrWhiteSpace(q)
                        || p.Nombre.Contains(q, StringComparison.OrdinalIgnoreCase)
                        || p.Tipo.ToString().Contains(q, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                // Builds an Id-to-name lookup once, so each promotion can show its product names
                // without re-querying. ToDictionary throws if two products share an Id.
                var catalogo = BaseDatosLocal.ObtenerTodosProductos().ToDictionary(p => p.Id, p => p.Nombre);

                // The cap depends on the active provider, via EsIA.
                var limit = EsIA ? 200 : 100;
                // Product ids that are not in the catalogue show "(no encontrado)".
                // productoSecundario is null unless the secondary id is positive. Dates are
                // written as yyyy-MM-dd in the invariant culture, or null when unset.
                var lista = promos.Take(limit).Select(p => new
                {
                    id = p.Id,
                    nombre = p.Nombre,
                    tipo = p.Tipo.ToString(),
                    activa = p.Activa,
                    vencida = p.EstaVencida,
                    productoPrincipalId = p.ProductoIdPrincipal,
                    productoPrincipal = catalogo.GetValueOrDefault(p.ProductoIdPrincipal, "(no encontrado)"),
                    cantidadMinima = p.CantidadMinima,
                    precioEspecial = p.PrecioEspecial,
                    productoSecundarioId = p.ProductoIdSecundario,
                    productoSecundario = p.ProductoIdSecundario > 0 ? catalogo.GetValueOrDefault(p.ProductoIdSecundario, "(no encontrado)") : null,
                    precioComboTotal = p.PrecioComboTotal,
                    descuentoPorcentaje = p.PorcentajeDescuento * 100m,
                    fechaInicio = p.FechaInicio?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    fechaFin = p.FechaFin?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                }).ToList();

                // mostrando is the smaller of the count and the cap. With 250 promotions offline:
                // total 250, mostrando 100, and nota explains the cut. When nothing is cut, nota
                // is null.
                return new
                {
                    total = promos.Count,
                    mostrando = Math.Min(promos.Count, limit),
                    productos = lista,
                    nota = promos.Count > limit
                        ? $"Hay {promos.Count} promociones; se muestran {limit}. Filtra por nombre o usa query."
                        : null
                };
            }
            case "productos_por_promocion":
            {
                // A numeric promocion_id is required. The error text points the caller at
                // listar_promociones to find one.
                if (!args.TryGetProperty("promocion_id", out var pid) || pid.ValueKind != JsonValueKind.Number)
                    return new { error = "Falta promocion_id numérico (obténlo con listar_promociones)." };

                // GetInt32 reads the id as a 32-bit integer.
                var promocionId = pid.GetInt32();
                var promociones = BaseDatosLocal.ObtenerTodosPromocionesFiltradasPorProductoId();
                // The target is searched among the list returned by
                // ObtenerTodosPromocionesFiltradasPorProductoId. An unknown id returns an error
                // instead of an empty result.
                var objetivo = promociones.FirstOrDefault(p => p.Id == promocionId);
                if (objetivo == null)
                    return new { error = $"No existe la promoción con id {promocionId}. Usa listar_promociones." };

                // Collects the products whose Id equals the promotion's main product id.
                // productosIncluidos is the size of that list, so it is 0 when the product no
                // longer exists.
                var productos = BaseDatosLocal.ObtenerTodosProductos()
                    .Where(p => p.Id == objetivo.ProductoIdPrincipal)
                    .Select(p => new
                    {
                        id = p.Id,
                        codigo = p.Codigo,
                        nombre = p.Nombre,
                        precio = p.Precio
                    })
                    .ToList();

                // The secondary product is looked up only for a positive id. Otherwise it stays
                // null, and the result carries productoSecundario = null.
                var secundario = objetivo.ProductoIdSecundario > 0
                    ? BaseDatosLocal.ObtenerTodosProductos()
                        .FirstOrDefault(p => p.Id == objetivo.ProductoIdSecundario)
                    : null;

                // The promotion summary repeats Activa and EstaVencida, so the caller can tell
                // whether the listed products are currently under the offer.
                return new
                {
                    promocion = new
                    {
                        id = objetivo.Id,
                        nombre = objetivo.Nombre,
                        tipo = objetivo.Tipo.ToString(),
                        activa = objetivo.Activa,
                        vencida = objetivo.EstaVencida
                    },
                    productosIncluidos = productos.Count,
                    productos,
                    productoSecundario = secundario == null ? null : new
                    {
                        id = secundario.Id,
                        codigo = secundario.Codigo,
                        nombre = secundario.Nombre,
                        precio = secundario.Precio
                    }
                };
            }
            case "historial_turnos":
            {
                // limite defaults to 10 and is clamped to 1..30. A request for 50 returns 30
                // turns, and 0 returns 1.
                var limite = args.TryGetProperty("limite", out var lim) && lim.ValueKind == JsonValueKind.Number
                    ? Math.Clamp(lim.GetInt32(), 1, 30) : 10;
                // Newest shifts come first by opening time, then the list is cut to limite. An
                // open shift has no FechaHoraCierre, so cierre is null.
                var turnos = BaseDatosLocal.ObtenerTodosTurnos()
                    .OrderByDescending(c => c.FechaHora)
                    .Take(limite)
                    .Select(c => new
                    {
                        id = c.Id,
                        estado = c.Estado,
                        apertura = c.FechaHora.ToString("yyyy-MM-dd HH:mm"),
                        cierre = c.FechaHoraCierre?.ToString("yyyy-MM-dd HH:mm"),
                        fondo = c.FondoInicial,
                        ventasEfectivo = c.VentasEfectivo,
                        entradas = c.EntradasEfectivo,
                        salidas = c.SalidasEfectivo,
                        esperado = c.TotalEsperado,
                        contado = c.TotalContado,
                        diferencia = c.Diferencia
                    })
                    .ToList();
                return new { turnos = turnos, nota = "Últimos turnos de caja (apertura y cierre)." };
            }
            case "ventas_del_turno":
            {
                // With a numeric turno_id, that shift is looked up among all shifts. Without one,
                // the currently active shift is used.
                CorteCaja? turno = null;
                if (args.TryGetProperty("turno_id", out var tidE)
                    && tidE.ValueKind == JsonValueKind.Number)
                    turno = BaseDatosLocal.ObtenerTodosTurnos().FirstOrDefault(c => c.Id == tidE.GetInt32());
                else
                    turno = BaseDatosLocal.ObtenerTurnoActivo();

                // Covers both a missing active shift and a turno_id that matched nothing.
                if (turno == null)
                    return new { error = "No hay turno activo. Usa historial_turnos y pasa turno_id." };

                // Keeps only sales of this shift whose Estado is exactly "Abierta" or
                // "Completada". This comparison is case-sensitive, unlike the one in mas_vendidos.
                // The highest sale Id comes first.
                var ventas = BaseDatosLocal.ObtenerVentas()
                    .Where(v => v.CorteCajaId == turno.Id
                        && (v.Estado == "Abierta" || v.Estado == "Completada"))
                    .OrderByDescending(v => v.Id)
                    .ToList();

                // limite defaults to 40 and is clamped to 1..100. It only trims the listed sales.
                var limite = args.TryGetProperty("limite", out var lim) && lim.ValueKind == JsonValueKind.Number
                    ? Math.Clamp(lim.GetInt32(), 1, 100) : 40;

                return new
                {
                    turno = new
                    {
                        id = turno.Id,
                        apertura = turno.FechaHora.ToString("yyyy-MM-dd HH:mm"),
                        cierre = turno.FechaHoraCierre?.ToString("yyyy-MM-dd HH:mm")
                    },
                    totalVentas = ventas.Count,
                    totalEfectivoRegistrado = ventas.Sum(v => v.PagoEfectivo),
                    ventas = ventas.Take(limite).Select(v => new
                    {
                        id = v.Id,
                        fecha = v.FechaHora.ToString("yyyy-MM-dd HH:mm"),
                        total = v.Total,
                        metodoPago = v.MetodoPago,
                        estado = v.Estado,
                        productos = v.Productos.Select(p => new { nombre = p.Nombre, cantidad = p.Cantidad, precio = p.Precio }).ToList()
                    }).ToList()
                };
            }
            case "detalle_venta":
            {
                // venta_id must be a JSON number. Otherwise the branch returns an error without
                // touching the database.
                if (!args.TryGetProperty("venta_id", out var vid) || vid.ValueKind != JsonValueKind.Number)
                    return new { error = "Falta venta_id numérico." };
                var ventaId = vid.GetInt32();
                var venta = BaseDatosLocal.ObtenerVentas().FirstOrDefault(v => v.Id == ventaId);
                // An id with no matching sale yields an error object rather than an empty sale.
                if (venta == null) return new { error = "Venta no encontrada." };
                // Unlike the per-shift listing, this detail includes the shift id, the customer
                // name, and each line's product id and cost.
                return new
                {
                    id = venta.Id,
                    fecha = venta.FechaHora.ToString("yyyy-MM-dd HH:mm"),
                    turnoId = venta.CorteCajaId,
                    total = venta.Total,
                    metodoPago = venta.MetodoPago,
                    estado = venta.Estado,
                    cliente = venta.NombreCliente,
                    productos = venta.Productos.Select(p => new
                    {
                        productoId = p.ProductoId,
                        nombre = p.Nombre,
                        cantidad = p.Cantidad,
                        precio = p.Precio,
                        costo = p.Costo
                    }).ToList()
                };
            }
            case "mas_vendidos":
            {
                // desde falls back to today's local date when it is absent, not a string, or
                // blank. The fallback is formatted so it can pass the exact parse below.
                var desde = args.TryGetProperty("desde", out var d) && d.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(d.GetString())
                    ? d.GetString()!.Trim()
                    : DateTime.Now.ToString("yyyy-MM-dd");

                // hasta has the same fallback, so omitting both dates reports today only.
                var hasta = args.TryGetProperty("hasta", out var h) && h.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(h.GetString())
                    ? h.GetString()!.Trim()
                    : DateTime.Now.ToString("yyyy-MM-dd");

                // top defaults to 20 and is clamped to 1..30.
                var limite = args.TryGetProperty("top", out var t) && t.ValueKind == JsonValueKind.Number
                    ? Math.Clamp(t.GetInt32(), 1, 30) : 20;

                // Only the exact yyyy-MM-dd pattern is accepted. Any other layout returns an error
                // naming the bad field.
                if (!DateTime.TryParseExact(desde, "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var dDesde))
                    return new { error = "Fecha 'desde' inválida. Usa formato yyyy-MM-dd." };

                if (!DateTime.TryParseExact(hasta, "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var dHasta))
                    return new { error = "Fecha 'hasta' inválida. Usa formato yyyy-MM-dd." };

                // A reversed range is rejected. Equal dates are allowed and cover one day.
                if (dDesde > dHasta)
                    return new { error = "La fecha 'desde' no puede ser mayor que 'hasta'." };

                // The range runs from midnight of desde to the last tick before the following
                // midnight after hasta. Both days are therefore inclusive: when desde equals
                // hasta, the range covers 00:00:00 to 23:59:59.9999999 of that day.
                var inicio = dDesde.Date;
                var fin = dHasta.Date.AddDays(1).AddTicks(-1);

                // Cancelled sales and payment-on-account records are excluded from both the totals
                // and the ranking, with case-insensitive comparison. Every other state counts.
                var ventas = BaseDatosLocal.ObtenerVentas()
                    .Where(v => v.FechaHora >= inicio && v.FechaHora <= fin && !string.Equals(v.Estado, "Cancelada", StringComparison.OrdinalIgnoreCase) && !string.Equals(v.Estado, "Abono", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                var totalVendido = ventas.Sum(v => v.Total);
                var gananciaTotal = ventas.Sum(v => v.GananciaTotal);

                // Lines are grouped by product name, not id, so different products sharing a name
                // merge into one row. A row's total is the sum of Precio times Cantidad: lines of
                // 3 and 2 units at 10 give cantidad 5 and total 50.
                var ranking = ventas
                    .SelectMany(v => v.Productos)
                    .GroupBy(p => p.Nombre)
                    .Select(g => new { nombre = g.Key, cantidad = g.Sum(x => x.Cantidad), total = g.Sum(x => x.Precio * x.Cantidad) })
                    .OrderByDescending(x => x.total)
                    .Take(limite)
                    .ToList();

                return new
                {
                    desde = dDesde.ToString("yyyy-MM-dd"),
                    hasta = dHasta.ToString("yyyy-MM-dd"),
                    totalVendido = totalVendido,
                    gananciaTotal = gananciaTotal,
                    productos = ranking
                };
            }
                
            case "deudores":
            {
                // The name filter is trimmed. It is used only when it is a string and not blank.
                var filtro = args.TryGetProperty("nombre", out var fEl) && fEl.ValueKind == JsonValueKind.String ? fEl.GetString()?.Trim() ?? "" : "";
                var filtrarNombre = !string.IsNullOrWhiteSpace(filtro);
                var all = BaseDatosLocal.ObtenerDeudores();
                // The two modes differ. With a name, every debtor whose name contains it is
                // listed, including those with a zero balance. Without a name, only debtors with a
                // positive SaldoRestante are listed.
                var filtrados = all.Where(d => filtrarNombre ? d.Nombre.Contains(filtro, StringComparison.OrdinalIgnoreCase) : d.SaldoRestante > 0).ToList();
                // totalDeuda sums only the listed debtors, while totalRegistros below counts every
                // debtor in the database.
                var totalDeuda= filtrados.Sum(d => d.SaldoRestante);

                // Results are ordered by remaining balance, largest first.
                var list=filtrados.Select(d => new {id = d.Id,nombre = d.Nombre,telefono = d.Telefono,concepto = d.Concepto,montoOriginal = d.MontoOriginal,totalAbonado = d.TotalAbonado,tieneInteres = d.TieneInteres,porcentajeInteres = d.PorcentajeInteres,tipoInteres = d.TipoInteres,frecuenciaInteres = d.FrecuenciaInteres,interesCalculado = d.InteresCalculado,totalConInteres = d.TotalConInteres,SaldoRestante = d.SaldoRestante}).OrderByDescending(d => d.SaldoRestante).ToList();
                return new
                {
                    filtro = filtrarNombre ? filtro : null,
                    totalRegistros = all.Count,
                    totalEnLista = list.Count,
                    totalDeuda=totalDeuda,
                    deudores = list
                };
            }
            case "buscar_deudor":
            {
                // A missing nombre becomes the empty string, which every name contains. In that
                // case the first debtor in the list is returned.
                var q = args.TryGetProperty("nombre", out var qq) ? qq.GetString() ?? "" : "";
                // Only the first debtor whose name contains the text is returned, even when
                // several match. A miss returns encontrado = false.
                var deudor = BaseDatosLocal.ObtenerDeudores().FirstOrDefault(d => d.Nombre.Contains(q, StringComparison.OrdinalIgnoreCase));
                return deudor != null ? new { id = deudor.Id, nombre = deudor.Nombre, telefono = deudor.Telefono, concepto = deudor.Concepto, total  = deudor.TotalConInteres, abonado = deudor.TotalAbonado, saldo = deudor.SaldoRestante } : new { encontrado = false };
            }
            case "detalle_producto":
            {
                // Takes the first product that BuscarProductos returns for the text, and returns
                // encontrado = false when there is none.
                var query = args.TryGetProperty("query", out var qq) ? qq.GetString() ?? "" : "";
                var found = BaseDatosLocal.BuscarProductos(query).FirstOrDefault();
                return found != null ? new { id = found.Id, codigo = found.Codigo, nombre = found.Nombre, stock = found.Stock, precio = found.Precio } : new { encontrado = false };
            }
            case "listar_clientes":
            {
                // solo_activos defaults to true. Only a literal JSON false includes debtors with
                // no remaining balance.
                var soloActivos = !args.TryGetProperty("solo_activos", out var sa) || sa.ValueKind != JsonValueKind.False;
                var all = BaseDatosLocal.ObtenerDeudores();
                var filtrado = soloActivos? all.Where(d => d.SaldoRestante > 0).ToList(): all.ToList();
                // totalDeuda always sums the positive balances of every debtor, whatever
                // solo_activos says. The clients are ordered by Id.
                var total= all.Where(d => d.SaldoRestante > 0).Sum(d => d.SaldoRestante);
                if (EsIA)
                {
                    return new
                    {
                        soloActivos = soloActivos,
                        totalDeuda=total,
                        clientes = filtrado.OrderBy(d => d.Id).Select(d => new { id = d.Id, nombre = d.Nombre, telefono = d.Telefono, saldoRestante = d.SaldoRestante }).ToList()
                    };
                }
                else
                {
                    var clientes = filtrado.OrderBy(d => d.Id).Select(d => new { id = d.Id, nombre = d.Nombre, telefono = d.Telefono, saldoRestante = d.SaldoRestante }).ToList();
                    return new
                    {
                        soloActivos = soloActivos,
                        totalDeuda=total,
                        clientes = clientes
                    };
                }

            }
            case "productos_activos":
            {
                // The full catalogue is returned with no cap, including cost and margin, unlike
                // the capped category listing.
                var todos = BaseDatosLocal.ObtenerTodosProductos();

                var catalogo = todos
                    .Select(p => new
                    {
                        id = p.Id,
                        codigo = p.Codigo,
                        nombre = p.Nombre,
                        categoria = p.Categoria,
                        costo = p.Costo,
                        precio = p.Precio,
                        ganancia = p.Ganancia,
                        stock = p.Stock,
                        stockMinimo = p.StockMinimo
                    })
                    .ToList();

                return new
                {
                    totalProductos = catalogo.Count,
                    productos = catalogo
                };
            }
            case "productos_por_categoria":
            {
                // categoria must be a JSON string. Otherwise an error is returned.
                if (!args.TryGetProperty("categoria", out var catEl) || catEl.ValueKind != JsonValueKind.String)
                    return new { error = "Falta el parámetro 'categoria'." };

                // Both the argument and each stored category are trimmed and compared ignoring
                // case, so " Bebidas" matches "bebidas". A null stored category never matches.
                var categoria = catEl.GetString()!.Trim();
                var productos = BaseDatosLocal.ObtenerTodosProductos()
                    .Where(p => string.Equals(p.Categoria?.Trim(), categoria, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                // The cap depends on the provider via EsIA. total and mostrando let the caller see
                // when the list was cut.
                var limit = EsIA ? 300 : 150;
                var mostrados = productos.Take(limit);

                var lista = mostrados.Select(p => new
                      {
                          id = p.Id,
                          codigo = p.Codigo,
                          nombre = p.Nombre,
                          precio = p.Precio
                      }).ToList();

                // nota appears only when the category holds more products than the cap. It points
                // the caller to buscar_productos to narrow the list.
                return new
                {
                    categoria = categoria,
                    total = productos.Count,
                    mostrando = Math.Min(productos.Count, limit),
                    productos = lista,
                    nota = productos.Count > limit
                        ? $"Hay {productos.Count} productos; mostrando {limit}. Filtra por nombre o código con buscar_productos."
                        : null
                };
            }
            case "nota_listar":
                {
                    // The query is used only when it is a non-blank string, after trimming.
                    var q = args.TryGetProperty("query", out var qe) && qe.ValueKind == JsonValueKind.String ? (qe.GetString()?.Trim() ?? "") : "";
                    // A non-blank query matches a note whose title, phone or content contains it,
                    // ignoring case. A blank query keeps every note.
                    var notas = BaseDatosLocal.ObtenerNotasContacto()
                        .Where(n => string.IsNullOrWhiteSpace(q)
                            || n.Titulo.Contains(q, StringComparison.OrdinalIgnoreCase)
                            || n.Telefono.Contains(q, StringComparison.OrdinalIgnoreCase)
                            || n.Contenido.Contains(q, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    // The cap follows EsIA. total counts every matching note, while notas holds at
                    // most limit of them.
                    var limit = EsIA ? 120 : 80;
                    return new
                    {
                        total = notas.Count,
                        mostrando = Math.Min(notas.Count, limit),
                        notas = notas.Take(limit).Select(n => new { id = n.Id, titulo = n.Titulo, telefono = n.Telefono, contenido = n.Contenido, fijado = n.EsFijado, modificado = n.FechaModificacion.ToString("yyyy-MM-dd HH:mm") }).ToList()
                    };
                }
            case "nota_obtener":
                {
                    // A non-numeric or absent id becomes 0, which sends the lookup down the title
                    // path.
                    var id = args.TryGetProperty("id", out var ide) && ide.ValueKind == JsonValueKind.Number ? ide.GetInt32() : 0;
                    var q = args.TryGetProperty("query", out var qe) ? qe.GetString() ?? "" : "";
                    // The database is initialised before any note is read in this branch.
                    BaseDatosLocal.InicializarBaseDatos();
                    // A positive id goes straight to ObtenerNotaPorId. Otherwise the lookup tries,
                    // in order: the id, then an exact title ignoring case, then the first title
                    // containing the query. With an empty query, the containment step matches the
                    // first note.
                    var nota = id > 0
                        ? BaseDatosLocal.ObtenerNotaPorId(id)
                        : BaseDatosLocal.ObtenerNotasContacto().FirstOrDefault(n => n.Id == id)
                          ?? BaseDatosLocal.ObtenerNotasContacto().FirstOrDefault(n => n.Titulo.Equals(q, StringComparison.OrdinalIgnoreCase))
                          ?? BaseDatosLocal.ObtenerNotasContacto().FirstOrDefault(n => n.Titulo.Contains(q, StringComparison.OrdinalIgnoreCase));
                    // A miss echoes the query back with encontrado = false.
                    return nota != null
                        ? new { id = nota.Id, titulo = nota.Titulo, telefono = nota.Telefono, contenido = nota.Contenido, fijado = nota.EsFijado, modificado = nota.FechaModificacion.ToString("yyyy-MM-dd HH:mm") }
                        : new { encontrado = false, query = q };
                }
            case "toggle_fijar_nota_contacto":
                {
                    // As in nota_obtener, an id of 0 or less selects the note by exact title
                    // first, then by partial title.
                    var id = args.TryGetProperty("id", out var ide) && ide.ValueKind == JsonValueKind.Number ? ide.GetInt32() : 0;
                    var query = args.TryGetProperty("query", out var qe) ? qe.GetString() ?? "" : "";
                    var notas = BaseDatosLocal.ObtenerNotasContacto();
                    var nota = id > 0
                        ? notas.FirstOrDefault(n => n.Id == id)
                        : notas.FirstOrDefault(n => n.Titulo.Equals(query, StringComparison.OrdinalIgnoreCase))
                          ?? notas.FirstOrDefault(n => n.Titulo.Contains(query, StringComparison.OrdinalIgnoreCase));
                    if (nota == null) return new { exito = false, razon = "Nota no encontrada." };

                    // Toggles by id. The note object in hand still holds the pinned state read
                    // before this call.
                    BaseDatosLocal.ToggleFijarNotaContacto(nota.Id);
                    return new
                    {
                        exito = true,
                        nota = $"Nota {nota.Id}: {nota.Titulo} {(!nota.EsFijado ? "fijada" : "desfijada")}."
                    };
                }
            case "nota_crear":
                {
                    // titulo is the only required field. contenido and telefono default to empty
                    // strings.
                    if (!args.TryGetProperty("titulo", out var tEl) || tEl.ValueKind != JsonValueKind.String)
                        return new { exito = false, razon = "Falta 'titulo'." };
                    var nota = new NotaContacto
                    {
                        Titulo = tEl.GetString() ?? "",
                        Contenido = args.TryGetProperty("contenido", out var c) ? c.GetString() ?? "" : "",
                        Telefono = args.TryGetProperty("telefono", out var tel) ? tel.GetString() ?? "" : "",
                        EsFijado = args.TryGetProperty("fijar", out var f) && f.ValueKind == JsonValueKind.True
                    };
                    BaseDatosLocal.InsertarNotaContacto(nota);
                    // The returned id is read from the note object after InsertarNotaContacto has
                    // run.
                    return new { exito = true, id = nota.Id, nota = $"Nota {nota.Id} guardada: {nota.Titulo}" };
                }
            case "nota_obtener_por_telefono":
            {
                // A missing telefono is passed on as an empty string. The lookup result is
                // returned as it comes back, under nota.
                var telefono = args.TryGetProperty("telefono", out var te) ? te.GetString() ?? "" : "";
                return new { telefono = telefono, nota=BaseDatosLocal.ObtenerNotasContactoPorNumero(telefono) };
            }
            case "nota_actualizar":
                {
                    // Updates need a numeric id. Unlike nota_obtener, there is no title fallback
                    // here.
                    if (!args.TryGetProperty("id", out var ide) || ide.ValueKind != JsonValueKind.Number)
                        return new { exito = false, razon = "Falta 'id' numérico." };
                    var id = ide.GetInt32();
                    var nota = BaseDatosLocal.ObtenerNotasContacto().FirstOrDefault(n => n.Id == id);
                    if (nota == null) return new { exito = false, razon = "Nota no encontrada." };
                    // Only properties that are present and of the right kind overwrite the stored
                    // values. Anything omitted keeps its current value.
                    if (args.TryGetProperty("titulo", out var t) && t.ValueKind == JsonValueKind.String) nota.Titulo = t.GetString() ?? nota.Titulo;
                    if (args.TryGetProperty("contenido", out var c) && c.ValueKind == JsonValueKind.String) nota.Contenido = c.GetString() ?? nota.Contenido;
                    if (args.TryGetProperty("telefono", out var tel) && tel.ValueKind == JsonValueKind.String) nota.Telefono = tel.GetString() ?? nota.Telefono;
                    // fijar changes the pin state only when it is a JSON boolean. Any other kind
                    // leaves EsFijado as it was.
                    if (args.TryGetProperty("fijar", out var f) && f.ValueKind is JsonValueKind.True or JsonValueKind.False) nota.EsFijado = f.ValueKind == JsonValueKind.True;
                    BaseDatosLocal.ActualizarNotaContacto(nota);
                    return new { exito = true, id = nota.Id, nota = $"Nota {nota.Id} actualizada." };
                }
            case "crear_producto":
            {
                // The name must be a non-blank string. It is trimmed before the duplicate check
                // and before saving.
                if (!args.TryGetProperty("nombre", out var nEl)
                    || nEl.ValueKind != JsonValueKind.String
                    || string.IsNullOrWhiteSpace(nEl.GetString()))
                    return new { exito = false, razon = "Falta el parámetro 'nombre' del producto." };

                var nom = nEl.GetString()!.Trim();
                // The code is optional and trimmed. An absent or non-string codigo becomes the
                // empty string.
                var cod = args.TryGetProperty("codigo", out var cEl) && cEl.ValueKind == JsonValueKind.String
                    ? cEl.GetString()?.Trim() ?? "" : "";

                var existentes = BaseDatosLocal.ObtenerTodosProductos();

                // Names are compared trimmed and ignoring case, so " Cafe " and "cafe" count as
                // the same product. The reply includes the existing product's code.
                var dupNombre = existentes.FirstOrDefault(p => string.Equals(p.Nombre?.Trim(), nom, StringComparison.OrdinalIgnoreCase));
                if (dupNombre != null)
                    return new { exito = false, razon = $"Ya existe un producto con el nombre '{dupNombre.Nombre}'.", codigoExistente = dupNombre.Codigo };

                // The code is checked only when one was given, and products with a blank code are
                // skipped. Products without a code therefore never clash with each other.
                if (!string.IsNullOrWhiteSpace(cod))
                {
                    var dupCodigo = existentes.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p.Codigo) && string.Equals(p.Codigo.Trim(), cod, StringComparison.OrdinalIgnoreCase));
                    if (dupCodigo != null)
                        return new { exito = false, razon = $"Ya existe el código '{cod}' en el producto '{dupCodigo.Nombre}'.", nombreExistente = dupCodigo.Nombre };
                }

                // Numeric fields default to 0 unless supplied as JSON numbers. A product can be
                // created with only a name.
                var producto = new Producto
                {
                    Codigo = cod,
                    Nombre = nom,
                    Categoria = args.TryGetProperty("categoria", out var catEl) ? catEl.GetString()?.Trim() ?? "" : "",
                    Precio = args.TryGetProperty("precio", out var pEl) && pEl.ValueKind == JsonValueKind.Number ? pEl.GetDecimal() : 0m,
                    Costo = args.TryGetProperty("costo", out var coEl) && coEl.ValueKind == JsonValueKind.Number ? coEl.GetDecimal() : 0m,
                    Stock = args.TryGetProperty("stock", out var sEl) && sEl.ValueKind == JsonValueKind.Number ? sEl.GetDecimal() : 0m,
                    StockMinimo = args.TryGetProperty("stock_minimo", out var smEl) && smEl.ValueKind == JsonValueKind.Number ? smEl.GetDecimal() : 0m
                };

                // The reply's id is read from the product object after InsertarProducto has run.
                BaseDatosLocal.InsertarProducto(producto);
                return new { exito = true, mensaje = $"Producto '{nom}' creado correctamente.", id = producto.Id };
            }
            case "editar_producto":
            {
                // The product to edit is identified by id, codigo or query, tried in that order.
                // The first usable one wins.
                var id = args.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number ? idEl.GetInt32() : 0;
                var codigo = args.TryGetProperty("codigo", out var cEl) && cEl.ValueKind == JsonValueKind.String ? cEl.GetString()?.Trim() ?? "" : "";
                var query = args.TryGetProperty("query", out var qEl) && qEl.ValueKind == JsonValueKind.String ? qEl.GetString()?.Trim() ?? "" : "";

                Producto? editado = null;
                // A positive id takes priority. A code is used next, and a free-text search,
                // taking its first hit, is the last resort.
                if (id > 0)
                    editado = BaseDatosLocal.ObtenerProductoPorId(id);
                else if (!string.IsNullOrWhiteSpace(codigo))
                    editado = BaseDatosLocal.ObtenerProductoPorCodigo(codigo);
                else if (!string.IsNullOrWhiteSpace(query))
                    editado = BaseDatosLocal.BuscarProductos(query).FirstOrDefault();

                if (editado == null)
                    return new { exito = false, razon = "No se encontró el producto a editar. Pasa id, codigo o query." };

                if (args.TryGetProperty("nombre", out var nEl) && nEl.ValueKind == JsonValueKind.String)
                    editado.Nombre = nEl.GetString()?.Trim() ?? editado.Nombre;

                // codigo serves both as the lookup key and as the new value. When the product was
                // found by code, it is set to that same trimmed code.
                if (args.TryGetProperty("codigo", out var cEl2) && cEl2.ValueKind == JsonValueKind.String)
                    editado.Codigo = cEl2.GetString()?.Trim() ?? editado.Codigo;

                if (args.TryGetProperty("categoria", out var catEl) && catEl.ValueKind == JsonValueKind.String)
                    editado.Categoria = catEl.GetString()?.Trim() ?? editado.Categoria;

                // Each numeric field changes only when supplied as a JSON number. Missing fields
                // keep their current values.
                if (args.TryGetProperty("precio", out var pEl) && pEl.ValueKind == JsonValueKind.Number)
                    editado.Precio = pEl.GetDecimal();

                if (args.TryGetProperty("costo", out var coEl) && coEl.ValueKind == JsonValueKind.Number)
                    editado.Costo = coEl.GetDecimal();

                if (args.TryGetProperty("stock", out var sEl) && sEl.ValueKind == JsonValueKind.Number)
                    editado.Stock = sEl.GetDecimal();

                if (args.TryGetProperty("stock_minimo", out var smEl) && smEl.ValueKind == JsonValueKind.Number)
                    editado.StockMinimo = smEl.GetDecimal();

                // Validar duplicado después de cambios.
                var existentes = BaseDatosLocal.ObtenerTodosProductos();
                // The edited product excludes itself from the duplicate check. The check runs
                // after the changes are applied but before ActualizarProducto, so a clashing edit
                // is never saved.
                var dupNombre = existentes.FirstOrDefault(p => p.Id != editado.Id && string.Equals(p.Nombre?.Trim(), editado.Nombre, StringComparison.OrdinalIgnoreCase));
                if (dupNombre != null)
                    return new { exito = false, razon = $"Ya existe otro producto con el nombre '{dupNombre.Nombre}'." };

                // As on creation, the code is checked only when non-blank.
                if (!string.IsNullOrWhiteSpace(editado.Codigo))
                {
                    var dupCodigo = existentes.FirstOrDefault(p => p.Id != editado.Id && !string.IsNullOrWhiteSpace(p.Codigo) && string.Equals(p.Codigo.Trim(), editado.Codigo, StringComparison.OrdinalIgnoreCase));
                    if (dupCodigo != null)
                        return new { exito = false, razon = $"Ya existe otro producto con el código '{editado.Codigo}'." };
                }

                // Saves only after both duplicate checks pass. The reply echoes the final values
                // of every editable field.
                BaseDatosLocal.ActualizarProducto(editado);
                return new
                {
                    exito = true,
                    mensaje = $"Producto actualizado correctamente: {editado.Nombre}",
                    id = editado.Id,
                    codigo = editado.Codigo,
                    nombre = editado.Nombre,
                    categoria = editado.Categoria,
                    precio = editado.Precio,
                    costo = editado.Costo,
                    stock = editado.Stock,
                    stockMinimo = editado.StockMinimo
                };
            }
            case "crear_deudor":
            {
                // nombre, monto and concepto are required. Each missing one returns its own razon,
                // checked in that order.
                if (!args.TryGetProperty("nombre", out var nEl)
                    || nEl.ValueKind != JsonValueKind.String
                    || string.IsNullOrWhiteSpace(nEl.GetString()))
                    return new { exito = false, razon = "Falta el parámetro 'nombre' del deudor." };

                if (!args.TryGetProperty("monto", out var mEl)
                    || mEl.ValueKind != JsonValueKind.Number)
                    return new { exito = false, razon = "Falta el parámetro 'monto' del deudor." };

                if (!args.TryGetProperty("concepto", out var cEl)
                    || cEl.ValueKind != JsonValueKind.String
                    || string.IsNullOrWhiteSpace(cEl.GetString()))
                    return new { exito = false, razon = "Falta el parámetro 'concepto' del deudor." };

                var nombreDeudor = nEl.GetString()!.Trim();
                // monto becomes MontoOriginal. It also serves as TotalConInteres when
                // total_con_interes is not given.
                var monto = mEl.GetDecimal();
                var concepto = cEl.GetString()!.Trim();

                // Interest fields are stored exactly as supplied and are not computed here.
                // TipoInteres defaults to "Ninguno", FrecuenciaInteres to null, and TieneInteres
                // is set only by a literal true. With monto 500 and no other values, TotalAbonado
                // is 0 and TotalConInteres is 500.
                var deudor = new Deudor
                {
                    Nombre = nombreDeudor,
                    Telefono = args.TryGetProperty("telefono", out var tel) && tel.ValueKind == JsonValueKind.String ? tel.GetString()?.Trim() ?? "" : "",
                    Concepto = concepto,
                    MontoOriginal = monto,
                    TotalAbonado = args.TryGetProperty("total_abonado", out var ta) && ta.ValueKind == JsonValueKind.Number ? ta.GetDecimal() : 0m,
                    TieneInteres = args.TryGetProperty("tiene_interes", out var ti) && ti.ValueKind == JsonValueKind.True,
                    PorcentajeInteres = args.TryGetProperty("porcentaje_interes", out var pi) && pi.ValueKind == JsonValueKind.Number ? pi.GetDecimal() : 0m,
                    TipoInteres = args.TryGetProperty("tipo_interes", out var tp) && tp.ValueKind == JsonValueKind.String ? tp.GetString()?.Trim() ?? "Ninguno" : "Ninguno",
                    FrecuenciaInteres = args.TryGetProperty("frecuencia_interes", out var fi) && fi.ValueKind == JsonValueKind.String ? fi.GetString()?.Trim() : null,
                    InteresCalculado = args.TryGetProperty("interes_calculado", out var ic) && ic.ValueKind == JsonValueKind.Number ? ic.GetDecimal() : 0m,
                    TotalConInteres = args.TryGetProperty("total_con_interes", out var tci) && tci.ValueKind == JsonValueKind.Number ? tci.GetDecimal() : monto,
                };

                // The returned id is read from the debtor object after InsertarDeudor has run.
                BaseDatosLocal.InsertarDeudor(deudor);
                return new { exito = true, mensaje = $"Deudor '{nombreDeudor}' creado correctamente.", id = deudor.Id };
            }
            case "editar_deudor":
            {
                // The debtor is found by a positive id, or else by nombre_referencia. The name
                // lookup needs an exact name, ignoring case and surrounding spaces.
                var id = args.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number ? idEl.GetInt32() : 0;
                var nom = args.TryGetProperty("nombre_referencia", out var nrEl) && nrEl.ValueKind == JsonValueKind.String ? nrEl.GetString()?.Trim() ?? "" : "";

                Deudor? objetivo = null;
                if (id > 0)
                    objetivo = BaseDatosLocal.ObtenerDeudores().FirstOrDefault(d => d.Id == id);
                else if (!string.IsNullOrWhiteSpace(nom))
                    objetivo = BaseDatosLocal.ObtenerDeudores().FirstOrDefault(d => string.Equals(d.Nombre?.Trim(), nom, StringComparison.OrdinalIgnoreCase) && d.SaldoRestante > 0);

                if (objetivo == null)
                    return new { exito = false, razon = "No se encontró el deudor a editar. Pasa id o nombre_referencia." };

                // Each field changes only when supplied with the right JSON kind. Omitted fields
                // keep their stored values.
                if (args.TryGetProperty("nombre", out var nEl) && nEl.ValueKind == JsonValueKind.String)
                    objetivo.Nombre = nEl.GetString()?.Trim() ?? objetivo.Nombre;
                if (args.TryGetProperty("telefono", out var telEl) && telEl.ValueKind == JsonValueKind.String)
                    objetivo.Telefono = telEl.GetString()?.Trim() ?? objetivo.Telefono;
                if (args.TryGetProperty("concepto", out var cEl) && cEl.ValueKind == JsonValueKind.String)
                    objetivo.Concepto = cEl.GetString()?.Trim() ?? objetivo.Concepto;
                if (args.TryGetProperty("monto", out var mEl) && mEl.ValueKind == JsonValueKind.Number)
                    objetivo.MontoOriginal = mEl.GetDecimal();
                if (args.TryGetProperty("total_abonado", out var taEl) && taEl.ValueKind == JsonValueKind.Number)
                    objetivo.TotalAbonado = taEl.GetDecimal();
                // tiene_interes is applied only when it is a JSON boolean, so false can switch
                // interest off.
                if (args.TryGetProperty("tiene_interes", out var tiEl) && tiEl.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    objetivo.TieneInteres = tiEl.ValueKind == JsonValueKind.True;
                if (args.TryGetProperty("porcentaje_interes", out var piEl) && piEl.ValueKind == JsonValueKind.Number)
                    objetivo.PorcentajeInteres = piEl.GetDecimal();
                if (args.TryGetProperty("tipo_interes", out var tpEl) && tpEl.ValueKind == JsonValueKind.String)
                    objetivo.TipoInteres = tpEl.GetString()?.Trim() ?? objetivo.TipoInteres;
                // Once a frequency string is stored, this branch cannot reset it to null, because
                // only string values are applied.
                if (args.TryGetProperty("frecuencia_interes", out var fiEl) && fiEl.ValueKind == JsonValueKind.String)
                    objetivo.FrecuenciaInteres = fiEl.GetString()?.Trim();
                if (args.TryGetProperty("interes_calculado", out var icEl) && icEl.ValueKind == JsonValueKind.Number)
                    objetivo.InteresCalculado = icEl.GetDecimal();
                if (args.TryGetProperty("total_con_interes", out var tciEl) && tciEl.ValueKind == JsonValueKind.Number)
                    objetivo.TotalConInteres = tciEl.GetDecimal();

                // Totals are not recalculated here. saldoRestante in the reply is read from the
                // object after ActualizarDeudor has run.
                BaseDatosLocal.ActualizarDeudor(objetivo);
                return new
                {
                    exito = true,
                    mensaje = $"Deudor actualizado correctamente: {objetivo.Nombre}",
                    id = objetivo.Id,
                    nombre = objetivo.Nombre,
                    telefono = objetivo.Telefono,
                    concepto = objetivo.Concepto,
                    montoOriginal = objetivo.MontoOriginal,
                    totalAbonado = objetivo.TotalAbonado,
                    tieneInteres = objetivo.TieneInteres,
                    porcentajeInteres = objetivo.PorcentajeInteres,
                    tipoInteres = objetivo.TipoInteres,
                    frecuenciaInteres = objetivo.FrecuenciaInteres,
                    interesCalculado = objetivo.InteresCalculado,
                    totalConInteres = objetivo.TotalConInteres,
                    saldoRestante = objetivo.SaldoRestante
                };
            }
            // Unknown tool names return exito = false with a fixed razon, using the same shape as
            // other write failures.
            default: return new { exito = false, razon = "Herramienta desconocida." };
        }
    }

}
