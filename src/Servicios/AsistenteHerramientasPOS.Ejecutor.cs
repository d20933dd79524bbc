/*
 * Runs one named assistant tool against the point-of-sale data and returns an anonymous result
 * object. The tools read or change products, sales, debtors, promotions, cash-drawer shifts and
 * notebook entries. Read-only tools filter and cap what the stores load and return counts plus
 * trimmed projections. Writing tools follow a fixed order: read and normalize arguments, resolve
 * the target (an exact match or a list of candidates), check free-tier limits and duplicates, ask
 * for confirmation through ConfirmarEnPantallaAsync on the owner window, persist through the
 * matching store, and usually call RefrescarVistaActivaAsync. Validation problems come back as
 * exito=false with a mensaje rather than being thrown here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Punto_de_Venta.Datos;
using Punto_de_Venta.Modelos;

namespace Punto_de_Venta.Servicios
{
    public static partial class AsistenteHerramientasPOS
    {
        /// <summary>
        /// The nombre value selects a case. Values in args are read through the TienePropiedad and
        /// Extraer* helpers, and owner is passed only to the confirmation prompts. A negative
        /// confirmation always returns before anything is written. Tools that need one record share
        /// the same pattern: a null match with more than one candidate returns the candidates so
        /// the caller can ask again with an exact ID or name, and any other outcome returns a
        /// not-found message.
        /// </summary>
        public static async Task<object?> EjecutarHerramientaAsync(string nombre, JsonElement args, Window owner)
        {
            // Matching is on exact, case-sensitive tool names. Any name not listed falls through
            // to default, which returns an error object instead of throwing.
            switch (nombre)
            {
                case "consultar_stock_bajo":
                    {
                        // Whether the "limite" key is present chooses the filter mode. With limite
                        // 3, a product qualifies when Stock <= 3. Without the key, each product is
                        // compared with its own StockMinimo, and the fallback 5 is read but never
                        // used by the filter.
                        bool tieneLimite = TienePropiedad(args, "limite");
                        decimal limite = ExtraerDecimal(args, "limite", 5m);
                        // Sorting by ascending stock before Take(25) makes the most depleted
                        // products survive the cap. With 40 qualifying products, only the 25 with
                        // the lowest stock are returned.
                        var productos = ProductoDB.Load()
                            .Where(p => tieneLimite ? p.Stock <= limite : p.Stock <= p.StockMinimo)
                            .OrderBy(p => p.Stock)
                            .Take(25)
                            .Select(p => new
                            {
                                p.Id,
                                p.Codigo,
                                p.Nombre,
                                p.Categoria,
                                p.Stock,
                                p.StockMinimo,
                                p.Precio
                            })
                            .ToList();

                        // limite is sent as null when the key was absent, so the reply shows
                        // whether a fixed threshold or each product's StockMinimo was applied.
                        return new
                        {
                            cantidad = productos.Count,
                            limite = tieneLimite ? limite : (decimal?)null,
                            productos
                        };
                    }

                case "buscar_productos":
                    {
                        // The query is not trimmed. A null, empty or whitespace value turns the
                        // filter off, so the first 20 products in load order are returned.
                        string q = ExtraerTexto(args, "consulta");
                        // The search is a case-insensitive substring match on name, code or
                        // category. There is no ordering, so the 20-item cap keeps whichever
                        // matches come first from ProductoDB.Load.
                        var productos = ProductoDB.Load()
                            .Where(p => string.IsNullOrWhiteSpace(q) ||
                                        p.Nombre.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                                        p.Codigo.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                                        p.Categoria.Contains(q, StringComparison.OrdinalIgnoreCase))
                            .Take(20)
                            .Select(p => new
                            {
                                p.Id,
                                p.Codigo,
                                p.Nombre,
                                p.Categoria,
                                p.Costo,
                                p.Precio,
                                p.Ganancia,
                                p.Stock,
                                p.StockMinimo
                            })
                            .ToList();

                        return new { cantidad = productos.Count, productos };
                    }

                case "consultar_resumen_ventas":
                    {
                        // dias is forced to at least 1. With dias 7, inicio is today minus 6 days,
                        // which covers seven calendar days including today. With 0 or a negative
                        // value, the window shrinks to today only.
                        int dias = Math.Max(1, ExtraerEntero(args, "dias", 1));
                        var inicio = DateTime.Today.AddDays(-(dias - 1));
                        // Cancelada and Abono are excluded. Abierta counts: checkout keeps paid
                        // sales Abierta until the shift is cut.
                        var ventas = VentaDB.Load()
                            .Where(v => v.Estado != "Cancelada" && v.Estado != "Abono" && v.FechaHora.Date >= inicio)
                            .ToList();

                        // Both totals are taken over the already filtered list, so cancelled sales
                        // and debtor payments recorded as "Abono" sales never enter them.
                        decimal totalVentas = ventas.Sum(v => v.Total);
                        decimal gananciaEstimada = ventas.Sum(v => v.GananciaTotal);
                        // Detail lines are grouped by product name ignoring case, so "Leche" and
                        // "LECHE" merge under the first spelling seen. Revenue per group is Precio
                        // * Cantidad. For example, 3 units at 12 plus 2 units at 12 gives unidades
                        // 5 and total 60. Only the five highest totals are kept.
                        var topProductos = ventas
                            .SelectMany(v => v.Productos)
                            .GroupBy(d => d.Nombre, StringComparer.OrdinalIgnoreCase)
                            .Select(g => new
                            {
                                nombre = g.Key,
                                unidades = g.Sum(x => x.Cantidad),
                                total = g.Sum(x => x.Precio * x.Cantidad)
                            })
                            .OrderByDescending(x => x.total)
                            .Take(5)
                            .ToList();

                        // fechaInicio uses the invariant culture, so the date string looks the
                        // same whatever the machine's regional settings are.
                        return new
                        {
                            dias,
                            fechaInicio = inicio.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                            ventasRegistradas = ventas.Count,
                            totalVentas,
                            gananciaEstimada,
                            topProductos
                        };
                    }

                case "consultar_deudores":
                    {
                        // The filter is trimmed. A blank value disables name filtering and returns
                        // all debtors, subject to the cap below.
                        string filtro = ExtraerTexto(args, "nombre").Trim();
                        bool filtrarNombre = !string.IsNullOrWhiteSpace(filtro);

                        // Sorting by SaldoRestante descending before Take(25) makes the largest
                        // outstanding balances survive the cap.
                        var deudores = PrestamoDB.Load()
                            .Where(d => !filtrarNombre ||
                                d.Nombre.Contains(filtro, StringComparison.OrdinalIgnoreCase))
                            .OrderByDescending(d => d.SaldoRestante)
                            .Take(25)
                            .Select(d => new
                            {
                                d.Id,
                                d.Nombre,
                                d.Telefono,
                                d.Concepto,
                                d.MontoOriginal,
                                d.TotalAbonado,
                                d.TieneInteres,
                                d.PorcentajeInteres,
                                d.TipoInteres,
                                d.FrecuenciaInteres,
                                d.InteresCalculado,
                                d.TotalConInteres,
                                d.SaldoRestante
                            })
                            .ToList();

                        // saldoTotalEnPantalla sums only the up to 25 debtors returned, not every
                        // debtor. With 30 debtors, the five smallest balances are left out of this
                        // figure.
                        return new
                        {
                            cantidad = deudores.Count,
                            saldoTotalEnPantalla = deudores.Sum(d => d.SaldoRestante),
                            deudores
                        };
                    }

                case "crear_producto":
                    {
                        // The name is trimmed before the blank check, so a name of only spaces is
                        // rejected with the message below.
                        var nom = ExtraerTexto(args, "nombre").Trim();
                        if (string.IsNullOrWhiteSpace(nom))
                            return new { exito = false, mensaje = "El nombre del producto es obligatorio." };

                        // The barcode is optional. An empty code skips the duplicate-code check
                        // further down, so several products may share an empty code.
                        var cod = ExtraerTexto(args, "codigo").Trim();

                        // Validacion de limite gratuito
                        var productosExistentes = ProductoDB.Load();
                        // Without Premium, the count of products already stored is capped at 400.
                        // At 399 one more can be added. At 400, every further attempt returns the
                        // limit message before any other validation on name or code runs.
                        if (!LicenciaService.EsPremium() && productosExistentes.Count >= 400)
                            return new { exito = false, mensaje = "Limite gratuito de 400 productos alcanzado. Activa Premium para agregar mas." };

                        // Validar nombre duplicado
                        if (productosExistentes.Any(p => p.Nombre.Equals(nom, StringComparison.OrdinalIgnoreCase)))
                            return new { exito = false, mensaje = $"Ya existe un producto llamado '{nom}' en el inventario." };

                        // Validar codigo duplicado
                        if (!string.IsNullOrWhiteSpace(cod) &&
                            productosExistentes.Any(p => p.Codigo.Equals(cod, StringComparison.OrdinalIgnoreCase)))
                            return new { exito = false, mensaje = $"Ya existe un producto con el codigo de barras '{cod}'." };

                        // A blank category becomes "General", the same default the batch creation
                        // uses.
                        var categoria = ExtraerTexto(args, "categoria").Trim();
                        if (string.IsNullOrWhiteSpace(categoria))
                            categoria = "General";
                        // Money values are rounded to 2 decimals and stock values to 3 before
                        // negatives are clamped to 0. For example, a costo of -3.456 rounds to
                        // -3.46 and then becomes 0. stockMinimo falls back to 5 when
                        // ExtraerDecimal uses its default.
                        var costo = Math.Max(0m, Math.Round(ExtraerDecimal(args, "costo", 0m), 2));
                        var precio = Math.Max(0m, Math.Round(ExtraerDecimal(args, "precio", 0m), 2));
                        var stock = Math.Max(0m, Math.Round(ExtraerDecimal(args, "stock", 0m), 3));
                        var stockMinimo = Math.Max(0m, Math.Round(ExtraerDecimal(args, "stockMinimo", 5m), 3));
                        // seVendePorPeso is passed with false as its fallback. It is stored on the
                        // product but not shown in the confirmation text.
                        var seVendePorPeso = ExtraerBool(args, "seVendePorPeso", false);

                        // Confirmacion obligatoria antes de alta
                        var confirmar = await ConfirmarEnPantallaAsync(
                            owner,
                            "Confirmar Alta por IA",
                            $"¿Deseas agregar este producto al inventario?\n\nNombre: {nom}\nCategoria: {categoria}\nCosto: {costo:C2}\nPrecio: {precio:C2}\nStock: {stock:0.###}\nStock minimo: {stockMinimo:0.###}",
                            MessageBoxImage.Question).ConfigureAwait(false);

                        // A rejected confirmation returns before an Id is requested or anything is
                        // saved.
                        if (!confirmar)
                            return new { exito = false, mensaje = "El usuario cancelo la creacion del producto." };

                        // Ganancia is derived as precio minus costo and is not clamped. Precio
                        // 15.00 with costo 10.50 gives 4.50, while precio 5 with costo 8 gives
                        // -3.00.
                        var nuevo = new Producto
                        {
                            Id = ProductoDB.ObtenerSiguienteId(),
                            Codigo = cod,
                            Nombre = nom,
                            Categoria = categoria,
                            Costo = costo,
                            Precio = precio,
                            Ganancia = Math.Round(precio - costo, 2),
                            Stock = stock,
                            StockMinimo = stockMinimo,
                            SeVendePorPeso = seVendePorPeso
                        };

                        // Save receives a one-element array, the same store call that updates and
                        // batch creation use.
                        ProductoDB.Save(new[] { nuevo });
                        // The refresh runs only after the save returns, so a refreshed view
                        // includes the new product.
                        await RefrescarVistaActivaAsync().ConfigureAwait(false);

                        return new
                        {
                            exito = true,
                            productoId = nuevo.Id,
                            nombre = nuevo.Nombre,
                            precio = nuevo.Precio,
                            stockMinimo = nuevo.StockMinimo
                        };
                    }

                case "actualizar_producto":
                    {
                        // BuscarProductoObjetivo returns either a single match or a candidate
                        // list. Both the null-match branch and the not-found branch depend on that
                        // pair.
                        var (encontrado, posibles) = BuscarProductoObjetivo(args);
                        if (encontrado == null)
                        {
                            // More than one candidate means an ambiguous request. The reply lists
                            // each candidate's ID, code, name, price and stock so the caller can
                            // retry with an exact ID or name.
                            if (posibles.Count > 1)
                                return new
                                {
                                    exito = false,
                                    mensaje = "Se encontraron varios productos parecidos. Indica el ID o nombre exacto.",
                                    candidatos = posibles.Select(p => new
                                    {
                                        p.Id,
                                        p.Codigo,
                                        p.Nombre,
                                        p.Precio,
                                        p.Stock,
                                        p.StockMinimo
                                    })
                                };

                            // This branch is reached when there is no match and at most one
                            // candidate, which is reported as not found.
                            return new { exito = false, mensaje = "No se encontro ningun producto que coincida." };
                        }

                        // Each field starts from the stored product and is replaced only when its
                        // key is present. Name and category also ignore blank values, but a
                        // present blank nuevoCodigo clears the code. Costo, Precio and StockMinimo
                        // are rounded and clamped at 0. Stock is copied here and adjusted after
                        // the duplicate checks, and ContarComoUnaPieza is always kept.
                        var editado = new Producto
                        {
                            Id = encontrado.Id,
                            Codigo = TienePropiedad(args, "nuevoCodigo") ? ExtraerTexto(args, "nuevoCodigo").Trim() : encontrado.Codigo,
                            Nombre = TienePropiedad(args, "nuevoNombre") && !string.IsNullOrWhiteSpace(ExtraerTexto(args, "nuevoNombre")) ? ExtraerTexto(args, "nuevoNombre").Trim() : encontrado.Nombre,
                            Categoria = TienePropiedad(args, "nuevaCategoria") && !string.IsNullOrWhiteSpace(ExtraerTexto(args, "nuevaCategoria")) ? ExtraerTexto(args, "nuevaCategoria").Trim() : encontrado.Categoria,
                            Costo = TienePropiedad(args, "nuevoCosto") ? Math.Max(0m, Math.Round(ExtraerDecimal(args, "nuevoCosto", encontrado.Costo), 2)) : encontrado.Costo,
                            Precio = TienePropiedad(args, "nuevoPrecio") ? Math.Max(0m, Math.Round(ExtraerDecimal(args, "nuevoPrecio", encontrado.Precio), 2)) : encontrado.Precio,
                            Stock = encontrado.Stock,
                            StockMinimo = TienePropiedad(args, "nuevoStockMinimo") ? Math.Max(0m, Math.Round(ExtraerDecimal(args, "nuevoStockMinimo", encontrado.StockMinimo), 3)) : encontrado.StockMinimo,
                            SeVendePorPeso = TienePropiedad(args, "seVendePorPeso") ? ExtraerBool(args, "seVendePorPeso", encontrado.SeVendePorPeso) : encontrado.SeVendePorPeso,
                            PedirCantidadAlCobrar = TienePropiedad(args, "pedirCantidadAlCobrar") ? ExtraerBool(args, "pedirCantidadAlCobrar", encontrado.PedirCantidadAlCobrar) : encontrado.PedirCantidadAlCobrar,
                            ContarComoUnaPieza = encontrado.ContarComoUnaPieza
                        };

                        // Validar nombre duplicado en otro producto
                        var todos = ProductoDB.Load();
                        // Products with the same Id are excluded, so keeping the current name, or
                        // changing only its letter case, does not count as a duplicate.
                        if (todos.Any(p => p.Nombre.Equals(editado.Nombre, StringComparison.OrdinalIgnoreCase) && p.Id != editado.Id))
                            return new { exito = false, mensaje = $"Ya existe otro producto llamado '{editado.Nombre}'." };

                        // Validar codigo duplicado en otro producto
                        if (!string.IsNullOrWhiteSpace(editado.Codigo) &&
                            todos.Any(p => p.Codigo.Equals(editado.Codigo, StringComparison.OrdinalIgnoreCase) && p.Id != editado.Id))
                            return new { exito = false, mensaje = $"Ya existe otro producto con el codigo de barras '{editado.Codigo}'." };

                        // nuevoStock wins over sumarStock. When both keys are sent, sumarStock is
                        // ignored and the stock is set to the absolute value.
                        if (TienePropiedad(args, "nuevoStock"))
                        {
                            editado.Stock = Math.Max(0m, Math.Round(ExtraerDecimal(args, "nuevoStock", encontrado.Stock), 3));
                        }
                        else if (TienePropiedad(args, "sumarStock"))
                        {
                            // sumarStock may be negative. With Stock 10, sumarStock -4 gives 6,
                            // while -15 gives -5, which is clamped to 0. Rounding to 3 decimals
                            // happens after the addition.
                            var add = ExtraerDecimal(args, "sumarStock", 0m);
                            editado.Stock = Math.Max(0m, Math.Round(encontrado.Stock + add, 3));
                        }

                        // Ganancia is always recomputed from the final Precio and Costo. A change
                        // to only one of them still updates the margin: costo 8 to 9 with precio
                        // 12 gives 3.00.
                        editado.Ganancia = Math.Round(editado.Precio - editado.Costo, 2);

                        // The summary shows old and new values for name, category, costo, precio,
                        // stock and stock minimum. Code and the selling flags change without
                        // appearing in this text.
                        string resumenCambio =
                            $"¿Aplicar estos cambios a #{encontrado.Id} ({encontrado.Nombre})?\n\n" +
                            $"Nombre: {encontrado.Nombre} -> {editado.Nombre}\n" +
                            $"Categoria: {encontrado.Categoria} -> {editado.Categoria}\n" +
                            $"Costo: {encontrado.Costo:C2} -> {editado.Costo:C2}\n" +
                            $"Precio: {encontrado.Precio:C2} -> {editado.Precio:C2}\n" +
                            $"Stock: {encontrado.Stock:0.###} -> {editado.Stock:0.###}\n" +
                            $"Stock minimo: {encontrado.StockMinimo:0.###} -> {editado.StockMinimo:0.###}";

                        var confirmar = await ConfirmarEnPantallaAsync(owner, "Confirmar Edicion por IA", resumenCambio, MessageBoxImage.Question).ConfigureAwait(false);
                        if (!confirmar)
                            return new { exito = false, mensaje = "El usuario cancelo la modificacion." };

                        // Save receives the whole rebuilt object. Every field not overridden above
                        // keeps the stored value copied from encontrado.
                        ProductoDB.Save(new[] { editado });
                        await RefrescarVistaActivaAsync().ConfigureAwait(false);

                        return new
                        {
                            exito = true,
                            productoId = editado.Id,
                            nombre = editado.Nombre,
                            categoria = editado.Categoria,
                            costo = editado.Costo,
                            precio = editado.Precio,
                            stock = editado.Stock,
                            stockMinimo = editado.StockMinimo
                        };
                    }

                case "ajustar_precios_categoria":
                    {
                        // The category is trimmed and required. The match below is exact apart
                        // from letter case, not a substring match.
                        var categoria = ExtraerTexto(args, "categoria").Trim();
                        if (string.IsNullOrWhiteSpace(categoria))
                            return new { exito = false, mensaje = "Debes indicar la categoria." };

                        // Presence of the keys, not their values, decides which adjustments apply.
                        // Both can apply together, and at least one is required.
                        bool tienePorcentaje = TienePropiedad(args, "porcentaje");
                        bool tieneFijo = TienePropiedad(args, "montoFijo");

                        if (!tienePorcentaje && !tieneFijo)
                            return new { exito = false, mensaje = "Indica un porcentaje o un montoFijo." };

                        // Both values are read with 0 as the fallback, but each is used only when
                        // its presence flag is set.
                        decimal porcentaje = ExtraerDecimal(args, "porcentaje", 0m);
                        decimal montoFijo = ExtraerDecimal(args, "montoFijo", 0m);

                        var objetivos = ProductoDB.Load()
                            .Where(p => p.Categoria.Equals(categoria, StringComparison.OrdinalIgnoreCase))
                            .ToList();

                        // An unknown or empty category returns before any confirmation is shown.
                        if (objetivos.Count == 0)
                            return new { exito = false, mensaje = $"No se encontraron productos en la categoria '{categoria}'." };

                        var editados = new List<Producto>();
                        var preview = new List<string>();
                        foreach (var p in objetivos)
                        {
                            // The percentage is applied first and the fixed amount second. Precio
                            // 100 with porcentaje 10 and montoFijo -5 gives 110 - 5 = 105.
                            decimal nuevoPrecio = p.Precio;
                            if (tienePorcentaje)
                                nuevoPrecio *= (1m + porcentaje / 100m);
                            if (tieneFijo)
                                nuevoPrecio += montoFijo;

                            // Rounding to cents comes before the clamp. A porcentaje of -150 turns
                            // 100 into -50, which becomes 0.
                            nuevoPrecio = Math.Max(0m, Math.Round(nuevoPrecio, 2));

                            // Only the first 8 products get a preview line. The remaining count is
                            // appended to the confirmation text below.
                            if (preview.Count < 8)
                                preview.Add($"• {p.Nombre}: {p.Precio:C2} -> {nuevoPrecio:C2}");

                            // A new Producto copies every field except Precio and Ganancia, so the
                            // save does not change stock, codes or flags. Ganancia uses the new
                            // price: a new price of 105 with costo 70 gives 35.00.
                            editados.Add(new Producto
                            {
                                Id = p.Id,
                                Codigo = p.Codigo,
                                Nombre = p.Nombre,
                                Categoria = p.Categoria,
                                Costo = p.Costo,
                                Precio = nuevoPrecio,
                                Ganancia = Math.Round(nuevoPrecio - p.Costo, 2),
                                Stock = p.Stock,
                                StockMinimo = p.StockMinimo,
                                PedirCantidadAlCobrar = p.PedirCantidadAlCobrar,
                                SeVendePorPeso = p.SeVendePorPeso,
                                ContarComoUnaPieza = p.ContarComoUnaPieza
                            });
                        }

                        // Above 8 products a tail line is added. With 11 products, the text ends
                        // with "... y 3 mas."
                        string detalle =
                            $"Se actualizaran {editados.Count} productos de '{categoria}':\n\n" +
                            string.Join("\n", preview) +
                            (editados.Count > 8 ? $"\n... y {editados.Count - 8} mas." : string.Empty);

                        var confirmar = await ConfirmarEnPantallaAsync(owner, "Confirmar Ajuste Masivo por IA", detalle, MessageBoxImage.Question).ConfigureAwait(false);
                        if (!confirmar)
                            return new { exito = false, mensaje = "El usuario cancelo el ajuste masivo." };

                        // All adjusted products go to Save in one call after a single confirmation
                        // for the whole category.
                        ProductoDB.Save(editados);
                        await RefrescarVistaActivaAsync().ConfigureAwait(false);

                        return new
                        {
                            exito = true,
                            categoria,
                            productosActualizados = editados.Count
                        };
                    }

                case "eliminar_producto":
                    {
                        // Same target resolution as the update, but the candidate list carries
                        // fewer fields.
                        var (encontrado, posibles) = BuscarProductoObjetivo(args);
                        if (encontrado == null)
                        {
                            if (posibles.Count > 1)
                                return new
                                {
                                    exito = false,
                                    mensaje = "Se encontraron varios productos parecidos. Indica el ID o nombre exacto.",
                                    candidatos = posibles.Select(p => new { p.Id, p.Codigo, p.Nombre, p.Precio })
                                };

                            return new { exito = false, mensaje = "No se encontro el producto a eliminar." };
                        }

                        // The prompt uses the exclamation icon and repeats the ID, code, price and
                        // stock so the exact record can be checked before a permanent delete.
                        var confirmar = await ConfirmarEnPantallaAsync(
                            owner,
                            "Confirmar Eliminacion por IA",
                            $"¿Seguro que deseas eliminar permanentemente del inventario?\n\nID #{encontrado.Id}: {encontrado.Nombre}\nCodigo: {encontrado.Codigo}\nPrecio: {encontrado.Precio:C2}\nStock: {encontrado.Stock:0.###}",
                            MessageBoxImage.Exclamation).ConfigureAwait(false);

                        if (!confirmar)
                            return new { exito = false, mensaje = "El usuario cancelo la eliminacion." };

                        // Deletion is by Id only. The reply echoes the values read before the
                        // delete.
                        ProductoDB.Delete(encontrado.Id);
                        await RefrescarVistaActivaAsync().ConfigureAwait(false);

                        return new { exito = true, productoId = encontrado.Id, nombre = encontrado.Nombre };
                    }

                case "crear_deudor":
                    {
                        // The customer name is trimmed and required. It is also the key for
                        // merging into an existing debt below.
                        var nom = ExtraerTexto(args, "nombre").Trim();
                        if (string.IsNullOrWhiteSpace(nom))
                            return new { exito = false, mensaje = "El nombre del cliente es obligatorio." };

                        // The amount is rounded to cents before the positive check. For example,
                        // 0.004 rounds to 0.00 and is rejected.
                        var monto = Math.Round(ExtraerDecimal(args, "monto", 0m), 2);
                        if (monto <= 0m)
                            return new { exito = false, mensaje = "El monto debe ser mayor a $0.00." };

                        // Phone is optional. A blank concept becomes the default "Prestamo /
                        // Fiado" text.
                        var tel = ExtraerTexto(args, "telefono").Trim();
                        var concepto = ExtraerTexto(args, "concepto").Trim();
                        if (string.IsNullOrWhiteSpace(concepto))
                            concepto = "Prestamo / Fiado";

                        // The lookup is an exact, case-insensitive name match. When several
                        // debtors share the name, the one with the highest Id receives the amount.
                        var deudoresLoad = PrestamoDB.Load();
                        var existente = deudoresLoad
                            .Where(d => d.Nombre.Equals(nom, StringComparison.OrdinalIgnoreCase))
                            .OrderByDescending(d => d.Id)
                            .FirstOrDefault();

                        // The merge path runs before the free-tier check, so an existing customer
                        // can receive more debt even when the limit of 5 is reached. Interest
                        // arguments are not read on this path, and the debtor's current terms are
                        // kept.
                        if (existente != null)
                        {
                            // Both projections use the values from before the update. With
                            // MontoOriginal 500, SaldoRestante 300 and monto 200, the prompt shows
                            // a new balance of 500, and MontoOriginal becomes 700.
                            var nuevoMonto = existente.MontoOriginal + monto;
                            decimal nuevoSaldo = existente.SaldoRestante + monto;

                            var confirmarSuma = await ConfirmarEnPantallaAsync(
                                owner,
                                "Confirmar Suma a Deuda por IA",
                                $"El cliente '{existente.Nombre}' ya tiene una cuenta pendiente.\n\nSaldo actual: {existente.SaldoRestante:C2}\nMonto a sumar: {monto:C2}\nConcepto: {concepto}\nNuevo saldo restante: {nuevoSaldo:C2}\n\n¿Deseas sumar este monto a su cuenta?",
                                MessageBoxImage.Question).ConfigureAwait(false);

                            if (!confirmarSuma)
                                return new { exito = false, mensaje = "El usuario cancelo la operacion." };

                            // This is called before MontoOriginal is raised, so it sees the
                            // principal as it was before this addition.
                            existente.ConsolidarInteresYReiniciarPeriodo();
                            existente.MontoOriginal = nuevoMonto;
                            // Concepts accumulate with "; " as separator. An existing "Fiado" plus
                            // "Leche" becomes "Fiado; Leche".
                            existente.Concepto = string.IsNullOrWhiteSpace(existente.Concepto) ? concepto : existente.Concepto + "; " + concepto;
                            // The stored phone is replaced only when a non-blank one was sent.
                            if (!string.IsNullOrWhiteSpace(tel))
                                existente.Telefono = tel;

                            PrestamoDB.Save(new[] { existente });
                            await RefrescarVistaActivaAsync().ConfigureAwait(false);

                            return new
                            {
                                exito = true,
                                fusionado = true,
                                deudorId = existente.Id,
                                nombre = existente.Nombre,
                                saldoRestante = existente.SaldoRestante
                            };
                        }

                        // The free limit counts every loaded debtor, including those with a zero
                        // balance. Five stored debtors block a sixth.
                        if (!LicenciaService.EsPremium() && deudoresLoad.Count >= 5)
                            return new { exito = false, mensaje = "Limite gratuito de 5 deudores alcanzado. Activa Premium para registrar mas." };

                        // The interest fields are read only for new debtors. Type and frequency
                        // are normalized so stored values share one spelling.
                        bool tieneInteres = ExtraerBool(args, "tieneInteres", false);
                        decimal porcentajeInteres = Math.Max(0m, Math.Round(ExtraerDecimal(args, "porcentajeInteres", 0m), 2));
                        string tipoInteres = NormalizarTipoInteres(ExtraerTexto(args, "tipoInteres"));
                        string frecuenciaInteres = NormalizarFrecuenciaInteres(ExtraerTexto(args, "frecuenciaInteres"));

                        // porcentajeInteres also holds the fixed amount when the type is
                        // MontoFijo, so a positive value is required in either case once interest
                        // is on.
                        if (tieneInteres && porcentajeInteres <= 0m)
                            return new { exito = false, mensaje = "Si habilitas interes, indica un porcentaje o monto mayor a 0." };

                        // The same number is shown as currency for the "MontoFijo" type and as a
                        // percentage for any other type. For example, 50 shows as a currency
                        // amount for MontoFijo or as 50% otherwise.
                        string resumenInteres = tieneInteres
                            ? $"\nInteres: {(tipoInteres == "MontoFijo" ? $"{porcentajeInteres:C2}" : $"{porcentajeInteres:0.##}%")} ({tipoInteres}, {frecuenciaInteres})"
                            : string.Empty;

                        var confirmar = await ConfirmarEnPantallaAsync(
                            owner,
                            "Confirmar Nuevo Deudor por IA",
                            $"¿Deseas registrar este prestamo?\n\nCliente: {nom}\nTelefono: {(string.IsNullOrWhiteSpace(tel) ? "(sin telefono)" : tel)}\nConcepto: {concepto}\nMonto: {monto:C2}{resumenInteres}",
                            MessageBoxImage.Question).ConfigureAwait(false);

                        if (!confirmar)
                            return new { exito = false, mensaje = "El usuario cancelo el registro del deudor." };

                        // TotalAbonado starts at 0, and FechaInicioInteres is stamped with the
                        // current time when the record is built. The reply reads Id,
                        // InteresCalculado and SaldoRestante from this same object after Save.
                        var nuevoDeudor = new Deudor
                        {
                            Id = 0,
                            Nombre = nom,
                            Telefono = tel,
                            Concepto = concepto,
                            MontoOriginal = monto,
                            TotalAbonado = 0m,
                            TieneInteres = tieneInteres,
                            PorcentajeInteres = porcentajeInteres,
                            TipoInteres = tipoInteres,
                            FrecuenciaInteres = frecuenciaInteres,
                            FechaInicioInteres = DateTime.Now
                        };

                        PrestamoDB.Save(new[] { nuevoDeudor });
                        await RefrescarVistaActivaAsync().ConfigureAwait(false);

                        return new
                        {
                            exito = true,
                            deudorId = nuevoDeudor.Id,
                            nombre = nuevoDeudor.Nombre,
                            montoOriginal = nuevoDeudor.MontoOriginal,
                            tieneInteres = nuevoDeudor.TieneInteres,
                            interesCalculado = nuevoDeudor.InteresCalculado,
                            saldoRestante = nuevoDeudor.SaldoRestante
                        };
                    }

                case "actualizar_deudor":
                    {
                        // Same candidate-or-match resolution used for products, applied to
                        // debtors.
                        var (objetivo, posibles) = BuscarDeudorObjetivo(args);
                        if (objetivo == null)
                        {
                            if (posibles.Count > 1)
                                return new
                                {
                                    exito = false,
                                    mensaje = "Se encontraron varios deudores parecidos. Indica el ID o nombre exacto.",
                                    candidatos = posibles.Select(d => new
                                    {
                                        d.Id,
                                        d.Nombre,
                                        d.Telefono,
                                        d.SaldoRestante
                                    })
                                };

                            return new { exito = false, mensaje = "No se encontro ningun deudor que coincida." };
                        }

                        // A blank new name is ignored. In contrast, a present but blank
                        // nuevoTelefono clears the phone.
                        var nuevoNombre = TienePropiedad(args, "nuevoNombre") && !string.IsNullOrWhiteSpace(ExtraerTexto(args, "nuevoNombre"))
                            ? ExtraerTexto(args, "nuevoNombre").Trim()
                            : objetivo.Nombre;

                        var nuevoTelefono = TienePropiedad(args, "nuevoTelefono") ? ExtraerTexto(args, "nuevoTelefono").Trim() : objetivo.Telefono;
                        var nuevoConcepto = TienePropiedad(args, "nuevoConcepto") && !string.IsNullOrWhiteSpace(ExtraerTexto(args, "nuevoConcepto"))
                            ? ExtraerTexto(args, "nuevoConcepto").Trim()
                            : objetivo.Concepto;

                        // The new principal is rounded but not clamped. The positive and
                        // already-paid checks below are its only limits.
                        decimal nuevoMonto = TienePropiedad(args, "nuevoMontoOriginal")
                            ? Math.Round(ExtraerDecimal(args, "nuevoMontoOriginal", objetivo.MontoOriginal), 2)
                            : objetivo.MontoOriginal;

                        // Every interest field falls back to the stored value when its key is
                        // absent. Type and frequency also ignore blank values.
                        bool nuevoTieneInteres = TienePropiedad(args, "tieneInteres") ? ExtraerBool(args, "tieneInteres", objetivo.TieneInteres) : objetivo.TieneInteres;
                        decimal nuevoPorcentaje = TienePropiedad(args, "porcentajeInteres")
                            ? Math.Max(0m, Math.Round(ExtraerDecimal(args, "porcentajeInteres", objetivo.PorcentajeInteres), 2))
                            : objetivo.PorcentajeInteres;

                        string nuevoTipoInteres = TienePropiedad(args, "tipoInteres") && !string.IsNullOrWhiteSpace(ExtraerTexto(args, "tipoInteres"))
                            ? NormalizarTipoInteres(ExtraerTexto(args, "tipoInteres"))
                            : objetivo.TipoInteres;

                        string nuevaFrecuencia = TienePropiedad(args, "frecuenciaInteres") && !string.IsNullOrWhiteSpace(ExtraerTexto(args, "frecuenciaInteres"))
                            ? NormalizarFrecuenciaInteres(ExtraerTexto(args, "frecuenciaInteres"))
                            : objetivo.FrecuenciaInteres;

                        // Validation runs only after all new values are computed, so one message
                        // covers a value that came from args or from the stored record.
                        if (nuevoMonto <= 0m)
                            return new { exito = false, mensaje = "El monto original debe ser mayor a $0.00." };

                        // The principal cannot drop below what was already paid. With TotalAbonado
                        // 300, a new principal of 250 is rejected and 300 is accepted.
                        if (nuevoMonto < objetivo.TotalAbonado)
                            return new { exito = false, mensaje = $"El monto original ({nuevoMonto:C2}) no puede ser menor a lo ya abonado ({objetivo.TotalAbonado:C2})." };

                        // The same rule as at creation applies to the combined new state, so
                        // enabling interest without a positive rate or amount fails.
                        if (nuevoTieneInteres && nuevoPorcentaje <= 0m)
                            return new { exito = false, mensaje = "Si habilitas interes, indica un porcentaje o monto mayor a 0." };

                        // The interest line shows the raw number without a % or currency sign,
                        // followed by type and frequency, or "Desactivado" when interest is off.
                        string resumenCambio =
                            $"Deudor ID #{objetivo.Id}: {objetivo.Nombre}\n\n" +
                            $"Nombre: {objetivo.Nombre} -> {nuevoNombre}\n" +
                            $"Telefono: {objetivo.Telefono} -> {nuevoTelefono}\n" +
                            $"Concepto: {objetivo.Concepto} -> {nuevoConcepto}\n" +
                            $"Monto original: {objetivo.MontoOriginal:C2} -> {nuevoMonto:C2}\n" +
                            $"Interes: {(nuevoTieneInteres ? $"{nuevoPorcentaje:0.##} ({nuevoTipoInteres}, {nuevaFrecuencia})" : "Desactivado")}";

                        var confirmar = await ConfirmarEnPantallaAsync(owner, "Confirmar Edicion de Deudor por IA", resumenCambio, MessageBoxImage.Question).ConfigureAwait(false);
                        if (!confirmar)
                            return new { exito = false, mensaje = "El usuario cancelo la modificacion." };

                        // Si el interes se desactiva, se descarta lo acumulado.
                        if (!nuevoTieneInteres)
                        {
                            // Turning interest off discards any accumulated interest.
                            objetivo.InteresAcumulado = 0m;
                        }
                        else if (!objetivo.TieneInteres)
                        {
                            // Turning interest on for a debtor that had none starts clean, with no
                            // accumulated amount and a new start date.
                            objetivo.InteresAcumulado = 0m;
                            objetivo.FechaInicioInteres = DateTime.Now;
                        }
                        else if (!string.Equals(objetivo.FrecuenciaInteres, nuevaFrecuencia, StringComparison.OrdinalIgnoreCase) ||
                                 !string.Equals(objetivo.TipoInteres, nuevoTipoInteres, StringComparison.OrdinalIgnoreCase) ||
                                 objetivo.PorcentajeInteres != nuevoPorcentaje)
                        {
                            // When interest stays on but rate, type or frequency change,
                            // consolidation runs before the new terms are assigned below, so the
                            // period so far is settled under the old terms. When none of these
                            // changed, the accumulated interest is left as it is.
                            objetivo.ConsolidarInteresYReiniciarPeriodo();
                        }

                        // The assignments come after the interest handling above, because that
                        // handling must see the previous terms on the object.
                        objetivo.Nombre = nuevoNombre;
                        objetivo.Telefono = nuevoTelefono;
                        objetivo.Concepto = nuevoConcepto;
                        objetivo.MontoOriginal = nuevoMonto;
                        objetivo.TieneInteres = nuevoTieneInteres;
                        objetivo.PorcentajeInteres = nuevoPorcentaje;
                        objetivo.TipoInteres = nuevoTipoInteres;
                        objetivo.FrecuenciaInteres = nuevaFrecuencia;

                        PrestamoDB.Save(new[] { objetivo });
                        await RefrescarVistaActivaAsync().ConfigureAwait(false);

                        return new
                        {
                            exito = true,
                            deudorId = objetivo.Id,
                            nombre = objetivo.Nombre,
                            montoOriginal = objetivo.MontoOriginal,
                            tieneInteres = objetivo.TieneInteres,
                            interesCalculado = objetivo.InteresCalculado,
                            saldoRestante = objetivo.SaldoRestante
                        };
                    }

                case "registrar_abono_deudor":
                    {
                        // An open cash shift is required, and it is checked before the debtor is
                        // resolved, because the payment is recorded as a cash movement and a sale.
                        var turno = TurnoCajaManager.ObtenerTurnoActivo();
                        if (turno == null)
                            return new { exito = false, mensaje = "Debes abrir turno de caja (ingresar un fondo) para registrar abonos." };

                        var (objetivo, posibles) = BuscarDeudorObjetivo(args);
                        if (objetivo == null)
                        {
                            if (posibles.Count > 1)
                                return new
                                {
                                    exito = false,
                                    mensaje = "Se encontraron varios deudores parecidos. Indica el ID o nombre exacto.",
                                    candidatos = posibles.Select(d => new { d.Id, d.Nombre, d.Telefono, d.SaldoRestante })
                                };

                            return new { exito = false, mensaje = "No se encontro ningun deudor que coincida." };
                        }

                        // A debtor with no remaining balance cannot take a payment, which is
                        // reported before the amount is read.
                        if (objetivo.SaldoRestante <= 0m)
                            return new { exito = false, mensaje = $"El deudor '{objetivo.Nombre}' ya tiene su cuenta liquidada ($0.00)." };

                        // The amount is rounded to cents, then must be positive and no larger than
                        // the balance. With a balance of 120.50, a payment of 150 is rejected and
                        // 120.50 is accepted.
                        var monto = Math.Round(ExtraerDecimal(args, "monto", 0m), 2);
                        if (monto <= 0m)
                            return new { exito = false, mensaje = "El monto del abono debe ser mayor a $0.00." };

                        if (monto > objetivo.SaldoRestante)
                            return new { exito = false, mensaje = $"El abono ({monto:C2}) no puede superar el saldo restante ({objetivo.SaldoRestante:C2})." };

                        // Only "Tarjeta" and "Transferencia" are recognized, ignoring case.
                        // Anything else, including a blank value, is treated as cash.
                        var metodoIn = ExtraerTexto(args, "metodoPago").Trim();
                        bool esTarjeta = metodoIn.Equals("Tarjeta", StringComparison.OrdinalIgnoreCase);
                        bool esTransferencia = metodoIn.Equals("Transferencia", StringComparison.OrdinalIgnoreCase);
                        bool esEfectivo = !esTarjeta && !esTransferencia;
                        string metodo = esEfectivo ? "Efectivo" : esTarjeta ? "Tarjeta" : "Transferencia";
                        string metodoNorm = metodo.ToLowerInvariant();
                        // Cash payments are logged as an "Entrada" movement, and card or transfer
                        // payments as "Abono". metodoNorm is the lowercase method used in the
                        // movement text.
                        string tipoMov = esEfectivo ? "Entrada" : "Abono";

                        var confirmar = await ConfirmarEnPantallaAsync(
                            owner,
                            "Confirmar Abono por IA",
                            $"¿Deseas registrar este abono a caja y al historial del cliente?\n\nDeudor: {objetivo.Nombre} (ID #{objetivo.Id})\nAbono: {monto:C2} ({metodo})\nSaldo anterior: {objetivo.SaldoRestante:C2}\nNuevo saldo: {(objetivo.SaldoRestante - monto):C2}",
                            MessageBoxImage.Question).ConfigureAwait(false);

                        if (!confirmar)
                            return new { exito = false, mensaje = "El usuario cancelo el abono." };

                        // Recargar desde BD para asegurar integridad
                        var lista = PrestamoDB.Load();
                        // The validations above used objetivo. From here on, the freshly loaded
                        // record is the one changed and saved, and the reply fails if it has
                        // disappeared in the meantime.
                        var targetRecargado = lista.FirstOrDefault(d => d.Id == objetivo.Id);
                        if (targetRecargado == null)
                            return new { exito = false, mensaje = "El deudor ya no existe en la base de datos." };

                        // Inserting at index 0 keeps the newest payment first in the debtor's
                        // list.
                        targetRecargado.Abonos.Insert(0, new Abono
                        {
                            Id = 0,
                            DeudorId = targetRecargado.Id,
                            Fecha = DateTime.Now,
                            Monto = monto
                        });
                        // Interest is consolidated before TotalAbonado grows, so the settled
                        // period ends at the moment of this payment.
                        targetRecargado.ConsolidarInteresYReiniciarPeriodo();
                        targetRecargado.TotalAbonado += monto;

                        // The es-MX culture is used only to format the amount in the cash-movement
                        // description.
                        var culture = System.Globalization.CultureInfo.GetCultureInfo("es-MX");
                        // The payment is also recorded as a sale with Estado "Abono". The sales
                        // summary excludes that state, and cancelar_venta refuses it. Exactly one
                        // of the three payment columns carries the amount, matching the method
                        // chosen above.
                        var ventaRegistro = new Venta
                        {
                            Id = 0,
                            FechaHora = DateTime.Now,
                            Total = monto,
                            PagoCon = monto,
                            Cambio = 0m,
                            Estado = "Abono",
                            MetodoPago = metodo,
                            PagoEfectivo = esEfectivo ? monto : 0m,
                            PagoTarjeta = esTarjeta ? monto : 0m,
                            PagoTransferencia = esTransferencia ? monto : 0m,
                            Productos = new List<DetalleVenta>
                            {
                                new DetalleVenta
                                {
                                    // A single detail line with Cantidad 1 and Precio equal to the
                                    // amount, so the line total matches the sale total.
                                    Id = 0,
                                    ProductoId = 0,
                                    VentaId = 0,
                                    Nombre = $"Abono de {targetRecargado.Nombre}",
                                    Cantidad = 1m,
                                    Costo = 0m,
                                    Ganancia = 0m,
                                    Precio = monto,
                                    Categoria = "Abono"
                                }
                            }
                        };

                        // The debtor, the movement type, the amount, the description and the sale
                        // go to the store in one call.
                        PrestamoDB.RegistrarAbonoAtomico(
                            new[] { targetRecargado },
                            tipoMov,
                            monto,
                            $"Abono de {targetRecargado.Nombre} de {monto.ToString("C2", culture)} en {metodoNorm}",
                            ventaRegistro);

                        // The refresh runs only after the store call returns. The reply's
                        // saldoRestante is read from the reloaded record.
                        await RefrescarVistaActivaAsync().ConfigureAwait(false);

                        return new
                        {
                            exito = true,
                            deudorId = targetRecargado.Id,
                            nombre = targetRecargado.Nombre,
                            montoAbonado = monto,
                            metodoPago = metodo,
                            saldoRestante = targetRecargado.SaldoRestante
                        };
                    }

                case "eliminar_deudor":
                    {
                        // Same resolution as the other debtor tools.
                        var (encontrado, posibles) = BuscarDeudorObjetivo(args);
                        if (encontrado == null)
                        {
                            if (posibles.Count > 1)
                                return new
                                {
                                    exito = false,
                                    mensaje = "Se encontraron varios deudores parecidos. Indica el ID o nombre exacto.",
                                    candidatos = posibles.Select(d => new { d.Id, d.Nombre, d.Telefono, d.SaldoRestante })
                                };

                            return new { exito = false, mensaje = "No se encontro el deudor a eliminar." };
                        }

                        // The prompt warns that the debtor's payments are removed too, and it
                        // shows the remaining balance being discarded.
                        var confirmar = await ConfirmarEnPantallaAsync(
                            owner,
                            "Confirmar Eliminacion de Deudor por IA",
                            $"¿Seguro que deseas eliminar permanentemente a este deudor y sus abonos?\n\nID #{encontrado.Id}: {encontrado.Nombre}\nConcepto: {encontrado.Concepto}\nMonto original: {encontrado.MontoOriginal:C2}\nSaldo restante: {encontrado.SaldoRestante:C2}",
                            MessageBoxImage.Exclamation).ConfigureAwait(false);

                        if (!confirmar)
                            return new { exito = false, mensaje = "El usuario cancelo la eliminacion." };

                        // Deletion is by Id. The reply uses the name read before the delete.
                        PrestamoDB.Delete(encontrado.Id);
                        await RefrescarVistaActivaAsync().ConfigureAwait(false);

                        return new { exito = true, deudorId = encontrado.Id, nombre = encontrado.Nombre };
                    }

                case "consultar_promociones":
                    {
                        // Both filters are optional. With soloActivas false, expired and inactive
                        // promotions are listed too.
                        string q = ExtraerTexto(args, "consulta").Trim();
                        bool soloActivas = ExtraerBool(args, "soloActivas", false);

                        var productosCatalogo = ProductoDB.Load();
                        // The name lookup requires unique product Ids, since ToDictionary does not
                        // accept repeated keys. IDs missing from it show "(no encontrado)".
                        var porId = productosCatalogo.ToDictionary(p => p.Id, p => p.Nombre);

                        // The text query matches the promotion name or the name of its type enum,
                        // so a query of "Combo" lists every combo promotion.
                        var promos = PromocionDbStore.LoadAll()
                            .Where(p => !soloActivas || (p.Activa && !p.EstaVencida))
                            .Where(p => string.IsNullOrWhiteSpace(q) ||
                                        p.Nombre.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                                        p.Tipo.ToString().Contains(q, StringComparison.OrdinalIgnoreCase))
                            .Take(30)
                            .Select(p => new
                            {
                                p.Id,
                                p.Nombre,
                                tipo = p.Tipo.ToString(),
                                p.Activa,
                                p.EstaVencida,
                                p.ProductoIdPrincipal,
                                productoPrincipalNombre = porId.GetValueOrDefault(p.ProductoIdPrincipal, "(no encontrado)"),
                                p.CantidadMinima,
                                p.PrecioEspecial,
                                p.ProductoIdSecundario,
                                productoSecundarioNombre = p.ProductoIdSecundario > 0 ? porId.GetValueOrDefault(p.ProductoIdSecundario, "(no encontrado)") : null,
                                p.PrecioComboTotal,
                                PorcentajeDescuento = p.PorcentajeDescuento * 100m,
                                fechaInicio = p.FechaInicio?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                                fechaFin = p.FechaFin?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                            })
                            .ToList();

                        return new { cantidad = promos.Count, promociones = promos };
                    }

                // The free-tier limit of 5 promotions is checked first, before any argument is
                // validated.
                case "crear_promocion":
                    {
                        var existentes = PromocionDbStore.LoadAll();
                        if (!LicenciaService.EsPremium() && existentes.Count >= 5)
                            return new { exito = false, mensaje = "Limite gratuito de 5 promociones alcanzado. Activa Premium para crear mas." };

                        var nombrePromo = ExtraerTexto(args, "nombre").Trim();
                        if (string.IsNullOrWhiteSpace(nombrePromo))
                            return new { exito = false, mensaje = "El nombre de la promocion es obligatorio." };

                        // Type parsing ignores letter case, so "combo" is accepted. An unparseable
                        // value returns the list of accepted type names.
                        var tipoTxt = ExtraerTexto(args, "tipo").Trim();
                        if (!Enum.TryParse<TipoPromocion>(tipoTxt, true, out var tipo))
                            return new { exito = false, mensaje = "Tipo invalido. Usa exactamente: Volumen, Mayoreo, Combo o PorcentajeSegundo." };

                        // The catalog is loaded once and shared by product resolution and field
                        // validation.
                        var catalogo = ProductoDB.Load();
                        // The main product can be given by ID or by a search text. The helper
                        // returns a product or a candidate list, as the other resolvers do.
                        var (productoPrincipal, candidatosPrincipal) = ResolverProductoPromocion(args, "productoPrincipalId", "productoPrincipalBusqueda", catalogo);

                        if (productoPrincipal == null)
                        {
                            return candidatosPrincipal.Count > 1
                                ? new
                                {
                                    exito = false,
                                    mensaje = "Varios productos coinciden con el producto principal. Indica el ID exacto.",
                                    candidatos = candidatosPrincipal.Select(p => new { p.Id, p.Codigo, p.Nombre, p.Precio })
                                }
                                : new { exito = false, mensaje = "No se encontro el producto principal para la promocion." };
                        }

                        // Only identity fields are set here. Activa defaults to true when absent,
                        // and the type-specific fields are filled by the validation step below.
                        var nueva = new Promocion
                        {
                            Nombre = nombrePromo,
                            Tipo = tipo,
                            Activa = ExtraerBool(args, "activa", true),
                            ProductoIdPrincipal = productoPrincipal.Id
                        };

                        // esActualizacion false marks a new promotion. Type-specific fields are
                        // validated and written onto nueva, and any error text is returned as is.
                        var (ok, errCampos) = ValidarYAplicarCamposPromocion(nueva, tipo, args, catalogo, productoPrincipal, esActualizacion: false);
                        if (!ok)
                            return new { exito = false, mensaje = errCampos };

                        // Date validation comes after field validation. Either one can stop the
                        // creation before the prompt.
                        var (okFechas, errFechas) = AplicarFechasPromocion(nueva, args);
                        if (!okFechas)
                            return new { exito = false, mensaje = errFechas };

                        // The prompt shows only name, type, main product and active state. Prices
                        // and dates are not listed.
                        var detalle =
                            $"¿Deseas crear esta promocion?\n\n" +
                            $"Nombre: {nueva.Nombre}\n" +
                            $"Tipo: {nueva.Tipo}\n" +
                            $"Producto principal: #{productoPrincipal.Id} {productoPrincipal.Nombre}\n" +
                            $"Activa: {(nueva.Activa ? "Si" : "No")}";

                        var confirmar = await ConfirmarEnPantallaAsync(owner, "Confirmar Nueva Promocion por IA", detalle, MessageBoxImage.Question).ConfigureAwait(false);
                        if (!confirmar)
                            return new { exito = false, mensaje = "El usuario cancelo la creacion de la promocion." };

                        // Save reports failure through its out parameter, which is returned
                        // prefixed with a fixed error text.
                        if (!PromocionDbStore.Save(nueva, out var errorGuardar))
                            return new { exito = false, mensaje = "Error al guardar promocion: " + errorGuardar };

                        await RefrescarVistaActivaAsync().ConfigureAwait(false);

                        return new
                        {
                            exito = true,
                            nombre = nueva.Nombre,
                            tipo = nueva.Tipo.ToString(),
                            activa = nueva.Activa
                        };
                    }

                case "actualizar_promocion":
                    {
                        // Promotions use the same match-or-candidates resolution as products and
                        // debtors.
                        var (objetivo, candidatos) = BuscarPromocionObjetivo(args);
                        if (objetivo == null)
                        {
                            return candidatos.Count > 1
                                ? new
                                {
                                    exito = false,
                                    mensaje = "Se encontraron varias promociones parecidas. Indica el ID o nombre exacto.",
                                    candidatos = candidatos.Select(p => new { p.Id, p.Nombre, tipo = p.Tipo.ToString(), p.Activa })
                                }
                                : new { exito = false, mensaje = "No se encontro ninguna promocion que coincida." };
                        }

                        var catalogo = ProductoDB.Load();
                        // The type stays as stored unless nuevoTipo is present. A present but
                        // unparseable value returns an error.
                        var nuevoTipo = objetivo.Tipo;
                        if (TienePropiedad(args, "nuevoTipo") &&
                            !Enum.TryParse<TipoPromocion>(ExtraerTexto(args, "nuevoTipo").Trim(), true, out nuevoTipo))
                        {
                            return new { exito = false, mensaje = "Tipo invalido. Usa exactamente: Volumen, Mayoreo, Combo o PorcentajeSegundo." };
                        }

                        // The main product stays as stored unless an ID or search key is sent. A
                        // new one is resolved the same way as at creation.
                        var productoPrincipal = catalogo.FirstOrDefault(p => p.Id == objetivo.ProductoIdPrincipal);
                        if (TienePropiedad(args, "productoPrincipalId") || TienePropiedad(args, "productoPrincipalBusqueda"))
                        {
                            var (pp, cc) = ResolverProductoPromocion(args, "productoPrincipalId", "productoPrincipalBusqueda", catalogo);
                            if (pp == null)
                            {
                                return cc.Count > 1
                                    ? new
                                    {
                                        exito = false,
                                        mensaje = "Varios productos coinciden con el producto principal. Indica el ID exacto.",
                                        candidatos = cc.Select(p => new { p.Id, p.Codigo, p.Nombre, p.Precio })
                                    }
                                    : new { exito = false, mensaje = "No se encontro el nuevo producto principal." };
                            }

                            productoPrincipal = pp;
                        }

                        // If the stored main product no longer exists and no replacement was
                        // given, the update cannot proceed.
                        if (productoPrincipal == null)
                            return new { exito = false, mensaje = "El producto principal asociado ya no existe en el inventario." };

                        // Every type-specific field and both dates are copied from the stored
                        // promotion. The validation and date steps below can then change only what
                        // args supply.
                        var editada = new Promocion
                        {
                            Id = objetivo.Id,
                            Nombre = TienePropiedad(args, "nuevoNombre") && !string.IsNullOrWhiteSpace(ExtraerTexto(args, "nuevoNombre")) ? ExtraerTexto(args, "nuevoNombre").Trim() : objetivo.Nombre,
                            Tipo = nuevoTipo,
                            Activa = TienePropiedad(args, "activa") ? ExtraerBool(args, "activa", objetivo.Activa) : objetivo.Activa,
                            ProductoIdPrincipal = productoPrincipal.Id,
                            CantidadMinima = objetivo.CantidadMinima,
                            PrecioEspecial = objetivo.PrecioEspecial,
                            ProductoIdSecundario = objetivo.ProductoIdSecundario,
                            PrecioComboTotal = objetivo.PrecioComboTotal,
                            PorcentajeDescuento = objetivo.PorcentajeDescuento,
                            FechaInicio = objetivo.FechaInicio,
                            FechaFin = objetivo.FechaFin
                        };

                        // esActualizacion true is passed for edits, and the possibly changed type
                        // and main product are the ones validated.
                        var (okCampos, errCampos) = ValidarYAplicarCamposPromocion(editada, nuevoTipo, args, catalogo, productoPrincipal, esActualizacion: true);
                        if (!okCampos)
                            return new { exito = false, mensaje = errCampos };

                        var (okFechas, errFechas) = AplicarFechasPromocion(editada, args);
                        if (!okFechas)
                            return new { exito = false, mensaje = errFechas };

                        // The summary lists only name, type and active state, old and new. Field
                        // and date changes are not shown.
                        var resumen =
                            $"Promocion ID #{editada.Id}\n\n" +
                            $"Nombre: {objetivo.Nombre} -> {editada.Nombre}\n" +
                            $"Tipo: {objetivo.Tipo} -> {editada.Tipo}\n" +
                            $"Activa: {(objetivo.Activa ? "Si" : "No")} -> {(editada.Activa ? "Si" : "No")}";

                        var confirmar = await ConfirmarEnPantallaAsync(owner, "Confirmar Edicion de Promocion por IA", resumen, MessageBoxImage.Question).ConfigureAwait(false);
                        if (!confirmar)
                            return new { exito = false, mensaje = "El usuario cancelo la modificacion." };

                        // Update mirrors Save, returning false and an error text on failure.
                        if (!PromocionDbStore.Update(editada, out var errorUpdate))
                            return new { exito = false, mensaje = "Error al actualizar promocion: " + errorUpdate };

                        await RefrescarVistaActivaAsync().ConfigureAwait(false);

                        return new
                        {
                            exito = true,
                            promocionId = editada.Id,
                            nombre = editada.Nombre,
                            tipo = editada.Tipo.ToString(),
                            activa = editada.Activa
                        };
                    }

                case "eliminar_promocion":
                    {
                        // Same resolution used by the promotion update.
                        var (encontrada, candidatos) = BuscarPromocionObjetivo(args);
                        if (encontrada == null)
                        {
                            return candidatos.Count > 1
                                ? new
                                {
                                    exito = false,
                                    mensaje = "Se encontraron varias promociones parecidas. Indica el ID o nombre exacto.",
                                    candidatos = candidatos.Select(p => new { p.Id, p.Nombre, tipo = p.Tipo.ToString(), p.Activa })
                                }
                                : new { exito = false, mensaje = "No se encontro la promocion a eliminar." };
                        }

                        var confirmar = await ConfirmarEnPantallaAsync(
                            owner,
                            "Confirmar Eliminacion de Promocion por IA",
                            $"¿Seguro que deseas eliminar permanentemente esta promocion?\n\nID #{encontrada.Id}: {encontrada.Nombre}\nTipo: {encontrada.Tipo}\nActiva: {(encontrada.Activa ? "Si" : "No")}",
                            MessageBoxImage.Exclamation).ConfigureAwait(false);

                        if (!confirmar)
                            return new { exito = false, mensaje = "El usuario cancelo la eliminacion." };

                        // Delete returns false when the store could not remove the row, which
                        // becomes an error reply after the user already confirmed.
                        if (!PromocionDbStore.Delete(encontrada.Id))
                            return new { exito = false, mensaje = "No se pudo eliminar la promocion de la base de datos." };

                        await RefrescarVistaActivaAsync().ConfigureAwait(false);

                        return new { exito = true, promocionId = encontrada.Id, nombre = encontrada.Nombre };
                    }

                case "consultar_estado_caja":
                    {
                        // Returns the open shift, if any, next to the five most recent cuts by
                        // opening time. Dates are formatted as text.
                        var turnoActivo = TurnoCajaManager.ObtenerTurnoActivo();
                        var historial = CorteCajaDB.Load()
                            .OrderByDescending(c => c.FechaHora)
                            .Take(5)
                            .Select(c => new
                            {
                                c.Id,
                                c.Estado,
                                fechaApertura = c.FechaHora.ToString("yyyy-MM-dd HH:mm"),
                                fechaCierre = c.FechaHoraCierre?.ToString("yyyy-MM-dd HH:mm"),
                                c.FondoInicial,
                                c.VentasEfectivo,
                                c.EntradasEfectivo,
                                c.SalidasEfectivo,
                                c.TotalEsperado,
                                c.TotalContado,
                                c.Diferencia
                            })
                            .ToList();

                        return new
                        {
                            cajaAbierta = turnoActivo != null,
                            turnoActivo = turnoActivo != null
                                ? new
                                {
                                    turnoActivo.Id,
                                    apertura = turnoActivo.FechaHora.ToString("yyyy-MM-dd HH:mm"),
                                    turnoActivo.FondoInicial,
                                    turnoActivo.EntradasEfectivo,
                                    turnoActivo.SalidasEfectivo,
                                    turnoActivo.TotalEsperado
                                }
                                : null,
                            historial
                        };
                    }

                case "abrir_turno_caja":
                    {
                        // The fallback -1 makes a missing fondoInicial fail the check. An explicit
                        // 0 is accepted.
                        var fondoInicial = ExtraerDecimal(args, "fondoInicial", -1m);
                        if (fondoInicial < 0m)
                            return new { exito = false, mensaje = "El fondo inicial debe ser mayor o igual a 0." };

                        // Only one shift may be open at a time, and this is checked after the
                        // amount.
                        if (TurnoCajaManager.ObtenerTurnoActivo() != null)
                            return new { exito = false, mensaje = "Ya existe un turno de caja abierto actualmente." };

                        // A blank concept becomes "Fondo de apertura".
                        var concepto = ExtraerTexto(args, "concepto").Trim();
                        if (string.IsNullOrWhiteSpace(concepto))
                            concepto = "Fondo de apertura";

                        var confirmar = await ConfirmarEnPantallaAsync(
                            owner,
                            "Confirmar Apertura de Caja por IA",
                            $"¿Confirmas abrir turno de caja?\n\nFondo inicial: ${fondoInicial:F2}\nConcepto: {concepto}",
                            MessageBoxImage.Question).ConfigureAwait(false);

                        if (!confirmar)
                            return new { exito = false, mensaje = "El usuario cancelo la apertura de caja." };

                        // The new shift comes from TurnoCajaManager, and its Id and fund are
                        // echoed. This branch does not call RefrescarVistaActivaAsync.
                        var turno = TurnoCajaManager.AbrirTurno(fondoInicial, concepto);
                        return new
                        {
                            exito = true,
                            turnoId = turno.Id,
                            fondo = turno.FondoInicial
                        };
                    }

                case "registrar_movimiento_caja":
                    {
                        // "Entrada" is kept. "Salida", "Retiro" and "Gasto" all map to "Salida",
                        // ignoring case. Any other value maps to an empty string and is rejected
                        // below.
                        string tipoRaw = ExtraerTexto(args, "tipo").Trim();
                        string tipo = tipoRaw.Equals("Entrada", StringComparison.OrdinalIgnoreCase) ? "Entrada" :
                                      (tipoRaw.Equals("Salida", StringComparison.OrdinalIgnoreCase) ||
                                       tipoRaw.Equals("Retiro", StringComparison.OrdinalIgnoreCase) ||
                                       tipoRaw.Equals("Gasto", StringComparison.OrdinalIgnoreCase) ? "Salida" : "");

                        decimal monto = ExtraerDecimal(args, "monto", 0m);
                        string concepto = ExtraerTexto(args, "concepto").Trim();

                        // The checks run in order: type, amount, concept, then an open shift. The
                        // first failure is the one reported.
                        if (string.IsNullOrEmpty(tipo))
                            return new { exito = false, mensaje = "El tipo debe ser 'Entrada' o 'Salida'." };
                        if (monto <= 0m)
                            return new { exito = false, mensaje = "El monto debe ser mayor a 0." };
                        if (string.IsNullOrWhiteSpace(concepto))
                            return new { exito = false, mensaje = "El concepto es obligatorio." };

                        if (TurnoCajaManager.ObtenerTurnoActivo() == null)
                            return new { exito = false, mensaje = "La caja esta cerrada. Abre un turno primero." };

                        var confirmar = await ConfirmarEnPantallaAsync(
                            owner,
                            "Confirmar Movimiento de Caja por IA",
                            $"¿Confirmas registrar este movimiento en caja?\n\nTipo: {tipo}\nMonto: ${monto:F2}\nConcepto: {concepto}",
                            MessageBoxImage.Question).ConfigureAwait(false);

                        if (!confirmar)
                            return new { exito = false, mensaje = "El usuario cancelo el movimiento." };

                        // Only these three values are passed, and the manager applies them to the
                        // open shift. There is no view refresh here either.
                        TurnoCajaManager.RegistrarMovimientoEfectivo(tipo, monto, concepto);
                        return new
                        {
                            exito = true,
                            tipo,
                            monto,
                            concepto
                        };
                    }

                case "cerrar_turno_caja":
                    {
                        var turnoActivo = TurnoCajaManager.ObtenerTurnoActivo();
                        if (turnoActivo == null)
                            return new { exito = false, mensaje = "No hay ningun turno de caja abierto para cerrar." };

                        // totalContado must be explicitly present, so a missing count is never
                        // read as 0 and closed with a false shortage.
                        if (!TienePropiedad(args, "totalContado"))
                            return new { exito = false, mensaje = "Indica el efectivo fisico contado (totalContado)." };

                        decimal totalContado = ExtraerDecimal(args, "totalContado", 0m);
                        if (totalContado < 0m)
                            return new { exito = false, mensaje = "El total contado no puede ser negativo." };

                        string observaciones = ExtraerTexto(args, "observaciones").Trim();

                        // The load spans from midnight of the shift's opening day to one day past
                        // now, capped at 5000 rows. The Where then keeps only sales at or after
                        // the exact opening time that are not cancelled. A sale at 08:00 on a day
                        // whose shift opened at 09:30 is loaded but dropped.
                        var rangoInicio = turnoActivo.FechaHora.Date;
                        var rangoFin = DateTime.Now;
                        var ventasEnRango = VentaDB.LoadPorRangoFechas(rangoInicio, rangoFin.AddDays(1), 5000, true)
                            .Where(v => v.FechaHora >= turnoActivo.FechaHora && v.Estado != "Cancelada");

                        // Only the cash part of each sale counts, so mixed-payment sales
                        // contribute just their PagoEfectivo.
                        decimal ventasEfectivo = ventasEnRango.Sum(v => v.PagoEfectivo);
                        // Expected cash is the fund plus cash sales plus cash entries minus cash
                        // withdrawals. With 500 + 1200 + 100 - 300 = 1500 and 1480 counted, the
                        // difference is -20, a shortage.
                        decimal esperado = turnoActivo.FondoInicial + ventasEfectivo + turnoActivo.EntradasEfectivo - turnoActivo.SalidasEfectivo;
                        decimal diferencia = totalContado - esperado;

                        var confirmar = await ConfirmarEnPantallaAsync(
                            owner,
                            "Confirmar Cierre de Turno por IA",
                            $"¿Confirmas cerrar el turno #{turnoActivo.Id}?\n\nEfectivo esperado: ${esperado:F2}\nEfectivo contado: ${totalContado:F2}\nDiferencia: ${diferencia:F2}",
                            MessageBoxImage.Warning).ConfigureAwait(false);

                        if (!confirmar)
                            return new { exito = false, mensaje = "El usuario cancelo el cierre de turno." };

                        // The ventasEfectivo figure computed here is passed in, so the closed
                        // record uses the same number shown in the prompt.
                        TurnoCajaManager.CerrarTurno(turnoActivo, totalContado, observaciones, ventasEfectivo);

                        return new
                        {
                            exito = true,
                            turnoId = turnoActivo.Id,
                            ventasEfectivo,
                            esperado,
                            contado = totalContado,
                            diferencia
                        };
                    }

                case "consultar_ventas_recientes":
                    {
                        // cantidad defaults to 10 and is clamped to the range 1 to 30. Sales are
                        // ordered by descending Id, so the newest IDs come first.
                        int cantidad = Math.Clamp(ExtraerEntero(args, "cantidad", 10), 1, 30);
                        var ventas = VentaDB.Load()
                            .OrderByDescending(v => v.Id)
                            .Take(cantidad)
                            .Select(v => new
                            {
                                v.Id,
                                fecha = v.FechaHora.ToString("yyyy-MM-dd HH:mm"),
                                v.Total,
                                v.MetodoPago,
                                v.Estado,
                                productos = v.Productos.Select(p => new
                                {
                                    p.Nombre,
                                    p.Cantidad,
                                    p.Precio
                                }).ToList()
                            })
                            .ToList();

                        return new { cantidad = ventas.Count, ventas };
                    }

                case "cancelar_venta":
                    {
                        // ID 0 or a negative value is rejected without loading sales.
                        int ventaId = ExtraerEntero(args, "ventaId", 0);
                        if (ventaId <= 0)
                            return new { exito = false, mensaje = "Indica un ID de venta valido." };

                        var venta = VentaDB.Load().FirstOrDefault(v => v.Id == ventaId);
                        if (venta == null)
                            return new { exito = false, mensaje = $"No se encontro la venta #{ventaId}." };

                        // Only sales in state "Abierta" or "Completada" can be cancelled.
                        // Cancelled sales and debtor payments stored as "Abono" are refused with
                        // their current state in the message.
                        if (!string.Equals(venta.Estado, "Abierta", StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(venta.Estado, "Completada", StringComparison.OrdinalIgnoreCase))
                        {
                            return new { exito = false, mensaje = $"La venta #{ventaId} tiene estado '{venta.Estado}' y no puede cancelarse." };
                        }

                        var confirmar = await ConfirmarEnPantallaAsync(
                            owner,
                            "Confirmar Cancelacion de Venta por IA",
                            $"¿Seguro que deseas cancelar esta venta y devolver el stock?\n\nTicket #{venta.Id}\nFecha: {venta.FechaHora:dd/MM/yyyy HH:mm}\nTotal: ${venta.Total:F2}\nMetodo: {venta.MetodoPago}",
                            System.Windows.MessageBoxImage.Warning).ConfigureAwait(false);

                        if (!confirmar)
                            return new { exito = false, mensaje = "El usuario cancelo la operacion." };

                        // Stock is returned per detail line onto products from one loaded list.
                        // Two lines for ProductoId 7 with 2 and 3 units add 5 to the same object,
                        // which Contains keeps once in afectados. Lines whose product no longer
                        // exists are skipped.
                        var productos = Punto_de_Venta.Datos.ProductoDB.Load();
                        var afectados = new List<Punto_de_Venta.Modelos.Producto>();
                        foreach (var det in venta.Productos)
                        {
                            var prod = productos.FirstOrDefault(p => p.Id == det.ProductoId);
                            if (prod != null)
                            {
                                prod.Stock += det.Cantidad;
                                if (!afectados.Contains(prod)) afectados.Add(prod);
                            }
                        }

                        // The sale Id and the products with restored stock go to the store
                        // together, after the confirmation.
                        VentaDB.CancelarVentaConStock(venta.Id, afectados);
                        await RefrescarVistaActivaAsync().ConfigureAwait(false);

                        return new
                        {
                            exito = true,
                            ventaId = venta.Id,
                            total = venta.Total,
                            productosRegresados = afectados.Count
                        };
                    }

                case "consultar_libreta":
                    {
                        // The search is trimmed. A blank value returns all notes. Otherwise,
                        // title, phone and content are matched as case-insensitive substrings.
                        string q = ExtraerTexto(args, "busqueda").Trim();
                        var notas = LibretaDB.CargarTodos();
                        if (!string.IsNullOrWhiteSpace(q))
                        {
                            notas = notas.Where(n =>
                                n.Titulo.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                                n.Telefono.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                                n.Contenido.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
                        }

                        // cantidad counts every match, but at most 25 notes are returned. With 40
                        // matches, the reply says 40 and lists 25.
                        return new
                        {
                            cantidad = notas.Count,
                            notas = notas.Take(25).Select(n => new
                            {
                                n.Id,
                                n.Titulo,
                                n.Telefono,
                                n.Contenido,
                                n.EsFijado,
                                modificado = n.FechaModificacion.ToString("yyyy-MM-dd HH:mm")
                            }).ToList()
                        };
                    }

                case "guardar_nota_libreta":
                    {
                        // An id above 0 tries to edit an existing note. If no note has that id,
                        // objetivo stays null and a new note is created instead.
                        int id = ExtraerEntero(args, "id", 0);
                        var tituloRaw = ExtraerTexto(args, "titulo").Trim();
                        if (string.IsNullOrWhiteSpace(tituloRaw))
                            return new { exito = false, mensaje = "El titulo es obligatorio." };

                        var objetivo = id > 0
                            ? LibretaDB.CargarTodos().FirstOrDefault(n => n.Id == id)
                            : null;

                        // Phone, content and pin state keep the stored values when their keys are
                        // absent, or default to empty and false for a new note. The title is
                        // always replaced and required.
                        var telefono = TienePropiedad(args, "telefono")
                            ? ExtraerTexto(args, "telefono").Trim()
                            : (objetivo?.Telefono ?? string.Empty);

                        var contenido = TienePropiedad(args, "contenido")
                            ? ExtraerTexto(args, "contenido").Trim()
                            : (objetivo?.Contenido ?? string.Empty);

                        var esFijado = TienePropiedad(args, "esFijado")
                            ? ExtraerBool(args, "esFijado", false)
                            : (objetivo?.EsFijado ?? false);

                        var confirmar = await ConfirmarEnPantallaAsync(
                            owner,
                            objetivo == null ? "Confirmar Nueva Nota por IA" : "Confirmar Edicion de Nota por IA",
                            $"{(objetivo == null ? "¿Crear nota en libreta?" : $"¿Actualizar nota #{objetivo.Id}?")}\n\nTitulo: {tituloRaw}\nTelefono: {(string.IsNullOrEmpty(telefono) ? "(ninguno)" : telefono)}\nContenido: {contenido}",
                            MessageBoxImage.Question).ConfigureAwait(false);

                        if (!confirmar)
                            return new { exito = false, mensaje = "El usuario cancelo la operacion." };

                        // An existing note is edited in place. FechaModificacion is stamped every
                        // time, even when nothing else changed.
                        var notaGuardar = objetivo ?? new NotaContacto();
                        notaGuardar.Titulo = tituloRaw;
                        notaGuardar.Telefono = telefono;
                        notaGuardar.Contenido = contenido;
                        notaGuardar.EsFijado = esFijado;
                        notaGuardar.FechaModificacion = DateTime.Now;

                        // Guardar returns the id that is echoed in the reply. Like the other
                        // notebook tools, this branch does not refresh the view.
                        int resultId = LibretaDB.Guardar(notaGuardar);
                        return new
                        {
                            exito = true,
                            id = resultId,
                            titulo = notaGuardar.Titulo
                        };
                    }

                case "buscar_productos_internet":
                    {
                        // A blank query returns an object with an error key, not exito. The search
                        // text goes unchanged to GeminiService.
                        var consulta = ExtraerTexto(args, "consulta").Trim();
                        if (string.IsNullOrWhiteSpace(consulta))
                            return new { error = "Indica que productos o marca deseas buscar en internet." };

                        var resultado = await GeminiService.BuscarInformacionInternetAsync(consulta).ConfigureAwait(false);
                        return new { consulta, resultado };
                    }

                case "crear_productos_lote":
                    {
                        // args must be an object whose "productos" key holds an array. Otherwise
                        // nothing is loaded or asked.
                        if (args.ValueKind != JsonValueKind.Object ||
                            !args.TryGetProperty("productos", out var productosJson) ||
                            productosJson.ValueKind != JsonValueKind.Array)
                        {
                            return new { agregados = 0, mensaje = "Debes enviar el arreglo 'productos'." };
                        }

                        var productosExistentesLote = ProductoDB.Load();
                        // Existing names and codes are trimmed and compared ignoring case. Because
                        // HashSet.Add returns false for a value already present, the same sets
                        // also catch repeats inside the batch itself.
                        var nombresExistentes = new HashSet<string>(productosExistentesLote
                            .Where(p => !string.IsNullOrWhiteSpace(p.Nombre))
                            .Select(p => p.Nombre.Trim()), StringComparer.OrdinalIgnoreCase);
                        var codigosExistentes = new HashSet<string>(productosExistentesLote
                            .Where(p => !string.IsNullOrWhiteSpace(p.Codigo))
                            .Select(p => p.Codigo.Trim()), StringComparer.OrdinalIgnoreCase);

                        var nuevos = new List<Producto>();
                        var omitidos = new List<string>();
                        // One starting Id is fetched, and each accepted item takes the next
                        // number, so the batch receives consecutive IDs before Save.
                        int nextId = ProductoDB.ObtenerSiguienteId();

                        foreach (var item in productosJson.EnumerateArray())
                        {
                            // Non-object items and items with a blank name are skipped without
                            // being listed in omitidos.
                            if (item.ValueKind != JsonValueKind.Object)
                                continue;

                            var nombreProducto = ExtraerTexto(item, "nombre").Trim();
                            if (string.IsNullOrWhiteSpace(nombreProducto))
                                continue;

                            var codigo = ExtraerTexto(item, "codigo").Trim();

                            // Validacion nombre duplicado
                            if (!nombresExistentes.Add(nombreProducto))
                            {
                                omitidos.Add($"{nombreProducto} (ya existe)");
                                continue;
                            }

                            // Validacion codigo duplicado
                            if (!string.IsNullOrWhiteSpace(codigo) && !codigosExistentes.Add(codigo))
                                codigo = string.Empty;

                            // Validacion limite gratuito
                            if (!LicenciaService.EsPremium() && productosExistentesLote.Count + nuevos.Count >= 400)
                            {
                                omitidos.Add($"{nombreProducto} (limite gratuito de 400 productos)");
                                continue;
                            }

                            var categoria = ExtraerTexto(item, "categoria").Trim();
                            if (string.IsNullOrWhiteSpace(categoria))
                                categoria = "General";

                            decimal precio = Math.Max(0m, Math.Round(ExtraerDecimal(item, "precio", 0m), 2));
                            // When costo is absent, it defaults to 72% of the price, rounded to
                            // cents. Precio 25 gives costo 18.00 and Ganancia 7.00.
                            decimal costo = Math.Max(0m, Math.Round(ExtraerDecimal(item, "costo", Math.Round(precio * 0.72m, 2)), 2));
                            decimal stock = Math.Max(0m, Math.Round(ExtraerDecimal(item, "stock", 0m), 3));
                            decimal stockMinimo = Math.Max(0m, Math.Round(ExtraerDecimal(item, "stockMinimo", 5m), 3));
                            bool seVendePorPeso = ExtraerBool(item, "seVendePorPeso", false);

                            nuevos.Add(new Producto
                            {
                                Id = nextId++,
                                Codigo = codigo,
                                Nombre = nombreProducto,
                                Categoria = categoria,
                                Costo = costo,
                                Precio = precio,
                                Ganancia = Math.Round(precio - costo, 2),
                                Stock = stock,
                                StockMinimo = stockMinimo,
                                SeVendePorPeso = seVendePorPeso
                            });
                        }

                        // When every item was skipped, the reply still carries omitidos and no
                        // confirmation is shown.
                        if (nuevos.Count == 0)
                            return new { agregados = 0, omitidos, mensaje = "No hubo productos nuevos validos para agregar." };

                        // The prompt lists at most 12 products. With 15, it ends with "... y 3
                        // producto(s) mas."
                        var resumen = nuevos.Take(12)
                            .Select(p => $"• {p.Nombre} ({p.Categoria}) — Precio: {p.Precio:C2} | Costo: {p.Costo:C2}")
                            .ToList();
                        if (nuevos.Count > 12)
                            resumen.Add($"... y {nuevos.Count - 12} producto(s) mas.");

                        var confirmar = await ConfirmarEnPantallaAsync(
                            owner,
                            "Confirmar Alta Masiva por IA",
                            $"¿Deseas agregar {nuevos.Count} producto(s) al inventario?\n\n{string.Join("\n", resumen)}",
                            MessageBoxImage.Question).ConfigureAwait(false);

                        // A cancellation reports agregados 0 with cancelado true, a shape
                        // different from the exito-based replies.
                        if (!confirmar)
                        {
                            return new
                            {
                                agregados = 0,
                                cancelado = true,
                                mensaje = "El usuario cancelo el alta masiva."
                            };
                        }

                        // All accepted products go to Save in one call after a single
                        // confirmation.
                        ProductoDB.Save(nuevos);
                        await RefrescarVistaActivaAsync().ConfigureAwait(false);

                        return new
                        {
                            agregados = nuevos.Count,
                            omitidos,
                            productos = nuevos.Select(p => new { p.Id, p.Nombre, p.Categoria, p.Precio, p.Costo }).ToList()
                        };
                    }

                case "eliminar_nota_libreta":
                    {
                        // An id above 0 selects only by id, with no fallback to the title.
                        // Otherwise an exact title match, ignoring case, is tried first and then
                        // the first title containing the text.
                        int id = ExtraerEntero(args, "id", 0);
                        var q = ExtraerTexto(args, "busqueda").Trim();
                        var todas = LibretaDB.CargarTodos();

                        Punto_de_Venta.Modelos.NotaContacto? objetivo = id > 0
                            ? todas.FirstOrDefault(n => n.Id == id)
                            : todas.FirstOrDefault(n => n.Titulo.Equals(q, StringComparison.OrdinalIgnoreCase)) ??
                              todas.FirstOrDefault(n => n.Titulo.Contains(q, StringComparison.OrdinalIgnoreCase));

                        if (objetivo == null)
                            return new { exito = false, mensaje = "No se encontro la nota en la libreta." };

                        var confirmar = await ConfirmarEnPantallaAsync(
                            owner,
                            "Confirmar Eliminacion de Nota por IA",
                            $"¿Seguro que deseas eliminar esta nota de la libreta?\n\nID #{objetivo.Id}: {objetivo.Titulo}",
                            MessageBoxImage.Exclamation).ConfigureAwait(false);

                        if (!confirmar)
                            return new { exito = false, mensaje = "El usuario cancelo la eliminacion." };

                        // Deletion is by Id. The reply echoes the title read before the delete,
                        // and no view refresh follows.
                        LibretaDB.Eliminar(objetivo.Id);

                        return new { exito = true, id = objetivo.Id, titulo = objetivo.Titulo };
                    }

                default:
                    // Unknown tool names return an object with an error key rather than throwing,
                    // so the caller gets a normal result it can report.
                    return new { error = "Herramienta desconocida: " + nombre };
            }
        }
    }
}
