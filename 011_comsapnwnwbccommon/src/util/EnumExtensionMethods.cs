using System;

namespace com.sap.nw.nwbc.util
{
    /// <summary>
    /// Conversions into enumeration values.
    /// </summary>
    public static class EnumExtensionMethods
    {
        /// <summary>
        /// True when all bits of <paramref name="flag"/> are set in <paramref name="flags"/>.
        /// </summary>
        public static bool IsFlagSet(this uint flags, Enum flag)
        {
            uint bits = Convert.ToUInt32(flag);
            return (flags & bits) == bits;
        }

        /// <summary>
        /// The member of <typeparamref name="T"/> that <paramref name="value"/> names (by name, case-insensitive,
        /// or by number); <paramref name="defaultValue"/> when it names none.
        /// </summary>
        public static T Parse<T>(T defaultValue, object value) where T : struct
        {
            if (value == null)
                return defaultValue;
            if (value is string s)
            {
                return Enum.TryParse(s.Trim(), true, out T parsed) && Enum.IsDefined(typeof(T), parsed) ? parsed : defaultValue;
            }
            try
            {
                object number = Convert.ChangeType(value, Enum.GetUnderlyingType(typeof(T)));
                return Enum.IsDefined(typeof(T), number) ? (T)Enum.ToObject(typeof(T), number) : defaultValue;
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }
    }
}
