/*
 * Holds one "--name:value" token from a console line, as a one-letter short name or a longer full
 * name plus an optional value. CommandParser.ParseAttributes builds these, and commands find them
 * by name through IsMatch and GetValue.
 */
using com.sap.nw.nwbc.util;

namespace NwbcConsole.Commands.Base
{
    public class CommandAttribute
    {
        public string ShortName { get; set; }
        public string FullName { get; set; }
        public string Value { get; set; }

        public CommandAttribute()
        {
        }

        public CommandAttribute(string sName, string fName, string value = "")
        {
            ShortName = sName;
            FullName = fName;
            Value = value;
        }

        public bool HasValue
        {
            get { return Value.IsSet(); }
        }

        /// <summary>
        /// Check if the given attribute name matches to the command attribute.
        /// </summary>
        public bool IsMatch(string name)
        {
            // Both names are compared lowercased, so "C" matches a ShortName of "c". A match on
            // either the short or the full name is enough.
            if (name.IsSet())
            {
                if (ShortName.IsSet() && ShortName.ToLower().Equals(name.ToLower()))
                {
                    return true;
                }
                if (FullName.IsSet() && FullName.ToLower().Equals(name.ToLower()))
                {
                    return true;
                }
            }
            return false;
        }

        public string GetValue(string name)
        {
            if (IsMatch(name))
            {
                return Value;
            }
            // Returns null, not "", when the name does not match, so callers can tell a missing
            // attribute from an empty value.
            return null;
        }

        public override string ToString()
        {
            string txt = "";

            // The "/" separator appears only when both names are set. For example "c", "cmd" and
            // "x" give "Command attribute: --c/--cmd:x".
            if (ShortName.IsSet())
            {
                txt += "--" + ShortName;
                txt += FullName.IsSet() ? "/" : "";
            }
            if (FullName.IsSet())
            {
                txt += "--" + FullName;
            }
            if (Value.IsSet())
            {
                txt += ":" + Value;
            }

            return "Command attribute: " + txt;
        }
    }
}
