using System.IO;
using System.Text;

namespace Punto_de_Venta.Servicios;

/// <summary>
/// Genera comandos ESC/POS compatibles con impresoras de etiqueta continua
/// con código de barras CODE128.
/// </summary>
public static class EtiquetaPrinter
{
    static EtiquetaPrinter()
    {
        // GetEncoding(850) needs this provider on .NET. If registration fails, the manual table
        // below is used.
        try { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); }
        catch { }
    }

    // Ancho de línea en columnas del rollo de etiqueta.
    private const int MaxAnchoLineaEtiqueta = 30;
    /// <summary>
    /// Two 30-column lines minus room for breaking at a space.
    /// </summary>
    private const int MaxCaracteresProducto = 56; // permite dos líneas antes del código
    private const int MaxLongitudCodigo128 = 32;

    /// <summary>
    /// Genera bytes ESC/POS para etiqueta: negocio, producto (2 líneas), código de barras y precio.
    /// </summary>
    public static byte[] GenerarBytesEtiqueta(string negocio, string nombreProducto, string codigo, decimal precio, int copias = 1)
    {
        // Only printable ASCII is kept, so "ÑA-01" becomes "A-01". A code that is blank after
        // cleanup throws.
        var codigoLimpio = LimpiarCodigoBarrasAscii(codigo);
        if (string.IsNullOrWhiteSpace(codigoLimpio))
            throw new ArgumentException("El producto no tiene un codigo valido para imprimir etiqueta.");

        if (codigoLimpio.Length > MaxLongitudCodigo128)
            codigoLimpio = codigoLimpio[..MaxLongitudCodigo128];

        // In CODE128 data, "{" starts a code-set or function escape, so a literal one is doubled.
        // The "{B" prefix selects code set B. "AB{1" becomes "{BAB{{1", which is 7 bytes.
        var payloadSoloBarras = codigoLimpio.Replace("{", "{{", StringComparison.Ordinal);
        var codigoPayload = Encoding.ASCII.GetBytes("{B" + payloadSoloBarras);
        // At most 32 characters doubled plus the prefix is 66 bytes. The length must fit in the
        // single byte sent with GS k.
        if (codigoPayload.Length > 255)
            Array.Resize(ref codigoPayload, 255);

        var nombreNegocio = TruncarTextoSeguro(negocio, MaxAnchoLineaEtiqueta);
        var nombreProductoFormateado = FormatearNombreProductoEtiqueta(nombreProducto, MaxAnchoLineaEtiqueta, MaxCaracteresProducto);
        // Zero or negative copies print one label; more than 100 print 100.
        var copiasSeguras = Math.Clamp(copias, 1, 100);

        using var ms = new MemoryStream();
        using var writer = new BinaryWriter(ms);

        for (var i = 0; i < copiasSeguras; i++)
        {
            // Each copy starts with a reset so the previous copy's size and bold settings don't
            // carry over. The reset also clears the code table, which is why ESC t follows.
            writer.Write(new byte[] { 0x1B, 0x40 }); // Reset impresora
            writer.Write(new byte[] { 0x1B, 0x74, 0x02 }); // Tabla de caracteres CP850
            writer.Write(new byte[] { 0x1B, 0x61, 0x01 }); // Centrar todo el bloque

            // 1. Nombre del negocio (fuente estándar, sin negrita)
            if (!string.IsNullOrWhiteSpace(nombreNegocio))
            {
                writer.Write(new byte[] { 0x1B, 0x45, 0x00 }); // Negrita off
                writer.Write(CodificarTextoTermicoCp850(nombreNegocio + "\n"));
            }

            // 2. Nombre del producto (hasta dos líneas en negrita, centrado)
            writer.Write(new byte[] { 0x1B, 0x45, 0x01 }); // Negrita on
            writer.Write(CodificarTextoTermicoCp850(nombreProductoFormateado + "\n\n"));
            writer.Write(new byte[] { 0x1B, 0x45, 0x00 }); // Negrita off

            // 3. Código de barras CODE128
            writer.Write(new byte[] { 0x1D, 0x68, 0x3C }); // Altura 60 dots
            writer.Write(new byte[] { 0x1D, 0x77, 0x02 }); // Ancho módulo 2
            writer.Write(new byte[] { 0x1D, 0x48, 0x02 }); // HRI abajo del código
            writer.Write(new byte[] { 0x1D, 0x66, 0x00 }); // Fuente A del texto HRI
            // GS k with m = 73 takes a length byte, which must equal the payload length written
            // next.
            writer.Write(new byte[] { 0x1D, 0x6B, 0x49, (byte)codigoPayload.Length });
            writer.Write(codigoPayload);
            writer.Write(CodificarTextoTermicoCp850("\n"));

            // 4. Precio (doble tamaño, negrita)
            writer.Write(new byte[] { 0x1B, 0x21, 0x30 });
            writer.Write(new byte[] { 0x1B, 0x45, 0x01 });
            // "$" is literal, and the decimal separator follows the current culture.
            writer.Write(CodificarTextoTermicoCp850($"\n${precio:0.00}\n"));
            writer.Write(new byte[] { 0x1B, 0x21, 0x00 });
            writer.Write(new byte[] { 0x1B, 0x45, 0x00 });

            // Alimentar un poco y cortar/marcar la cinta (parcial)
            writer.Write(new byte[] { 0x1B, 0x64, 0x03 }); // Feed 3 líneas
            writer.Write(new byte[] { 0x1D, 0x56, 0x42, 0x00 }); // Corte parcial
        }

        return ms.ToArray();
    }

    private static string LimpiarCodigoBarrasAscii(string? codigo)
    {
        if (string.IsNullOrWhiteSpace(codigo))
            return string.Empty;

        var sb = new StringBuilder(codigo.Length);
        var texto = codigo.Trim();
        for (var i = 0; i < texto.Length; i++)
        {
            var c = texto[i];
            if (c >= ' ' && c <= '~')
                sb.Append(c);
        }

        return sb.ToString().Trim();
    }

    private static string LimpiarCaracteresControl(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
            return string.Empty;

        var sb = new StringBuilder(texto.Length);
        var ultimaFueEspacio = false;
        var textoTrim = texto.Trim();
        for (var i = 0; i < textoTrim.Length; i++)
        {
            var c = textoTrim[i];
            // Control characters and whitespace runs collapse to one space, so line breaks inside
            // a name cannot alter the label layout.
            if (char.IsControl(c) || char.IsWhiteSpace(c))
            {
                if (!ultimaFueEspacio)
                {
                    sb.Append(' ');
                    ultimaFueEspacio = true;
                }
                continue;
            }

            sb.Append(c);
            ultimaFueEspacio = false;
        }

        return sb.ToString().Trim();
    }

    public static string TruncarTextoSeguro(string? texto, int maxCaracteres)
    {
        var valor = LimpiarCaracteresControl(texto);
        if (string.IsNullOrEmpty(valor) || maxCaracteres <= 0)
            return string.Empty;

        if (valor.Length <= maxCaracteres)
            return valor;

        // Limits of 3 or less leave no room for "...", so the text is cut hard. Otherwise 40
        // characters at a limit of 30 become 27 characters plus "...".
        if (maxCaracteres <= 3)
            return valor[..maxCaracteres];

        return valor[..(maxCaracteres - 3)].TrimEnd() + "...";
    }

    /// <summary>
    /// Parte el nombre en dos líneas por espacio para aprovechar todo el ancho del rollo sin cortar a mitad de palabra.
    /// </summary>
    private static string FormatearNombreProductoEtiqueta(string? nombreProducto, int anchoLinea, int maxTotal)
    {
        var valor = TruncarTextoSeguro(nombreProducto, maxTotal);
        if (string.IsNullOrEmpty(valor))
            return "PRODUCTO";

        if (valor.Length <= anchoLinea)
            return valor;

        // The search starts at column 30, so a space exactly there still counts. With no space the
        // cut falls mid-word at 30, and the second line is shortened again with "...".
        var corte = valor.LastIndexOf(' ', anchoLinea);
        if (corte <= 0)
            corte = anchoLinea;

        var linea1 = valor[..corte].Trim();
        var linea2 = valor[corte..].Trim();
        if (linea2.Length > anchoLinea)
            linea2 = TruncarTextoSeguro(linea2, anchoLinea);

        return string.IsNullOrEmpty(linea2)
            ? linea1
            : linea1 + "\n" + linea2;
    }

    /// <summary>
    /// Priorizar CP850 (Western Europe OEM) para que las impresoras térmicas interpreten
    /// nativamente acentos, ñ y símbolos latinos sin corrupciones visuales.
    /// </summary>
    public static byte[] CodificarTextoTermicoCp850(string? texto)
    {
        if (string.IsNullOrEmpty(texto))
            return Array.Empty<byte>();

        try
        {
            return Encoding.GetEncoding(850).GetBytes(texto);
        }
        catch
        {
            // Fallback manual si por alguna razón no se puede obtener el encoding 850 
            // (mapeo manual de caracteres comunes CP850)
            var bytes = new byte[texto.Length];
            for (int i = 0; i < texto.Length; i++)
            {
                char c = texto[i];
                // The fallback writes one byte per UTF-16 unit, and unmapped characters become
                // '?'.
                if (c <= 127)
                {
                    bytes[i] = (byte)c;
                }
                else
                {
                    // Mapeo manual básico para conservar acentos en caso de error extremo
                    bytes[i] = c switch
                    {
                        'á' => 160,
                        'í' => 161,
                        'ó' => 162,
                        'ú' => 163,
                        'ñ' => 164,
                        'Ñ' => 165,
                        'ª' => 166,
                        'º' => 167,
                        '¿' => 168,
                        '¡' => 173,
                        'Á' => 181,
                        'Â' => 182,
                        'À' => 183,
                        'é' => 130,
                        'É' => 144,
                        'ü' => 129,
                        'Ü' => 154,
                        'Í' => 214,
                        'Ó' => 224,
                        'Ú' => 233,
                        _ => 63 // '?'
                    };
                }
            }
            return bytes;
        }
    }
}
