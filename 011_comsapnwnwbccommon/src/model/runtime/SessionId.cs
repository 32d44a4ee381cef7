using System;

namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// The id of a <see cref="Session"/>; ids with the same value are equal.
    /// </summary>
    public class SessionId
    {
        /// <summary>
        /// Creates a new, unique id.
        /// </summary>
        public SessionId() : this(Guid.NewGuid().ToString())
        {
        }

        /// <summary>
        /// Creates the id <paramref name="value"/>.
        /// </summary>
        public SessionId(string value)
        {
            Value = value;
        }

        /// <summary>The value of the id.</summary>
        public string Value { get; }

        /// <summary>True for an id with the same value.</summary>
        public override bool Equals(object obj)
        {
            return obj is SessionId other && other.Value == Value;
        }

        /// <summary>The hash of the value.</summary>
        public override int GetHashCode()
        {
            return Value == null ? 0 : Value.GetHashCode();
        }

        /// <summary>Returns the value.</summary>
        public override string ToString()
        {
            return Value;
        }
    }
}
