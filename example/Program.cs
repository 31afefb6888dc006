// Stands in for the BepInEx loader at game start: loads every plug-in DLL under the plugins folder
// given as the one argument, registers each plug-in, creates it and calls its Awake, as Unity does.
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;

Paths.PluginPath = Path.GetFullPath(args[0]);
foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
{
    Assembly assembly;
    try { assembly = Assembly.LoadFrom(dll); }
    catch (BadImageFormatException) { continue; }

    foreach (Type type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin))))
    {
        BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
        if (metadata == null) continue;
        var info = new PluginInfo { Location = dll };
        Chainloader.PluginInfos[metadata.GUID] = info;
        info.Instance = (BaseUnityPlugin)Activator.CreateInstance(type);
        type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(info.Instance, null);
    }
}
