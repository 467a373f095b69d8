/*
 * Static names used to tag logging output and response metadata; RoyalMGServiceImpl reads the log
 * source and the log name when it builds metadata keys and error text.
 */
namespace DraroTec.ManagementEndpoint
{
    public class Logging
    {
        public static string DRAROTEC_LOG_SOURCE = "";
        public static string DRAROTEC_LOG_LOGNAME = "";

        public static readonly string LOG_DOMAIN_AUTH = "";
        public static readonly string LOG_DOMAIN_CONFIG = "";

        public static readonly string LOG_PLUGINNAME_GENERAL = "";
        public static readonly string LOG_PLUGINNAME_MANAGEMENT_MODULES = "";
        public static readonly string LOG_PLUGINNAME_SECURE_GATEWAY = "";
        public static readonly string LOG_PLUGINNAME_DOCUMENT_STORE = "";
    }
}
