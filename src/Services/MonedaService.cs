/*
 * Formats decimal amounts as money, using a currency code from ConfiguracionService or MXN when
 * none is set. It also checks that thousands separators in typed amounts are followed by proper
 * three-digit groups. Codes are trimmed and upper-cased before the symbol table is consulted.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace CalbeVio.Services
{
    public static class MonedaService
    {
        /// <summary>
        /// For example, " usd " becomes "USD", and a blank setting gives "MXN".
        /// </summary>
        public static string ObtenerCodigo()
        {
            string moneda = ConfiguracionService.ObtenerMoneda();

            if (!string.IsNullOrWhiteSpace(moneda))
                return moneda.Trim().ToUpperInvariant();

            return "MXN";
        }

        /// <summary>
        /// A code missing from the table comes back as itself; "xyz" gives "XYZ". Some codes share
        /// a symbol, such as SEK, NOK and DKK all giving "kr", so only FormatearConCodigo output
        /// tells those apart.
        /// </summary>
        public static string ObtenerSimbolo(string? codigo = null)
        {
            string codigoLimpio = string.IsNullOrWhiteSpace(codigo)
                ? ObtenerCodigo()
                : codigo.Trim().ToUpperInvariant();

            return codigoLimpio switch
            {
                // América Latina
                "MXN" => "$",
                "USD" => "US$",
                "CAD" => "C$",
                "EUR" => "€",
                "GBP" => "£",
                "BRL" => "R$",
                "COP" => "COL$",
                "ARS" => "AR$",
                "CLP" => "CL$",
                "PEN" => "S/",
                "UYU" => "$U",
                "PYG" => "₲",
                "BOB" => "Bs",
                "VES" => "Bs",
                "CRC" => "₡",
                "GTQ" => "Q",
                "HNL" => "L",
                "NIO" => "C$",
                "PAB" => "B/.",
                "DOP" => "RD$",
                "JMD" => "J$",
                "BZD" => "BZ$",

                // Europa
                "CHF" => "CHF",
                "SEK" => "kr",
                "NOK" => "kr",
                "DKK" => "kr",
                "PLN" => "zł",
                "CZK" => "Kč",
                "HUF" => "Ft",
                "RON" => "lei",
                "TRY" => "₺",
                "UAH" => "₴",

                // Asia
                "CNY" => "CN¥",
                "JPY" => "¥",
                "KRW" => "₩",
                "INR" => "₹",
                "PKR" => "₨",
                "BDT" => "৳",
                "THB" => "฿",
                "VND" => "₫",
                "IDR" => "Rp",
                "MYR" => "RM",
                "SGD" => "S$",
                "PHP" => "₱",
                "HKD" => "HK$",
                "TWD" => "NT$",

                // Oceanía
                "AUD" => "A$",
                "NZD" => "NZ$",

                // Oriente Medio
                "AED" => "AED",
                "SAR" => "SAR",
                "QAR" => "QAR",
                "KWD" => "KWD",
                "BHD" => "BHD",
                "OMR" => "OMR",
                "ILS" => "₪",

                // África
                "ZAR" => "R",
                "EGP" => "E£",
                "MAD" => "MAD",
                "NGN" => "₦",
                "KES" => "KSh",
                "GHS" => "GH₵",

                // Respaldo
                _ => codigoLimpio
            };
        }

        /// <summary>
        /// N2 uses the current culture's separators, and the symbol is prefixed with no space;
        /// 1234.5 in MXN under en-US gives "$1,234.50".
        /// </summary>
        public static string Formatear(decimal valor, string? codigo = null)
        {
            string simbolo = ObtenerSimbolo(codigo);

            return $"{simbolo}{valor:N2}";
        }

        /// <summary>
        /// The code is normalized here as well, so the trailing code is upper-case; 1234.5 with
        /// "usd" under en-US gives "US$1,234.50 USD".
        /// </summary>
        public static string FormatearConCodigo(decimal valor, string? codigo = null)
        {
            string codigoLimpio = string.IsNullOrWhiteSpace(codigo)
                ? ObtenerCodigo()
                : codigo.Trim().ToUpperInvariant();

            string simbolo = ObtenerSimbolo(codigoLimpio);

            return $"{simbolo}{valor:N2} {codigoLimpio}";
        }

        /// <summary>
        /// decimal.TryParse accepts a thousands separator anywhere, so under en-US "12,5" reads as
        /// 125 and under es-ES "12.50" as 1250. An amount typed in the culture is taken only when
        /// each of its thousands separators is followed by a group of exactly three digits.
        /// </summary>
        public static bool SeparadoresDeMilesValidos(string texto, CultureInfo cultura)
        {
            // A culture with an empty group separator accepts any text.
            string separador = cultura.NumberFormat.NumberGroupSeparator;

            // The pattern matches a separator that is not followed by exactly three digits and
            // then a non-digit, and any match rejects the text. Under en-US, "1,234.50" passes,
            // "12,5" fails, and "1,2345" fails because a fourth digit follows the group. A null
            // text is treated as empty and passes.
            return string.IsNullOrEmpty(separador) ||
                   !Regex.IsMatch(texto ?? "", Regex.Escape(separador) + @"(?!\d{3}(?!\d))");
        }
    }
}
