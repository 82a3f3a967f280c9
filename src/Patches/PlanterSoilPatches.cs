using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using TelvaTia.Pieces;
using UnityEngine;

namespace TelvaTia.Patches;

/// <summary>
///     Makes planter pieces grow things the way cultivated ground does: a plant over a planter's soil is treated as
///     standing on cultivated ground.
///     <list type="bullet">
///         <item><see cref="HeightmapIsCultivatedPatch" /> - the soil counts as cultivated.</item>
///         <item><see cref="PlantUpdateHealthPatch" /> - any biome, heat and cold are accepted.</item>
///         <item><see cref="PlantHaveRoofPatch" /> - the plant never counts as roofed.</item>
///         <item><see cref="PlantHaveGrowSpacePatch" /> - only vines take up a plant's grow space.</item>
///     </list>
/// </summary>
[HarmonyPatch(typeof(Heightmap), nameof(Heightmap.IsCultivated))]
internal static class HeightmapIsCultivatedPatch
{
    private static void Postfix(Vector3 worldPos, ref bool __result)
    {
        // Only turns a false result true. Ground that is already cultivated is left as it is.
        if (!__result && PlanterSoil.IsOverSoil(worldPos)) __result = true;
    }
}

/// <summary>
///     Lets a planting ghost aim at a planter's soil: a ray test that hits a planter piece is turned into a hit on the
///     terrain under its soil, facing straight up.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.PieceRayTest))]
internal static class PlayerPieceRayTestPatch
{
    private static void Postfix(Player __instance, bool __result, ref Vector3 point, ref Vector3 normal,
        ref Piece piece, ref Heightmap heightmap)
    {
        // Acts only when the ray hit a piece rather than terrain.
        if (!__result || piece == null || heightmap != null) return;
        if (!PlacementGhost.IsPlanting(__instance)) return;
        var planter = piece.GetComponent<PlanterSoil>();
        var camera = GameCamera.instance;
        if (planter == null || camera == null) return;

        var ray = new Ray(camera.transform.position, camera.transform.forward);
        // The soil is tested along the camera's forward ray, together with the original hit point.
        if (!planter.TryHitSoil(ray, point, out var soilPoint)) return;
        var soilHeightmap = Heightmap.FindHeightmap(soilPoint);
        // Without terrain under the soil, the piece hit is kept.
        if (soilHeightmap == null) return;
        point = soilPoint;
        normal = Vector3.up;
        heightmap = soilHeightmap;
        // Clearing the piece makes the hit read as a terrain hit on soilHeightmap, facing up.
        piece = null;
    }
}

/// <summary>
///     Skips a planter's hover highlight while planting, when the camera's remove ray lands on its soil.
/// </summary>
[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Highlight))]
internal static class WearNTearHighlightPatch
{
    private static readonly AccessTools.FieldRef<Player, int> RemoveRayMask =
        AccessTools.FieldRefAccess<Player, int>("m_removeRayMask");

    private static bool Prefix(WearNTear __instance)
    {
        var planter = __instance.GetComponent<PlanterSoil>();
        var player = Player.m_localPlayer;
        var camera = GameCamera.instance;
        if (planter == null || player == null || camera == null ||
            !PlacementGhost.IsPlanting(player)) return true;

        var ray = new Ray(camera.transform.position, camera.transform.forward);
        // Returning false skips the original highlight. The 50 m ray uses the player's remove
        // mask, and the highlight stays when that ray misses or its hit is not on soil.
        return !Physics.Raycast(ray, out var hit, 50f, RemoveRayMask(player)) ||
               !planter.TryHitSoil(ray, hit.point, out _);
    }
}

/// <summary>
///     Re-approves a rejected planting ghost when it stands over planter soil.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
internal static class PlayerUpdatePlacementGhostPatch
{
    private static void Postfix(Player __instance)
    {
        var status = PlacementGhost.Status(__instance);
        // Only a wrong-biome or occupied rejection is overridden. Any other status is left as it
        // is.
        if (status is not (Player.PlacementStatus.WrongBiome or Player.PlacementStatus.Occupied)) return;
        if (!PlacementGhost.IsPlanting(__instance) ||
            !PlanterSoil.IsOverSoil(PlacementGhost.Get(__instance).transform.position)) return;
        // The status and the ghost's valid state are both set, so they agree.
        PlacementGhost.Status(__instance) = Player.PlacementStatus.Valid;
        PlacementGhost.SetValid(__instance, true);
    }
}

/// <summary>
///     A plant over planter soil accepts any biome, heat and cold while its health is updated; its own rules are put
///     back afterwards.
/// </summary>
[HarmonyPatch(typeof(Plant), nameof(Plant.UpdateHealth))]
internal static class PlantUpdateHealthPatch
{
    /// <summary>
    /// Changed stays false when nothing was swapped, and the finalizer then leaves the plant alone.
    /// </summary>
    internal struct SavedRules
    {
        public bool Changed;
        public Heightmap.Biome Biome;
        public bool TolerateHeat;
        public bool TolerateCold;
    }

    private static void Prefix(Plant __instance, out SavedRules __state)
    {
        __state = new SavedRules();
        if (!PlanterSoil.IsOverSoil(__instance.transform.position)) return;
        __state = new SavedRules
        {
            Changed = true, Biome = __instance.m_biome, TolerateHeat = __instance.m_tolerateHeat,
            TolerateCold = __instance.m_tolerateCold
        };
        // -1 sets every bit of the plant's biome value.
        __instance.m_biome = unchecked((Heightmap.Biome)(-1));
        __instance.m_tolerateHeat = true;
        __instance.m_tolerateCold = true;
    }

    /// <summary>
    /// A Harmony finalizer runs even when UpdateHealth throws, so the saved rules always go back.
    /// Returning __exception passes any exception on unchanged.
    /// </summary>
    private static Exception Finalizer(Plant __instance, SavedRules __state, Exception __exception)
    {
        if (__state.Changed && __instance != null)
        {
            __instance.m_biome = __state.Biome;
            __instance.m_tolerateHeat = __state.TolerateHeat;
            __instance.m_tolerateCold = __state.TolerateCold;
        }

        return __exception;
    }
}

[HarmonyPatch(typeof(Plant), "HaveRoof")]
internal static class PlantHaveRoofPatch
{
    /// <summary>
    /// Returning false skips the game's own roof test.
    /// </summary>
    private static bool Prefix(Plant __instance, ref bool __result)
    {
        if (!PlanterSoil.IsOverSoil(__instance.transform.position)) return true;
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(Plant), "HaveGrowSpace")]
internal static class PlantHaveGrowSpacePatch
{
    /// <summary>
    /// This buffer is shared, and colliders past the 64th are not seen.
    /// </summary>
    private static readonly Collider[] Colliders = new Collider[64];
    private static int _spaceMask;

    private static bool Prefix(Plant __instance, ref bool __result)
    {
        var position = __instance.transform.position;
        if (!PlanterSoil.IsOverSoil(position)) return true;

        // 0 marks the mask as not yet built, so it is built once on first use.
        if (_spaceMask == 0)
            _spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
        __result = true;
        // With no vine radius there is always space.
        if (__instance.m_growRadiusVines > 0f)
        {
            var count = Physics.OverlapSphereNonAlloc(position, __instance.m_growRadiusVines, Colliders, _spaceMask);
            for (var i = 0; i < count; i++)
                if (Colliders[i].GetComponentInParent<Vine>() != null)
                {
                    __result = false;
                    break;
                }
        }

        return false;
    }
}

/// <summary>
///     Anything over planter soil doesn't fall.
/// </summary>
[HarmonyPatch(typeof(StaticPhysics), nameof(StaticPhysics.Fall))]
internal static class StaticPhysicsFallPatch
{
    private static bool Prefix(StaticPhysics __instance)
    {
        // Returning false skips the fall entirely over soil.
        return !PlanterSoil.IsOverSoil(__instance.transform.position);
    }
}

/// <summary>
///     Placement-ghost queries for the planting overrides.
/// </summary>
internal static class PlacementGhost
{
    /// <summary>
    /// Matched by prefix with ordinal comparison.
    /// </summary>
    private const string CultivatorTable = "_CultivatorPieceTable";

    private static readonly AccessTools.FieldRef<Player, GameObject> GhostField =
        AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");

    internal static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> Status =
        AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");

    private static readonly Action<Player, bool> SetValidMethod =
        AccessTools.MethodDelegate<Action<Player, bool>>(
            AccessTools.Method(typeof(Player), "SetPlacementGhostValid"));

    internal static GameObject Get(Player player) => GhostField(player);

    /// <summary>
    ///     Whether the ghost is something to plant: a plant, or a cultivator piece that doesn't reshape the terrain.
    /// </summary>
    internal static bool IsPlanting(Player player)
    {
        var ghost = GhostField(player);
        if (ghost == null) return false;
        if (ghost.GetComponent<Plant>() != null) return true;
        // Cultivator pieces that reshape the ground, even through inactive children, do not count
        // as planting.
        if (ghost.GetComponentInChildren<TerrainOp>(true) != null ||
            ghost.GetComponentInChildren<TerrainModifier>(true) != null) return false;
        var buildPieces = BuildPiecesField(player);
        return buildPieces != null && buildPieces.name.StartsWith(CultivatorTable, StringComparison.Ordinal);
    }

    internal static void SetValid(Player player, bool valid) => SetValidMethod(player, valid);

    private static readonly AccessTools.FieldRef<Player, PieceTable> BuildPiecesField =
        AccessTools.FieldRefAccess<Player, PieceTable>("m_buildPieces");
}

/// <summary>
///     Marker component.
/// </summary>
internal sealed class SeeThrough : MonoBehaviour
{
}

[HarmonyPatch(typeof(Player), nameof(Player.FindHoverObject))]
internal static class PlayerFindHoverObjectPatch
{
    private sealed class Nearest : IComparer<RaycastHit>
    {
        public static readonly Nearest Instance = new();

        public int Compare(RaycastHit a, RaycastHit b) => a.distance.CompareTo(b.distance);
    }

    private static int _interactMask;
    private static readonly RaycastHit[] Hits = new RaycastHit[64];

    /// <summary>
    /// When the game's hover lands on a see-through piece, the camera's ray is cast again and the
    /// first hit past such pieces, and past the player, is handed back instead, within reach.
    /// </summary>
    private static void Postfix(Player __instance, ref GameObject hover, ref Character hoverCreature)
    {
        var camera = GameCamera.instance;
        if (hover == null || hover.GetComponentInParent<SeeThrough>() == null || camera == null) return;

        // 0 marks the mask as not yet built, so it is built once on first use.
        if (_interactMask == 0)
            _interactMask = LayerMask.GetMask("item", "piece", "piece_nonsolid", "Default", "static_solid",
                "Default_small", "character", "character_net", "terrain", "vehicle");
        var ray = new Ray(camera.transform.position, camera.transform.forward);
        var count = Physics.RaycastNonAlloc(ray, Hits, 50f, _interactMask);
        Array.Sort(Hits, 0, count, Nearest.Instance);
        hover = null;
        hoverCreature = null;
        for (var i = 0; i < count; i++)
        {
            var collider = Hits[i].collider;
            if (collider == null || collider.GetComponentInParent<SeeThrough>() != null ||
                collider.transform.IsChildOf(__instance.transform)) continue;
            // Only the first hit left counts; beyond reach it hovers nothing, as the game's does.
            if (Vector3.Distance(__instance.m_eye.position, Hits[i].point) < __instance.m_maxInteractDistance)
            {
                hover = collider.gameObject;
                hoverCreature = collider.GetComponentInParent<Character>();
            }

            return;
        }
    }
}
