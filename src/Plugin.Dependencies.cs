using BepInEx;

namespace DungeonSizeLimiter
{
    /// <summary>
    /// Every dependency is soft, so this plugin loads even when none of those mods are installed.
    /// They only make BepInEx load those mods first when they are present, which lets the dynamic
    /// patches find their types.
    /// </summary>
    [BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("CrackedTerminal", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("polic72.LCR2", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("mborsh.WiderShipMod", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("MelanieMelicious.2StoryShip", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("TestAccount666.ShipWindows", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("WhiteSpike.InteractiveTerminalAPI", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.atomic.magnetmoved", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Hibyhii.RandomInteriors", BepInDependency.DependencyFlags.SoftDependency)]
    public partial class Plugin : BaseUnityPlugin
    {
    }
}
