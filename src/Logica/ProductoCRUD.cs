/*
 * Reads and writes product rows through PostgresSQLContext: listing, lookup by code, insert,
 * update, delete, stock changes and counts. Each method opens its own context in a using block and
 * disposes it before returning, so no state is shared between calls and returned entities are no
 * longer tracked. The listing methods for tables and autocomplete join each product to its
 * category on the product's Categoria key and project the pair into ProductoViewModel. Deletion is
 * refused while any sale detail still refers to the product.
 */
using Punto_de_Venta.Modelo;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Punto_de_Venta.Logica
{
    /// <summary>
    /// Holds no fields, so one instance can serve any number of callers; every call pays for
    /// creating a new context.
    /// </summary>
    class ProductoCRUD
    {
        //metodo para listar productos
        public List<Producto> listar_productos()
        {
            using(var context = new PostgresSQLContext()) 
            {
                // ToList runs the query while the context is still open; handing back the
                // unexecuted query would fail once the using block disposes the context.
                var consutla = context.Productos.ToList();

                return consutla;
            }
        }

        //metodo para buscar un producto especifico con su codigo
        public Producto buscar_producto_codigo(string codigo)
        {
            using(var context = new PostgresSQLContext()) 
            {
                // FirstOrDefault yields null when no product has this code, and both branches
                // below simply return that value; if several rows share a code, the first row the
                // database returns is used.
                Producto pro = context.Productos.FirstOrDefault(p => p.Codigo == codigo);

                if(pro != null)
                {
                    return pro;
                }
                else
                {
                    return null;
                }
            }
        }

        //metodo para eliminar un registro de producto
        public bool eliminar(int id)
        {
            using (var context = new PostgresSQLContext())
            {
                // Find looks the row up by primary key and returns null for an unknown id.
                var p = context.Productos.Find(id);

                //si el producto no es nullo
                if (p != null)
                {

                    // A product that appears in any DetallesVenta row is never removed; the method
                    // returns false both here and for an unknown id, so callers cannot tell the
                    // two cases apart.
                    bool zero = context.DetallesVenta.Any(pro => pro.Producto == id);
                    if (!zero)
                    {
                        context.Productos.Remove(p);
                        // Remove only marks the entity as deleted; the DELETE statement is sent by
                        // SaveChanges.
                        context.SaveChanges();
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                    
                }
                else
                {
                    return false;
                }
            }
        }

        //metodo para modificar el producto
        public bool modificar(Producto producto)
        {
            using (var context = new PostgresSQLContext())
            {

                // Find returns a tracked entity, so the assignments below are detected as changes
                // and written by SaveChanges.
                var p = context.Productos.Find(producto.IdProducto);

                if(p != null)
                {
                    // Every editable column is overwritten from the argument, so callers must pass
                    // a fully populated product; a field left at its default replaces the stored
                    // value.
                    p.Nombre = producto.Nombre;
                    p.Descripcion = producto.Descripcion;
                    p.Categoria = producto.Categoria;
                    p.PrecioVenta = producto.PrecioVenta;
                    p.PrecioCompra = producto.PrecioCompra;
                    p.Codigo = producto.Codigo;
                    p.Estado = producto.Estado;
                    p.Stock = producto.Stock;
                    p.Mayoreo = producto.Mayoreo;
                    p.PrecioMayoreo = producto.PrecioMayoreo;
                    p.PiezaMayoreo = producto.PiezaMayoreo;
                }

                context.SaveChanges();
                return true; 
            }
        }

        //metodo para controlar el stock por pieza del producto
        public bool control_stock(int id_producto, decimal cantidad)
        {
            using (var context = new PostgresSQLContext())
            {
                 var producto = context.Productos.FirstOrDefault(p => p.IdProducto == id_producto);

              if (producto != null)
              {
                    // cantidad is added as given, so a sale passes a negative amount: stock 10
                    // with cantidad -3 becomes 7.
                    producto.Stock = producto.Stock + cantidad;
                    context.SaveChanges();
                    return true;
              }
              else
              {
                    return false;
              }
            }
                
        }

        //metodo para controlar el stock por cajas del producto
        public bool control_stock_cajas(int id_producto, decimal cantidad)
        {
            using (var context = new PostgresSQLContext())
            {
                var producto = context.Productos.FirstOrDefault(p => p.IdProducto == id_producto);

                // Only products flagged Mayoreo accept box quantities; any other product, or an
                // unknown id, returns false without changing stock.
                if (producto != null && producto.Mayoreo == true)
                {
                    // Boxes are converted to pieces before adding: 2 boxes of a product with
                    // PiezaMayoreo 12 add 24 pieces to Stock.
                    producto.Stock = producto.Stock +  (cantidad * Convert.ToDecimal(producto.PiezaMayoreo));
                    context.SaveChanges();
                    return true;
                }
                else
                {
                    return false;
                }
            }

        }


        //metodo para agregar un producto
        public bool agregar(Producto producto)
        {
            using(var context = new PostgresSQLContext()) 
            {
                // Add only marks the product for insertion; nothing reaches the database until
                // SaveChanges.
                context.Productos.Add(producto);
                try
                {
                    // Any failure while saving, such as a rejected row, is caught and reported
                    // only as false; the exception details are discarded.
                    context.SaveChanges();
                } catch (Exception e) 
                {
                    return false;
                }


                return true;
            }
        }


        //metodo para listar los productos con el nombre para el autocompletado
        public List<ProductoViewModel> listar_productos_nombre_parcial(string searchTerm)
        {
            using(var context = new PostgresSQLContext()) 
            {
                // The name is lowered but searchTerm is compared as given, so the match ignores
                // case only when the caller passes a lower-case term. The inner join leaves out
                // products whose Categoria has no matching category row.
                var query = context.Productos.Join(context.Categorias, producto => producto.Categoria, categoria => categoria.IdCategoria,
                (producto, categoria) => new { producto, categoria })
                .Where(h => h.producto.Nombre.ToLower().Contains(searchTerm))
                .Select(h => new ProductoViewModel
                {
                    IdProducto = h.producto.IdProducto,
                    Codigo = h.producto.Codigo,
                    Nombre = h.producto.Nombre,
                    Descripcion = h.producto.Descripcion,
                    IdCattedoria = h.producto.Categoria,
                    DescripcionCategoria = h.categoria.DescripcionCategoria,
                    Stock = h.producto.Stock,
                    PrecioCompra = h.producto.PrecioCompra,
                    PrecioVenta = h.producto.PrecioVenta,
                    Cajas = h.producto.Mayoreo ? "si" : "no",
                    PiezasMayoreo = h.producto.PiezaMayoreo,
                    PrecioMayoreo = h.producto.PrecioMayoreo
                });

                // AsParallel pulls the rows from the database and processes them with PLINQ;
                // without AsOrdered the resulting list may not keep the database order.
                return query.AsParallel().ToList();

            }


        }


        //metodo para listar los productos con el codigo para el autocompletado
        public List<ProductoViewModel> listar_productos_codigo_parcial(string searchTerm)
        {
            using (var context = new PostgresSQLContext())
            {
                // Matches the term anywhere inside the code and respects case, so "12" finds
                // "A123" as well as "120".
                var query = context.Productos.Join(context.Categorias, producto => producto.Categoria, categoria => categoria.IdCategoria,
                (producto, categoria) => new { producto, categoria })
                .Where(h => h.producto.Codigo.Contains(searchTerm))
                .Select(h => new ProductoViewModel
                {
                    IdProducto = h.producto.IdProducto,
                    Codigo = h.producto.Codigo,
                    Nombre = h.producto.Nombre,
                    Descripcion = h.producto.Descripcion,
                    IdCattedoria = h.producto.Categoria,
                    DescripcionCategoria = h.categoria.DescripcionCategoria,
                    Stock = h.producto.Stock,
                    PrecioCompra = h.producto.PrecioCompra,
                    PrecioVenta = h.producto.PrecioVenta,
                    Cajas = h.producto.Mayoreo ? "si" : "no",
                    PiezasMayoreo = h.producto.PiezaMayoreo,
                    PrecioMayoreo = h.producto.PrecioMayoreo
                });

                // As in the name search, parallel materialization may return the matches in any
                // order.
                return query.AsParallel().ToList();

            }


        }


        //metodo para listar los productos con la informacion de la categoria para la tabla
        public List<ProductoViewModel> productos_to_table()
        {
            using(var context = new PostgresSQLContext()) 
            {
                // Uses the join's result selector to build the view model directly; being an inner
                // join, products without a matching category are not listed.
                var query = context.Productos.Join(context.Categorias, producto => producto.Categoria,
                     categoria => categoria.IdCategoria, (producto, categoria) => new ProductoViewModel
                     {
                         IdProducto = producto.IdProducto,
                         Codigo = producto.Codigo,
                         Nombre = producto.Nombre,
                         Descripcion = producto.Descripcion,
                         IdCattedoria = producto.Categoria,
                         DescripcionCategoria = categoria.DescripcionCategoria,
                         Stock = producto.Stock,
                         PrecioCompra = producto.PrecioCompra,
                         PrecioVenta = producto.PrecioVenta,
                         Cajas = producto.Mayoreo ? "si" : "no",
                         PiezasMayoreo = producto.PiezaMayoreo,
                         PrecioMayoreo = producto.PrecioMayoreo
                     });

                return query.ToList();
            }
        }

        //metodo para los productos de una categoria
        public List<ProductoViewModel> productos_por_categorias(int idCategoria)
        {
            using(var context = new PostgresSQLContext())
            {
                // Filtering on the category side is equivalent to filtering on producto.Categoria,
                // because the join makes the two keys equal.
                var query = context.Productos.Join(context.Categorias, producto => producto.Categoria, categoria => categoria.IdCategoria,
                (producto, categoria) => new { producto, categoria })
                .Where(h => h.categoria.IdCategoria == idCategoria)
                .Select(h => new ProductoViewModel
                {
                    IdProducto = h.producto.IdProducto,
                    Codigo = h.producto.Codigo,
                    Nombre = h.producto.Nombre,
                    Descripcion = h.producto.Descripcion,
                    IdCattedoria = h.producto.Categoria,
                    DescripcionCategoria = h.categoria.DescripcionCategoria,
                    Stock = h.producto.Stock,
                    PrecioCompra = h.producto.PrecioCompra,
                    PrecioVenta = h.producto.PrecioVenta,
                    Cajas = h.producto.Mayoreo ? "si" : "no",
                    PiezasMayoreo = h.producto.PiezaMayoreo,
                    PrecioMayoreo = h.producto.PrecioMayoreo
                });

                return query.ToList();
            }
        }


        //metodo para obtener todos los registros de productos en la base de datos
        public int obtener_productos_totales_registrados()
        {
            using (var context = new PostgresSQLContext())
            {
                // Count is evaluated by the database, so no product rows are loaded.
                return context.Productos.Count();
            }
        }

        //metodo para obtener la suma de todas las unidades en stock
        public decimal obtener_stock_completo()
        {
            using (var context = new PostgresSQLContext())
            {
                // Adds Stock over every product, mixing piece counts from all categories into one
                // total.
                return context.Productos.Sum(p => p.Stock);
            }
        }

        //metodo para obtener la cantidad de productos de una categoria
        public int contar_productos_categoria(int idcat)
        {
            using (var context = new PostgresSQLContext())
            {
                // Counts by the product's foreign key without joining, so unlike
                // productos_por_categorias it also counts products whose category row is missing.
                return context.Productos.Count(p => p.Categoria == idcat);
            }
        }
    }
}
