using System;
using System.Net;
using System.Security;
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
        /// Replaces every occurrence of <paramref name="oldValue"/>, found with <paramref name="comparisonType"/>,
        /// by <paramref name="newValue"/> (null = remove).
        /// </summary>
        public static string Replace(this string s, string oldValue, string newValue, StringComparison comparisonType)
        {
            if (string.IsNullOrEmpty(oldValue))
                throw new ArgumentException("The string to replace is empty.", nameof(oldValue));
            StringBuilder sb = new StringBuilder();
            int start = 0;
            int index;
            while ((index = s.IndexOf(oldValue, start, comparisonType)) >= 0)
            {
                sb.Append(s, start, index - start).Append(newValue);
                start = index + oldValue.Length;
            }
            return sb.Append(s, start, s.Length - start).ToString();
        }

        /// <summary>
        /// The string as a read-only <see cref="SecureString"/>; null for null.
        /// </summary>
        public static SecureString AsSecureString(this string s)
        {
            if (s == null)
                return null;
            SecureString secure = new SecureString();
            foreach (char c in s)
                secure.AppendChar(c);
            secure.MakeReadOnly();
            return secure;
        }

        /// <summary>
        /// The plain text of <paramref name="s"/>; null for null.
        /// </summary>
        public static string AsString(this SecureString s)
        {
            return s == null ? null : new NetworkCredential("", s).Password;
        }

        /// <summary>
        /// The string encoded for a URL query value (space as '+'); null for null.
        /// </summary>
        public static string UrlEncode(this string s)
        {
            return WebUtility.UrlEncode(s);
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
