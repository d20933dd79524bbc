/*
 * Keeps one SQLite connection to a fixed database file, created on the first conexionDB call and
 * reused after that, plus public command, reader and transaction slots that callers fill.
 */
namespace Punto_de_Venta
{
        using System.Windows.Forms;
        using System.Data.SQLite;
    class conexion
    {

        private SQLiteConnection connection;
        public SQLiteCommand comando;
        public SQLiteDataReader lector;
        public SQLiteConnection conexionDB()
        {
            if (connection == null)
            {
                connection = new SQLiteConnection("Data Source=C:/database/puntodeventa_iva.sqlite");
            }
            return connection;
        }

        /// <summary>
        /// Expects conexionDB to have been called and comando to be assigned; only lector is
        /// checked for null.
        /// </summary>
        public void Dispose()
        {
            connection.Dispose();
            comando.Dispose();

            if (lector != null)
            {
                lector.Dispose();
            }
        }
        public SQLiteTransaction trans = null;
    }
}
