/*
 * Spells a peso amount out in Spanish words, e.g. "1500.25" becomes "UN MIL QUINIENTOS PESOS
 * 25/100 M.N.". IngresarCantidad zero-pads the integer part to twelve digits and writes the
 * currency word and cents first. It then walks the four three-digit groups from units up to
 * thousands of millions, prepending each group's scale word and then the group's words from
 * AnalizaSegmento. Because every step prepends, the text ends up in reading order without any
 * reversing.
 */
namespace Punto_de_Venta
{
        using System;
    using System.Windows.Forms;
    class cantidadLetra
    {
        /// <summary>
        /// Non-numeric text makes double.Parse throw FormatException; the integer part is taken as
        /// whatever precedes the first '.'.
        /// </summary>
        public String IngresarCantidad(String cant)
        {
            String letras = "";
            double cantidad = 0;
            long numero = 0;
            cantidad = double.Parse(cant);
            // Amounts above this limit only show a message box, and the method returns an empty
            // string because letras is still empty.
            if (cantidad > 99999999999.99)
            {
                MessageBox.Show("Error, LONGITUD EXCEDENTE");
            }
            else
            {
                string[] split = cant.Split('.');

                numero = Convert.ToInt64(split[0]);
                // D12 pads to twelve digits so every group can be cut at a fixed offset, e.g. 1500
                // becomes "000000001500".
                string str_numero = numero.ToString("D12");

                // When the lower six digits are all zero the amount is a round number of millions,
                // so "de" goes before the currency word, as in "dos millones de pesos".
                if (str_numero.ToString().Substring(6, 6) == "000000")
                    letras = "de ";
                else
                    letras = "";

                if (cantidad >= 2)
                {
                    letras += "pesos ";
                }
                else
                {
                    // Assigns rather than appends, so for amounts below 2 any "de" set above is
                    // dropped; below 1 no currency word is written at all.
                    if (cantidad < 2 && cantidad >= 1)
                        letras = "peso ";
                    else
                        letras = "";
                }
                int centavos = 0;
                if (split.Length > 1)
                {
                    // Only the first two fraction digits count, padded on the right: ".5" gives 50
                    // and ".129" gives 12. The cents are written as digits, not words.
                    centavos = Convert.ToInt32(split[1].PadRight(2, '0').Substring(0, 2));
                }
                letras = letras + centavos.ToString()+"/100 M.N.";

                // Groups are handled right to left: conx 0 is units, 1 thousands, 2 millions, 3
                // thousands of millions.
                for (int conx = 0; conx < 4; conx++)
                {
                    switch (conx)
                    {
                        // The thousands word is added only when this group is non-zero, e.g.
                        // 1,000,500 gets no "mil" because its group is "000".
                        case 1:
                            int pos1 = 10 - ((conx * 3) + 1);
                            String columna = str_numero.ToString().Substring(pos1, 3);
                            pos1 = 0;
                            int segmento = Convert.ToInt32(columna);
                            if (segmento > 0)
                                letras = "mil " + letras;
                            break;
                        case 2:
                            // Unlike the thousands case, this tests the whole amount, so the word
                            // is prepended whenever numero is at least one million; the capital
                            // letter makes no difference after ToUpper.
                            if (numero >= 1000000)
                                if (numero < 2000000)
                                    letras = "Millones " + letras;
                                else
                                    letras = "millones " + letras;
                            break;
                        case 3:
                            // Also keyed on the whole amount: from one thousand million upward a
                            // "mil" goes before the millions group.
                            if (numero >= 1000000000)
                                letras = "mil " + letras;
                            break;
                    }
                    // Same offsets as case 1: 9, 6, 3 and 0 for conx 0, 1, 2 and 3.
                    int pos = 10 - ((conx * 3) + 1);
                    String columna1 = str_numero.ToString().Substring(pos, 3);
                    String auxiliar = AnalizaSegmento(columna1);
                    pos = 0;
                    // The scale word was prepended first, so prepending the group's words now puts
                    // them ahead of it; for 1500, conx 1 turns "quinientos pesos ..." into "mil
                    // quinientos ..." and then into "un mil quinientos ...".
                    letras = auxiliar + letras;
                }
            }
            return letras.ToUpper();
        }

        /// <summary>
        /// Turns one three-digit group into words, each followed by a space; a group of "000"
        /// yields an empty string. It reads characters at indexes 0 to 2, so a shorter string
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        private String AnalizaSegmento(String Segmento)
        {
            String letra = "";

            switch (Segmento.Substring(0, 1))
            {
                case "1":
                    // "cien" is used only for exactly 100; 101 to 199 start with "ciento".
                    if (Segmento.Substring(1, 2) == "00")
                        letra = "cien ";
                    else
                        letra = "ciento ";
                    break;
                case "2":
                    letra = "doscientos ";
                    break;
                case "3":
                    letra = "trescientos ";
                    break;
                case "4":
                    letra = "cuatrocientos ";
                    break;
                case "5":
                    letra = "quinientos ";
                    break;
                case "6":
                    letra = "seiscientos ";
                    break;
                case "7":
                    letra = "setecientos ";
                    break;
                case "8":
                    letra = "ochocientos ";
                    break;
                case "9":
                    letra = "novecientos ";
                    break;
            }

            // Tens digits 1 and 2 combine with the units into a single word, so the units are
            // handled inside these cases and no "y" is added, e.g. "121" gives "ciento veintiun ".
            if (Segmento.Substring(1, 1) == "1" || Segmento.Substring(1, 1) == "2")
            {
                switch (Segmento.Substring(1, 1))
                {
                    case "1":
                        switch (Segmento.Substring(2, 1))
                        {
                            case "0":
                                letra += "diez ";
                                break;
                            case "1":
                                letra += "once ";
                                break;
                            case "2":
                                letra += "doce ";
                                break;
                            case "3":
                                letra += "trece ";
                                break;
                            case "4":
                                letra += "catorce ";
                                break;
                            case "5":
                                letra += "quince ";
                                break;
                            case "6":
                                letra += "dieciseis ";
                                break;
                            case "7":
                                letra += "diecisiete ";
                                break;
                            case "8":
                                letra += "dieciocho ";
                                break;
                            case "9":
                                letra += "diecinueve ";
                                break;
                        }
                        break;
                    case "2":
                        switch (Segmento.Substring(2, 1))
                        {
                            case "0":
                                letra += "veinte " ;
                                break;
                            case "1":
                                letra += "veintiun ";
                                break;
                            case "2":
                                letra += "veintidos ";
                                break;
                            case "3":
                                letra += "veintitres ";
                                break;
                            case "4":
                                letra += "veinticuatro ";
                                break;
                            case "5":
                                letra += "veinticinco ";
                                break;
                            case "6":
                                letra += "veintiseis ";
                                break;
                            case "7":
                                letra += "veintisiete ";
                                break;
                            case "8":
                                letra += "veintiocho ";
                                break;
                            case "9":
                                letra += "veintinueve ";
                                break;
                        }
                        break;
                }
            }
            else
            {
                switch (Segmento.Substring(1, 1))
                {
                    case "3":
                        letra += "treinta ";
                        break;
                    case "4":
                        letra += "cuarenta ";
                        break;
                    case "5":
                        letra += "cincuenta ";
                        break;
                    case "6":
                        letra += "sesenta ";
                        break;
                    case "7":
                        letra += "setenta ";
                        break;
                    case "8":
                        letra += "ochenta ";
                        break;
                    case "9":
                        letra += "noventa ";
                        break;
                }

                // "y" joins tens and units only when both are non-zero, e.g. "345" gives
                // "trescientos cuarenta y cinco " while "305" gives "trescientos cinco ".
                if (Segmento.Substring(2, 1) != "0" && Segmento.Substring(1, 1) != "0")
                {
                    letra += "y ";
                }

                switch (Segmento.Substring(2, 1))
                {
                    case "1":
                        // The short form "un" is used, as in "veintiun" or before "mil" and
                        // "pesos".
                        letra += "un ";
                        break;
                    case "2":
                        letra += "dos ";
                        break;
                    case "3":
                        letra += "tres ";
                        break;
                    case "4":
                        letra += "cuatro ";
                        break;
                    case "5":
                        letra += "cinco ";
                        break;
                    case "6":
                        letra += "seis ";
                        break;
                    case "7":
                        letra += "siete ";
                        break;
                    case "8":
                        letra += "ocho ";
                        break;
                    case "9":
                        letra += "nueve ";
                        break;
                }
            }

            return letra;
        }
    }

}
