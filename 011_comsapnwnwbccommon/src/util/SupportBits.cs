using System;
using System.Linq;
using System.Text;

namespace com.sap.nw.nwbc.util
{
    /// <summary>
    /// The features of the client that it announces to the backend server (URL parameter sap-nwbc-supportbits),
    /// as a string of '0'/'1' characters: character i is bit i.
    /// </summary>
    public class SupportBits
    {
        public const int NWBC_Navigation = 0;
        public const int NWBC_OBN_Navigation = 1;
        public const int NWBC_TABBED_Browsing = 2;
        public const int NWBC_NATIVE_SAPGUI_NAV = 3;
        public const int NWBC_PUSH_CHANNEL_INTEGRATION = 4;

        private readonly StringBuilder _bits;

        /// <summary>
        /// No bit set.
        /// </summary>
        public SupportBits()
        {
            _bits = new StringBuilder();
        }

        /// <summary>
        /// The bits of a bit string; throws <see cref="SupportBitsException"/> when it holds other characters
        /// than '0' and '1'.
        /// </summary>
        public SupportBits(string bits)
        {
            if (bits == null || bits.Any(c => c != '0' && c != '1'))
                throw new SupportBitsException("Not a support bit string: " + bits);
            _bits = new StringBuilder(bits);
        }

        /// <summary>
        /// Sets bit <paramref name="bit"/>.
        /// </summary>
        public void Set(int bit)
        {
            while (_bits.Length <= bit)
                _bits.Append('0');
            _bits[bit] = '1';
        }

        /// <summary>
        /// The bit string.
        /// </summary>
        public override string ToString()
        {
            return _bits.ToString();
        }
    }

    /// <summary>
    /// A support bit string that cannot be read.
    /// </summary>
    public class SupportBitsException : Exception
    {
        public SupportBitsException(string message) : base(message)
        {
        }
    }
}
