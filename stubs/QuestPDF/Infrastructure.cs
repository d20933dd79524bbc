// STAND-IN for the QuestPDF library, which is not served here: only the types and members that
// Punto de Venta's reports call, laid out by this project and drawn through PDFsharp.
using System.Globalization;

namespace QuestPDF
{
    public static class Settings
    {
        public static Infrastructure.LicenseType? License { get; set; }
        /// <summary>Looks for font files in the system's font folders.</summary>
        public static bool UseSystemFonts { get; set; } = true;
        /// <summary>When false, a family that can't be found falls back to another installed font.</summary>
        public static bool ThrowOnMissingFontFamilies { get; set; } = true;
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community }

    public enum Unit { Point, Centimetre }

    /// <summary>An sRGB colour, written and read as "#RRGGBB" or "#AARRGGBB".</summary>
    public readonly struct Color
    {
        public uint Hex { get; }

        public Color(uint argb) => Hex = argb;

        public byte Alpha => (byte)(Hex >> 24);
        public byte Red => (byte)(Hex >> 16);
        public byte Green => (byte)(Hex >> 8);
        public byte Blue => (byte)Hex;

        public static implicit operator Color(string hex)
        {
            var valor = (hex ?? "#000000").TrimStart('#');
            if (valor.Length == 6) valor = "FF" + valor;
            return new Color(uint.Parse(valor, NumberStyles.HexNumber, CultureInfo.InvariantCulture));
        }

        public static implicit operator string(Color color) => "#" + color.Hex.ToString("X8", CultureInfo.InvariantCulture);

        public override string ToString() => this;
    }

    public interface IContainer { }

    public interface IDocumentContainer { }
}
