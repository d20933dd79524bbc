/*
 * Looks up, authenticates, lists, creates, edits and deletes Persona rows, opening a separate
 * context per method. Lookups by key return null when nothing matches, and obtener_tipo_persona
 * resolves a person's integer TipoPersona to its TipoPersona row. Deletion is refused once the
 * person appears as IdUsuario on any Venta; otherwise their Registros rows go first.
 */
using Punto_de_Venta.Modelo;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Punto_de_Venta.Logica
{
    class PersonasCRUD
    {
        public Modelo.Persona encontrar_persona_id(int id)
        {
            using (var contexto = new PostgresSQLContext())
            {
                var usuario = contexto.Personas.Find(id);
                return usuario;
            }
        }

        public bool encontrar_administradores(string clave)

        {
            using (var contexto = new PostgresSQLContext())
            {
                // Only people with TipoPersona 1 are loaded into memory, then Clave is compared
                // with ordinal, case-sensitive string equality; true if any one matches.
                bool exist = contexto.Personas.Where(p => p.TipoPersona == 1).ToList()
             .Any(p => p.Clave == clave);
                return exist;
            }

        }

        public Modelo.Persona encontrar_persona_por_usuario_clave(string usuario, string clave)
        {
            using (var contexto = new PostgresSQLContext())
            {
                Persona persona = null;
                // Any query exception shows an error dialog and leaves persona null, so a failed
                // connection returns the same null as an unmatched usuario and clave.
                try
                {
                    persona = contexto.Personas.FirstOrDefault(p => p.usuario == usuario && p.Clave == clave);

                }
                catch (Exception)
                {
                    new MessageBoxCustom("¡Error en la conexion al servidor!", MessageType.Error, MessageButtons.Ok).ShowDialog();
                }

                return persona;
            }

        }

        public Modelo.TipoPersona obtener_tipo_persona(Modelo.Persona persona)
        {
            using (var contexto = new PostgresSQLContext())
            {
                // Throws NullReferenceException when persona is null, and returns null when no
                // TipoPersona has that id.
                var tipoPersona = contexto.TiposPersona.Find(persona.TipoPersona);
                return tipoPersona;
            }
        }

        public List<Modelo.Persona> listar()
        {
            using (var contexto = new PostgresSQLContext())
            {
                var personas = contexto.Personas.ToList();
                return personas;
            }

        }

        public bool eliminar(int id_persona)
        {
            using (var contexto = new PostgresSQLContext())
            {
                var persona = contexto.Personas.Find(id_persona);

                if (persona != null)
                {
                    // Any Venta whose IdUsuario equals this id makes the method return false
                    // without deleting anything.
                    bool esta = contexto.Ventas.Any(o => o.IdUsuario == id_persona);
                    if (!esta)
                    {
                        // Matching Registros are removed in their own SaveChanges before the
                        // person is removed in a second one, so the two deletions are committed
                        // separately.
                        var registros = contexto.Registros.Where(o => o.IdUsuario == id_persona).ToList();
                        if (registros.Count > 0)
                        {
                            foreach (var p in registros)
                            {
                                contexto.Registros.Remove(p);
                            }
                            contexto.SaveChanges();
                        }
                        contexto.Personas.Remove(persona);
                        contexto.SaveChanges();
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                   
                }
            }
            return false;
        }

        public bool agregar(Modelo.Persona newPersona)
        {
            // FechaCreacion is always overwritten with the local clock, whatever the caller set.
            newPersona.FechaCreacion = System.DateTime.Now;
            using (var contexto = new PostgresSQLContext())
            {

                contexto.Personas.Add(newPersona);
                contexto.SaveChanges();
                return true;
            }
        }

        public bool modificar(Modelo.Persona newPersona)
        {
            using (var contexto = new PostgresSQLContext())
            {
                // Every editable field is copied over, but IdPersona and FechaCreacion keep their
                // stored values; returns false when the id matches no row.
                var persona = contexto.Personas.Find(newPersona.IdPersona);
                if (persona != null) {
                    persona.Nombre = newPersona.Nombre;
                    persona.Documento = newPersona.Documento;
                    persona.Direccion = newPersona.Direccion;
                    persona.Telefono = newPersona.Telefono;
                    persona.Clave = newPersona.Clave;
                    persona.TipoPersona = newPersona.TipoPersona;
                    persona.Estado = newPersona.Estado;
                    persona.usuario = newPersona.usuario;
                    contexto.SaveChanges();
                    return true;
                }
            }
            return false;
        }

        
    }
}
