/*
 * Holds one process-wide IPluginHelper: GetPluginHelper returns null until SetPluginHelper stores
 * one, and a later set replaces it.
 */
namespace NorveRix
{
    public class PluginHelperFactory
    {

        static IPluginHelper singleton;


        private PluginHelperFactory()
        {
        }

        public static IPluginHelper GetPluginHelper()
        {
            return singleton;
        }

        public static void SetPluginHelper(IPluginHelper pluginHelper)
        {
            singleton = pluginHelper;
        }
    }
}
