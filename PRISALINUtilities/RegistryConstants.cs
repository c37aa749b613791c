/*
 * Shared names of the registry values that hold connection settings, read and written through
 * RegistryUtil.
 */
namespace PRISALIN.Utilities
{
    public class RegistryConstants
    {
        public RegistryConstants()
        {
        }

        public static string OCULARIS_PATH = "Ocularis";
        public static string NETC_USER = "NetCUser";
        public static string NETC_PASS = "NetCPass";
        public static string NETC_PORT = "NetCPort";
    }
}
