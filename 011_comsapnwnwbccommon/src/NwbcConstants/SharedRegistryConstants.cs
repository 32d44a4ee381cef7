namespace NwbcConstants
{
    /// <summary>
    /// Names used in the registry keys that installed components share.
    /// </summary>
    public static class SharedRegistryConstants
    {
        /// <summary>
        /// Name of the registry value that holds a component's version.
        /// </summary>
        public const string VERSION = "Version";
    }
}
