/*
 * BepInEx entry point. On Awake it keeps the logger in a static for other code, binds the config,
 * registers network sync and applies every Harmony patch in the assembly. It then attaches the
 * mod's components to one persistent hidden object.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GladiatorArena
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "ValneBex.GladiatorArena";
        public const string PluginName = "GladiatorArena";
        public const string PluginVersion = "2.1.1";

        internal static ManualLogSource Log { get; private set; }

        private void Awake()
        {
            Log = Logger;

            // Config is bound before patching and before the components are added, so code started
            // by them finds non-null entries.
            GladiatorConfig.Init(Config);
            Game.GladiatorNetworkSync.Register();

            new Harmony(PluginGuid).PatchAll(typeof(Plugin).Assembly);

            var host = new GameObject(PluginName);
            // DontDestroyOnLoad keeps the host across scene loads, and HideAndDontSave keeps it
            // out of the hierarchy and out of saved scenes.
            DontDestroyOnLoad(host);
            host.hideFlags = HideFlags.HideAndDontSave;
            host.AddComponent<UI.GladiatorAnimationEngine>();
            host.AddComponent<UI.GladiatorAudio>();
            host.AddComponent<UI.GladiatorUIManager>();
            host.AddComponent<Game.GladiatorGameManager>();
            host.AddComponent<Game.ArenaRespawnHandler>();

            // Chat command to start a round right away.
            REPOLib.Modules.Commands.RegisterCommand(new DebugCommandHandler.ChatCommand(
                "gladiator", "Start a Gladiator Arena round now (host only)",
                (isConsole, args) => Game.GladiatorGameManager.Instance?.ForceStartRound(),
                null, () => true, false));

            Log.LogInfo(PluginName + " " + PluginVersion + " loaded.");
        }
    }
}
