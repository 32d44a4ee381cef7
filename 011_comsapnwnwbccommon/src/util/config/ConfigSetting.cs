namespace com.sap.nw.nwbc.util.config
{
    /// <summary>
    /// A configuration value being changed; <see cref="ConfigManager.ApplyValue"/> stores it.
    /// </summary>
    public class ConfigSetting
    {
        internal ConfigSetting(object value)
        {
            Value = value;
        }

        /// <summary>
        /// The value to store.
        /// </summary>
        public object Value { get; private set; }

        /// <summary>
        /// Sets the value to store.
        /// </summary>
        public void SetValue(object value)
        {
            Value = value;
        }
    }
}
