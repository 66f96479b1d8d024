namespace FennoLia
{
    public static class MyPluginInfo
    {
        /// <summary>
        /// The GUID and name are both "FennoLia".
        /// </summary>
        public const string PLUGIN_GUID = "FennoLia";
        public const string PLUGIN_NAME = "FennoLia";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
