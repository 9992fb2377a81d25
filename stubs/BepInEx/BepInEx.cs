// Stand-in for BepInEx (plugin base, logging, configuration); a small working replacement.
namespace BepInEx
{
    public class BepInPlugin : System.Attribute { public BepInPlugin(string GUID, string Name, string Version) { } }
    public class BaseUnityPlugin : UnityEngine.MonoBehaviour { }
}
namespace BepInEx.Logging
{
    public class ManualLogSource { }
}
namespace BepInEx.Bootstrap
{
    public static class Chainloader { }
}
namespace BepInEx.Configuration
{
    public class ConfigFile { }
    public abstract class ConfigEntryBase { }
    public class ConfigEntry<T> : ConfigEntryBase { }
    public class ConfigDescription { }
    public abstract class AcceptableValueBase { }
    public class AcceptableValueRange<T> : AcceptableValueBase { }
}
