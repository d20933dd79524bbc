/*
 * Finds, adds, deletes and updates Tienda rows by primary key. Each method opens and disposes its
 * own PostgresSQLContext, so every call is a separate unit of work. Entities returned by encontrar
 * outlive the context that loaded them.
 */
using Punto_de_Venta.Modelo;
using System.Collections.Generic;

namespace Punto_de_Venta.Logica
{
    internal class TiendasCRUD
    {
        public Tienda encontrar(int id)
        {
            using (PostgresSQLContext context = new PostgresSQLContext())
            {
                return context.Tiendas.Find(id);
            }
        }

        public bool eliminar(int  id_tienda)
        {
            using (PostgresSQLContext context = new PostgresSQLContext())
            {
                // A missing id skips the removal and falls through to return false.
                Tienda tienda = context.Tiendas.Find(id_tienda);
                if (tienda != null)
                {
                    context.Tiendas.Remove(tienda);
                    context.SaveChanges();
                    return true;
                }
            }
            return false;
        }



        /// <summary>
        /// This method has no false path, so any failure must come from SaveChanges as an
        /// exception.
        /// </summary>
        public bool agregar(Tienda newTienda)
        {
            using (PostgresSQLContext context = new PostgresSQLContext())
            {
                context.Tiendas.Add(newTienda);
                context.SaveChanges();
                return true;
            }
                
        }

        public bool modificar(Tienda newTienda)
        {
            using (PostgresSQLContext context = new PostgresSQLContext())
            {
                // Only these four fields are copied onto the tracked row; newTienda's other
                // properties are ignored.
                Tienda existing = context.Tiendas.Find(newTienda.IdTienda);
                if (existing != null)
                {
                 
                    existing.RazonSocial = newTienda.RazonSocial;
                    existing.Documento = newTienda.Documento;
                    existing.Correo = newTienda.Correo;
                    existing.Telefono = newTienda.Telefono;

                    context.SaveChanges();
                    return true;
                }
            }
            return false;
        }
    }
}
