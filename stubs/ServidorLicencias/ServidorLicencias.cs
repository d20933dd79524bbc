// STAND-IN for the licence server, which can't be reached from here. It always refuses: it makes
// no key, accepts none and answers "not licensed" to every machine. Compiled into the program.
namespace Punto_de_Venta.Servicios;

internal static class ServidorLicencias
{
    /// <summary>The server's answer for this machine: false, always.</summary>
    public static Task<bool?> ConsultarAsync(string equipo) => Task.FromResult<bool?>(false);
}
