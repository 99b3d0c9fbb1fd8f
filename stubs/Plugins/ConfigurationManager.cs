// Stand-in for the configuration manager plug-in: its settings window is open while DisplayingWindow is set.
using BepInEx;

namespace ConfigurationManager
{
    [BepInPlugin("com.bepis.bepinex.configurationmanager", "Configuration Manager", "18.0")]
    public class ConfigurationManager : BaseUnityPlugin
    {
        public bool DisplayingWindow { get; set; }
    }
}
