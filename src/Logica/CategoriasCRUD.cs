/*
 * Category persistence: each method opens its own PostgresSQLContext in a using block, does one
 * read or one change, then disposes it, so no tracked entity outlives a call and callers get
 * detached objects.
 */
using Punto_de_Venta.Modelo;
using System.Collections.Generic;
using System.Linq;

namespace Punto_de_Venta.Logica
{
    class CategoriasCRUD
    {
        /// <summary>
        /// ToList runs the query while the context is still open; returning the bare query would
        /// fail when enumerated after the using block ends.
        /// </summary>
        public List<Categoria> listar_categorias()
        {
            using (var contexto = new PostgresSQLContext())
            {
                var categorias = contexto.Categorias.ToList();
                return categorias;
            }

        }
        /// <summary>
        /// Returns false when Find matches no key, and true only after the row is removed and
        /// saved.
        /// </summary>
        public bool eliminar(int id_categoria)
        {
            using (var contexto = new PostgresSQLContext())
            {
                var categoria = contexto.Categorias.Find(id_categoria);
                if (categoria != null)
                {
                    contexto.Categorias.Remove(categoria);
                    contexto.SaveChanges();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Always returns true; a SaveChanges error surfaces as an exception, not as false.
        /// </summary>
        public bool agregar(Categoria newCategoria)
        {
            using (var contexto = new PostgresSQLContext())
            {
                contexto.Categorias.Add(newCategoria);
                contexto.SaveChanges();
                return true;


            }
        }

        /// <summary>
        /// Only DescripcionCategoria is copied onto the tracked row, so Estado and FechaCreacion in
        /// newCategoria are ignored.
        /// </summary>
        public bool modificar(Categoria newCategoria)
        {
            using (var contexto = new PostgresSQLContext())
            {
                var categoria = contexto.Categorias.Find(newCategoria.IdCategoria);

                if (categoria != null)
                {
                    categoria.DescripcionCategoria = newCategoria.DescripcionCategoria;
                    contexto.SaveChanges();
                    return true;
                }
            }
            return false; 
        }

    }
}
