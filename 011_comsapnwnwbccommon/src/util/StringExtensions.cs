using System;
using System.Security.Cryptography;
using System.Text;

namespace com.sap.nw.nwbc.util
{
    /// <summary>
    /// Extensions of <see cref="string"/> used throughout the client.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// True when the string is neither null nor empty; may be called on a null reference.
        /// </summary>
        public static bool IsSet(this string s)
        {
            return !string.IsNullOrEmpty(s);
        }

        /// <summary>
        /// Returns exactly <paramref name="width"/> characters: padded with spaces or cut at the right.
        /// </summary>
        public static string PadRightOrTruncRight(this string s, int width)
        {
            s = s ?? "";
            if (width <= 0)
                return "";
            return s.Length > width ? s.Substring(0, width) : s.PadRight(width);
        }

        /// <summary>
        /// Returns exactly <paramref name="width"/> characters: padded with spaces or cut in the middle,
        /// where "..." marks the cut when there is room for it.
        /// </summary>
        public static string PadRightOrTruncMiddle(this string s, int width)
        {
            s = s ?? "";
            if (width <= 0)
                return "";
            if (s.Length <= width)
                return s.PadRight(width);
            const string ellipsis = "...";
            if (width <= ellipsis.Length)
                return s.Substring(0, width);
            int keep = width - ellipsis.Length;
            int head = (keep + 1) / 2;
            return s.Substring(0, head) + ellipsis + s.Substring(s.Length - (keep - head));
        }

        /// <summary>
        /// The SHA-512 hash of the string's UTF-8 bytes as lower-case hexadecimal text.
        /// </summary>
        public static string Sha512(this string s)
        {
            using (SHA512 sha = SHA512.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""));
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Substring test with the given comparison.
        /// </summary>
        public static bool Contains(this string s, string value, StringComparison comparison)
        {
            return s != null && s.IndexOf(value, comparison) >= 0;
        }
    }
}
