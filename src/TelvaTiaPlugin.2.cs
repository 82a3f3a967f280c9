using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using TelvaTia.Pieces;
using UnityEngine;

namespace TelvaTia
{
    /// <summary>
    /// Every connected player needs the mod, and the version must match at least as far as the
    /// minor number.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class TelvaTiaPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "galraren.TelvaTia";
        public const string PluginName = "TelvaTia";
        public const string PluginVersion = "1.0.0";

        // Hammer tab the pieces are listed under.
        internal const string HammerCategory = "TelvaTia";
        /// <summary>
        /// Set in Awake from the plugin's own logger; static so the piece classes can log without a
        /// plugin reference.
        /// </summary>
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;

            // The vanilla prefabs the pieces are cloned from aren't loaded yet, so register once they are.
            PrefabManager.OnVanillaPrefabsAvailable += AddPieces;
        }

        private void AddPieces()
        {
            // Unsubscribes first so the piece is registered only once, even if the event is raised
            // again later.
            PrefabManager.OnVanillaPrefabsAvailable -= AddPieces;

            ChimneyFlue.Register();
        }
    }
}
