/*
 * Republishes the plugin's version string as a constant under another class.
 */
namespace TelvaTia
{
    internal static class PluginInfo
    {
        /// <summary>
        /// A const built from a const, so it always equals PluginVersion.
        /// </summary>
        public const string Version = TelvaTiaPlugin.PluginVersion;
    }
}
