/*
 * Plugin entry point that stores the logger, applies Harmony patches from every class in this
 * assembly marked with HarmonyPatch, and waits for vanilla prefabs before adding the pieces. Each
 * patch class and each piece registration runs inside its own try/catch, so one failure is logged
 * and the rest still go ahead.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using TelvaTia.Pieces;

namespace TelvaTia
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class TelvaTiaPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID is also used as the Harmony instance id.
        /// </summary>
        public const string PluginGuid = "galraren.TelvaTia";
        public const string PluginName = "TelvaTia";
        public const string PluginVersion = "1.5.0";

        // The hammer's tab for the pieces.
        internal const string HammerCategory = "TelvaTia";

        /// <summary>
        /// Static, so the static piece-registration code can log; it is set first in Awake, before
        /// any patch or registration uses it.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;

            ApplyPatches();

            // Piece prefabs are cloned from vanilla ones, which only exist once they are loaded.
            PrefabManager.OnVanillaPrefabsAvailable += AddPieces;
        }

        private static void ApplyPatches()
        {
            Harmony harmony = new Harmony(PluginGuid);

            foreach (Type type in typeof(TelvaTiaPlugin).Assembly.GetTypes())
            {
                // inherit false counts only the attribute placed on the type itself.
                if (!type.IsDefined(typeof(HarmonyPatch), inherit: false))
                {
                    continue;
                }

                try
                {
                    // Patches one class at a time, so a class that throws is logged and the loop
                    // goes on to the next.
                    harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception ex)
                {
                    Log.LogError($"Couldn't apply {type.Name}: {ex}");
                }
            }
        }

        private void AddPieces()
        {
            // Unsubscribing first makes the pieces register once, even if the event is raised
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddPieces;

            // Each one registers on its own, so a missing or renamed prefab only skips that one.
            Register("chimney flue", ChimneyFlue.Register);
            Register("brazier street light", BrazierStreetlight.Register);
            Register("lantern street light", LanternStreetlight.Register);
            Register("large planter", Planter.RegisterLarge);
            Register("planter", Planter.RegisterSmall);
            Register("chicken coop floor", ChickenCoopFloor.Register);
            Register("floor heater", FloorHeater.Register);
            Register("chicken coop door", ChickenCoopDoor.Register);
            Register("chicken coop wall", ChickenCoopWall.Register);
            Register("wood wall", PlankWall.RegisterWall);
            Register("wood wall half", PlankWall.RegisterHalf);
            Register("wood wall 1x1", PlankWall.Register1x1);
            Register("wood wall 2x3", PlankWall.Register2x3);
            Register("wood wall 1x3", PlankWall.Register1x3);
            Register("triangular wood floor 1x1 (1)", TriangleFloor.Register1);
            Register("triangular wood floor 1x1 (2)", TriangleFloor.Register2);
            Register("bevelled shelf edge", TriangleFloor.RegisterBevelled);
            Register("wall item stand", NubItemStand.RegisterWall);
            Register("floor item stand", NubItemStand.RegisterFloor);
            Register("invisible wall item stand", NubItemStand.RegisterInvisibleWall);
            Register("invisible floor item stand", NubItemStand.RegisterInvisibleFloor);
        }

        /// <summary>
        /// Catches and logs any exception from one registration, naming the piece, so the calls
        /// after it still run.
        /// </summary>
        private static void Register(string piece, Action register)
        {
            try
            {
                register();
            }
            catch (Exception ex)
            {
                Log.LogError($"Couldn't add the {piece}: {ex}");
            }
        }
    }
}
