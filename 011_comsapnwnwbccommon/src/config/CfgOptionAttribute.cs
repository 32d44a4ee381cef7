using System;

namespace com.sap.nw.nwbc.config
{
    /// <summary>
    /// Marks a property of <see cref="CfgOptions"/> as the option <see cref="Id"/> with its default and kind.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class CfgOptionAttribute : Attribute
    {
        public CfgOptionAttribute(CfgEnums id, object defaultValue)
        {
            Id = id;
            DefaultValue = defaultValue;
        }

        /// <summary>
        /// The option id.
        /// </summary>
        public CfgEnums Id { get; }

        /// <summary>
        /// The value that applies when no options file sets one.
        /// </summary>
        public object DefaultValue { get; }

        /// <summary>
        /// The option is kept in the database rather than the options files.
        /// </summary>
        public bool Persistent { get; set; }

        /// <summary>
        /// The option is read from the registry.
        /// </summary>
        public bool Registry { get; set; }

        /// <summary>
        /// The option concerns the landscape files.
        /// </summary>
        public bool Landscape { get; set; }
    }
}
