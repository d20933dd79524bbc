/*
 * Stores the notebook's notes and contacts in the NotasContactos table, with each call opening and
 * disposing its own connection from DatabaseHelper.GetConnection. CargarTodos reads every note
 * newest first, seeds a pinned welcome note through Guardar when the table is empty, and otherwise
 * swaps the known welcome text for the current language's text. Guardar inserts or updates
 * depending on the note's Id, and Eliminar removes a note by Id.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Punto_de_Venta.Modelos;
using Punto_de_Venta.Servicios;

namespace Punto_de_Venta.Datos;

public static class LibretaDB
{
    public static List<NotaContacto> CargarTodos()
    {
        var lista = new List<NotaContacto>();
        using var connection = DatabaseHelper.GetConnection();
        using var command = connection.CreateCommand();
        // Guardar writes FechaModificacion as round-trip "o" text, which sorts in time order when
        // the stored values share the same UTC offset.
        command.CommandText = "SELECT Id, Titulo, Telefono, Contenido, FechaModificacion, EsFijado FROM NotasContactos ORDER BY FechaModificacion DESC;";

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            int id = reader.GetInt32(0);
            // NULL text columns become empty strings, so later code can call StartsWith without
            // null checks; EsFijado is true only for a stored 1.
            string titulo = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
            string telefono = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
            string contenido = reader.IsDBNull(3) ? string.Empty : reader.GetString(3);
            string fechaString = reader.IsDBNull(4) ? string.Empty : reader.GetString(4);
            bool fijado = !reader.IsDBNull(5) && reader.GetInt32(5) == 1;

            // An unreadable date falls back to the current time in memory only; the row itself is
            // not rewritten.
            if (!DateTime.TryParse(fechaString, CultureInfo.InvariantCulture, DateTimeStyles.None, out var fecha))
            {
                fecha = DateTime.Now;
            }

            lista.Add(new NotaContacto
            {
                Id = id,
                Titulo = titulo,
                Telefono = telefono,
                Contenido = contenido,
                FechaModificacion = fecha,
                EsFijado = fijado
            });
        }

        string welcomeTitle = IdiomaService.Obtener("NotebookWelcomeTitle", "Notas Rapidas y Contactos");
        string welcomeContent = IdiomaService.Obtener("NotebookWelcomeContent",
            "Bienvenido a tu libreta.\n\nEste espacio es libre para anotar lo que necesites para tu negocio:\n- Contactos de proveedores y repartidores\n- Pedidos especiales de clientes\n- Servicios de mantenimiento o emergencia\n- Recordatorios y notas del dia\n\nPuedes agregar nuevos registros con el boton '+ Nueva Nota' o buscar cualquier dato desde la barra superior.");

        // With an empty table the welcome note is saved first, so it gets an Id and the next load
        // finds a row instead of inserting another copy.
        if (lista.Count == 0)
        {
            var welcomeNote = new NotaContacto
            {
                Titulo = welcomeTitle,
                Telefono = "",
                Contenido = welcomeContent,
                FechaModificacion = DateTime.Now,
                EsFijado = true
            };
            Guardar(welcomeNote);
            lista.Add(welcomeNote);
        }
        else
        {
            // Otherwise a Spanish or English welcome note is recognised by its exact title plus
            // the start of its body and given the current-language text. The change exists only in
            // the returned objects and is not saved.
            foreach (var nota in lista)
            {
                if (nota.Titulo == "Notas Rapidas y Contactos" || nota.Titulo == "Quick Notes and Contacts")
                {
                    if (nota.Contenido.StartsWith("Bienvenido a tu libreta.") ||
                        nota.Contenido.StartsWith("Welcome to your notebook."))
                    {
                        nota.Titulo = welcomeTitle;
                        nota.Contenido = welcomeContent;
                    }
                }
            }
        }

        return lista;
    }

    public static int Guardar(NotaContacto nota)
    {
        using var connection = DatabaseHelper.GetConnection();
        using var command = connection.CreateCommand();

        // Every save resets the modification time to now, both in the row and on the passed
        // object.
        var fechaStr = DateTime.Now.ToString("o", CultureInfo.InvariantCulture);
        nota.FechaModificacion = DateTime.Now;

        // An Id of 0 or below means a new note: it is inserted and the generated rowid is read
        // back into nota.Id. Otherwise the row with that Id is updated; if none exists nothing
        // changes and the Id is still returned.
        if (nota.Id <= 0)
        {
            command.CommandText = @"
                    INSERT INTO NotasContactos (Titulo, Telefono, Contenido, FechaModificacion, EsFijado)
                    VALUES (@titulo, @telefono, @contenido, @fecha, @fijado);
                    SELECT last_insert_rowid();";

            // A null title is stored as empty text because the column is NOT NULL; a null phone or
            // content is stored as SQL NULL.
            command.Parameters.AddWithValue("@titulo", nota.Titulo ?? string.Empty);
            command.Parameters.AddWithValue("@telefono", nota.Telefono ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@contenido", nota.Contenido ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@fecha", fechaStr);
            command.Parameters.AddWithValue("@fijado", nota.EsFijado ? 1 : 0);

            object? result = command.ExecuteScalar();
            if (result != null && int.TryParse(result.ToString(), out int newId))
            {
                nota.Id = newId;
            }
        }
        else
        {
            command.CommandText = @"
                    UPDATE NotasContactos
                    SET Titulo = @titulo,
                        Telefono = @telefono,
                        Contenido = @contenido,
                        FechaModificacion = @fecha,
                        EsFijado = @fijado
                    WHERE Id = @id;";

            command.Parameters.AddWithValue("@id", nota.Id);
            command.Parameters.AddWithValue("@titulo", nota.Titulo ?? string.Empty);
            command.Parameters.AddWithValue("@telefono", nota.Telefono ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@contenido", nota.Contenido ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@fecha", fechaStr);
            command.Parameters.AddWithValue("@fijado", nota.EsFijado ? 1 : 0);

            command.ExecuteNonQuery();
        }

        return nota.Id;
    }

    public static void Eliminar(int id)
    {
        // Non-positive ids are what Guardar treats as unsaved notes, so they are ignored without
        // opening a connection.
        if (id <= 0) return;
        using var connection = DatabaseHelper.GetConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM NotasContactos WHERE Id = @id;";
        command.Parameters.AddWithValue("@id", id);
        command.ExecuteNonQuery();
    }
}
