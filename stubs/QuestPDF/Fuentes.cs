// STAND-IN for QuestPDF (see Infrastructure.cs): finds font files in the system's font folders for
// PDFsharp, by the file names the families are installed under.
using PdfSharp.Fonts;

namespace QuestPDF.Fluent
{
    internal sealed class Fuentes : IFontResolver
    {
        private static readonly object Candado = new();
        private static Dictionary<string, string> _archivos;

        private static readonly string[] Respaldo = { "segoeui", "arial", "dejavusans", "liberationsans", "freesans" };

        internal static void Instalar()
        {
            lock (Candado)
            {
                if (GlobalFontSettings.FontResolver is Fuentes) return;
                GlobalFontSettings.FontResolver = new Fuentes();
            }
        }

        private static Dictionary<string, string> Archivos()
        {
            lock (Candado)
            {
                if (_archivos != null) return _archivos;
                var carpetas = new[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts"),
                    "/usr/share/fonts", "/usr/local/share/fonts",
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fonts"),
                };
                _archivos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (Settings.UseSystemFonts)
                {
                    // Only .ttf files are read and a family is matched by file name here, unlike
                    // QuestPDF, which also loads other font formats and matches the family name
                    // stored inside each font.
                    foreach (var carpeta in carpetas.Where(c => !string.IsNullOrEmpty(c) && Directory.Exists(c)))
                        foreach (var archivo in Directory.EnumerateFiles(carpeta, "*.ttf", SearchOption.AllDirectories))
                            _archivos.TryAdd(Path.GetFileNameWithoutExtension(archivo).Replace("-", "").Replace("_", ""), archivo);
                }
                return _archivos;
            }
        }

        private static string Buscar(string clave, bool negrita, bool cursiva)
        {
            string[] sufijos = (negrita, cursiva) switch
            {
                (true, true) => new[] { "bi", "z", "bolditalic", "boldoblique" },
                (true, false) => new[] { "bd", "b", "bold" },
                (false, true) => new[] { "i", "italic", "oblique" },
                _ => new[] { "", "regular" },
            };
            foreach (var sufijo in sufijos)
                if (Archivos().TryGetValue(clave + sufijo, out var ruta))
                    return ruta;
            return null;
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            var clave = (familyName ?? string.Empty).Replace(" ", "").Replace("-", "").ToLowerInvariant();
            bool existe = Buscar(clave, false, false) != null;
            if (!existe && Settings.ThrowOnMissingFontFamilies)
                throw new ArgumentException($"No se encontro la familia de fuentes '{familyName}'.");
            var claves = existe ? new[] { clave } : Respaldo;
            foreach (var k in claves)
            {
                var exacta = Buscar(k, isBold, isItalic);
                if (exacta != null) return new FontResolverInfo(exacta);
                var regular = Buscar(k, false, false);
                if (regular != null) return new FontResolverInfo(regular, isBold, isItalic);
            }
            var cualquiera = Archivos().Values.FirstOrDefault()
                ?? throw new InvalidOperationException("No hay fuentes TrueType instaladas.");
            return new FontResolverInfo(cualquiera, isBold, isItalic);
        }

        public byte[] GetFont(string faceName) => File.ReadAllBytes(faceName);
    }
}
