/*
 * Declares the connection settings that page script can read, each as a string: runtime version,
 * base URLs and host, cockpit title, branding, install directory, log-off URL and system.
 */
namespace com.sap.nw.nwbc.model.api.windowexternal
{
    /// <summary>
    /// Configuration values of the connection for page script.
    /// </summary>
    public interface IJsConfiguration
    {
        string getRuntimeVersion();

        string getBaseUrl();

        string getFullBaseUrl();

        string getFullHost();

        string getCockpitTitle();

        string getBrandingImage();

        string getBrandingUrl();

        string getBusinessLine();

        string getInstallDir();

        string getLogOffUrl();

        string getSystem();
    }
}
