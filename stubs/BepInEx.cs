// Stand-in for BepInEx 5, the mod loader, a host program that can't run here: the plugin's base class and the
// attributes the plugin carries. Loading the plugin (a GameObject kept across scenes, AddComponent) is the example's part.
using System;

namespace BepInEx
{
    public class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { }
    }
}
