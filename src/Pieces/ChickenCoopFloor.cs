/*
 * Registers a hammer piece cloned from the wood floor, lays flattened straw from the wooden roof
 * on it and adds a heat trigger. Register copies the roof's crafting station and resource list
 * into the recipe, then calls Build, and registers the piece and its icon only when Build
 * succeeds. Build gathers the roof's straw meshes into one mesh in the roof's space, and Flatten
 * lays it onto the floor as a child renderer added to every LOD level. RaiseWalkSurface then lifts
 * the floor collider into the thatch, AddWarmth attaches an inactive heat trigger, and the roof's
 * roof-wear flag is copied.
 */
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace TelvaTia.Pieces
{
    // "Landebex's Chicken Coop Floor" (Landebex_chicken_coop_floor): a two metre floor
    // laid with low thatch. Cloned off Wood Floor, with the straw taken from
    // the Wooden Roof and flattened onto the floor. A heat trigger over the
    // floor is switched by CoopFloorWarmth.
    internal static class ChickenCoopFloor
    {
        private const string PrefabName = "Landebex_chicken_coop_floor";
        private const string BasePrefab = "wood_floor";
        private const string RoofPrefab = "wood_roof";
        private const string Description =
            "A wooden floor laid with low thatch: little legs stand tall on "
            + "it. With a lit floor heater within 10m, eggs on it stay cosy "
            + "enough to hatch. Give Hen Solo and Cluckbacca a proper coop "
            + "floor to keep them comfy. For Renlelia.";

        /// <summary>
        /// Half the floor's two metre width, used for the trigger's x and z extent.
        /// </summary>
        private const float HalfFloor = 1f;

        /// <summary>
        /// The flattened straw spans y 0.081 to 0.131. WalkHeight 0.106 is the middle of that
        /// layer, so the collider top sits halfway through the thatch.
        /// </summary>
        private const float ThatchBase = 0.081f;
        private const float ThatchThickness = 0.05f;
        private const float WalkHeight = 0.106f;
        /// <summary>
        /// Top of the heat trigger, measured from the floor origin.
        /// </summary>
        private const float WarmthHeight = 1f;

        public static void Register()
        {
            // The recipe is the roof's own.
            GameObject wood = PrefabManager.Instance.GetPrefab(BasePrefab);
            GameObject thatchSource = PrefabManager.Instance.GetPrefab(RoofPrefab);
            // Unity's null test on the GameObject means a missing roof prefab yields a null Piece
            // instead of an exception.
            var roof = thatchSource
                ? thatchSource.GetComponent<Piece>()
                : null;
            if (wood == null || roof == null)
            {
                TelvaTiaPlugin.Log.LogWarning(
                    "'" + BasePrefab + "' or '" + RoofPrefab
                    + "' not found; chicken coop floor skipped.");
                return;
            }
            var config = new PieceConfig
            {
                Name = "Landebex's Chicken Coop Floor",
                Description = Description,
                PieceTable = PieceTables.Hammer,
                Category = TelvaTiaPlugin.HammerCategory,
                CraftingStation = roof.m_craftingStation
                    ? roof.m_craftingStation.name
                    : CraftingStations.Workbench,
                Requirements = roof.m_resources
                    .Where(r => r != null && r.m_resItem != null)
                    .Select(r => new RequirementConfig(
                        r.m_resItem.name, r.m_amount, r.m_amountPerLevel, r.m_recover))
                    .ToArray(),
            };
            var floor = new CustomPiece(PrefabName, BasePrefab, config);
            // Build runs before the icon render, so the icon shows the thatch. A failed Build
            // returns before AddPiece.
            if (!Build(floor.PiecePrefab, thatchSource)) return;
            Sprite icon = RenderManager.Instance.Render(
                floor.PiecePrefab, RenderManager.IsometricRotation);
            if (icon != null) floor.Piece.m_icon = icon;
            else TelvaTiaPlugin.Log.LogWarning(
                "Chicken coop floor: icon render failed; using the wood "
                + "floor's icon.");
            PieceManager.Instance.AddPiece(floor);
        }

        // Returns false when the roof's straw isn't where it is expected; the
        // piece is then not registered.
        private static bool Build(GameObject prefab, GameObject roof)
        {
            // The thatch: the roof's straw meshes under "New/high", with the
            // straw's own material.
            var straws = roof.GetComponentsInChildren<MeshFilter>(true)
                .Where(f => f.name.StartsWith("straw")
                    && f.transform.parent != null
                    && f.transform.parent.name == "high"
                    && f.transform.parent.parent != null
                    && f.transform.parent.parent.name == "New")
                .ToList();
            // The material comes from the first straw that has a renderer, and the whole merged
            // thatch uses it.
            var straw = straws
                .Select(s => s.GetComponent<MeshRenderer>())
                .FirstOrDefault(r => r != null)
                ?.sharedMaterial;
            if (straws.Count == 0 || straw == null)
            {
                TelvaTiaPlugin.Log.LogWarning(
                    "Chicken coop floor: the thatch roof's straw wasn't found; skipped.");
                return false;
            }

            var thatch = new Meshes.MeshData();
            foreach (MeshFilter s in straws)
            {
                Meshes.MeshData part = Meshes.MeshData.From(s.sharedMesh);
                if (part == null)
                {
                    TelvaTiaPlugin.Log.LogWarning(
                        "Chicken coop floor: the straw mesh can't be read; skipped.");
                    return false;
                }
                // Composing the roof's world-to-local matrix with each straw's local-to-world
                // matrix puts every straw piece into the roof's root space, where the slope
                // constants below apply.
                Matrix4x4 toSelf = roof.transform.worldToLocalMatrix
                    * s.transform.localToWorldMatrix;
                thatch.Append(part, toSelf);
            }
            Flatten(thatch);

            var thatchObject = new GameObject("thatch");
            thatchObject.transform.SetParent(prefab.transform, false);
            thatchObject.AddComponent<MeshFilter>().sharedMesh = thatch.ToMesh(
                "Landebex_chicken_coop_thatch");
            MeshRenderer thatchRenderer = thatchObject.AddComponent<MeshRenderer>();
            thatchRenderer.sharedMaterial = straw;
            // The thatch renderer joins every LOD level, so it shows wherever the floor does.
            IncludeInLods(prefab, thatchRenderer);

            RaiseWalkSurface(prefab);

            AddWarmth(prefab);

            // Roof wear follows the stock roof.
            var wear = prefab.GetComponent<WearNTear>();
            var thatchWear = roof.GetComponent<WearNTear>();
            // Copied only when both pieces have a WearNTear.
            if (wear != null && thatchWear != null)
                wear.m_noRoofWear = thatchWear.m_noRoofWear;
            return true;
        }

        // The roof's slope, used to lay the straw flat.
        private static readonly Vector3 SlopeCentre = new Vector3(0f, 0.5f, 0f);
        /// <summary>
        /// Two metres forward for every metre down. SlopeNormal is perpendicular to it: 0·0 +
        /// 2·(−1) + 1·2 = 0.
        /// </summary>
        private static readonly Vector3 DownSlope =
            new Vector3(0f, -1f, 2f).normalized;
        private static readonly Vector3 SlopeNormal =
            new Vector3(0f, 2f, 1f).normalized;
        /// <summary>
        /// Half the slope's length: from the centre at y 0.5 to an edge one metre forward and half
        /// a metre down is √(1 + 0.25) = √5/2 ≈ 1.118.
        /// </summary>
        private static readonly float HalfSlope = Mathf.Sqrt(5f) / 2f;

        // Lays the sloped straw flat: the depth across the slope becomes a thin
        // layer from ThatchBase up, the distance along the slope becomes z.
        private static void Flatten(Meshes.MeshData thatch)
        {
            float Depth(Vector3 p) => Vector3.Dot(p - SlopeCentre, SlopeNormal);
            // Depth is the signed distance along SlopeNormal from the slope's centre; deepest and
            // least are its range over all straw vertices.
            var depths = thatch.Positions.Select(Depth).ToList();
            float deepest = depths.Min();
            float least = depths.Max();
            for (int i = 0; i < thatch.Positions.Count; i++)
            {
                Vector3 p = thatch.Positions[i];
                float along = Vector3.Dot(p - SlopeCentre, DownSlope);
                // Within ±HalfSlope, the slope is scaled onto ±1, the floor's two metres. The
                // overhang past that keeps its length. E.g. 0.559 along the slope becomes 0.5 and
                // 1.318 becomes 1.2.
                float tilted = Mathf.Abs(along) <= HalfSlope
                    ? along * (1f / HalfSlope)
                    : Mathf.Sign(along) * (1f + Mathf.Abs(along) - HalfSlope);
                // Depth is squeezed linearly into ThatchThickness above ThatchBase. For example,
                // with depths from −0.02 to 0.03, a vertex at 0.03 ends at 0.131 and one at 0.005
                // at 0.106. The 0.01 lower limit on the range avoids a division by zero when all
                // straw lies in one plane. x is kept, so the thatch keeps its width.
                thatch.Positions[i] = new Vector3(
                    p.x,
                    ThatchBase + (depths[i] - deepest)
                    * ThatchThickness / Mathf.Max(0.01f, least - deepest),
                    tilted);

                Vector3 normal = thatch.Normals[i];
                // Normals are turned into the same frame: their part along SlopeNormal becomes y
                // and their part along DownSlope becomes z, so faces that pointed out of the roof
                // now point up.
                thatch.Normals[i] = new Vector3(normal.x, Vector3.Dot(normal, SlopeNormal),
                    Vector3.Dot(normal, DownSlope)).normalized;
            }
        }

        private static void AddWarmth(GameObject prefab)
        {
            var warmth = new GameObject("warmth")
            {
                layer = LayerMask.NameToLayer("character_trigger"),
            };
            warmth.transform.SetParent(prefab.transform, false);
            var collider = warmth.AddComponent<BoxCollider>();
            collider.isTrigger = true;
            // A centre of (0.081 + 1) / 2 ≈ 0.54 and a height of 0.919 make the box span y 0.081
            // to 1 over the full two by two metre floor.
            collider.center = new Vector3(0f, (ThatchBase + WarmthHeight) / 2f, 0f);
            collider.size = new Vector3(2f * HalfFloor, WarmthHeight - ThatchBase, 2f * HalfFloor);
            warmth.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat;
            // The trigger starts inactive, and the CoopFloorWarmth component added to the root
            // receives it through m_warmth.
            warmth.SetActive(false);
            prefab.AddComponent<CoopFloorWarmth>().m_warmth = warmth;
        }

        // Moves the top of the floor's collider up to the walk height, keeping
        // its bottom where it was.
        private static void RaiseWalkSurface(GameObject prefab)
        {
            // The first box collider named "collider", searching inactive children too, is taken
            // as the walk collider.
            var floor = prefab.GetComponentsInChildren<BoxCollider>(true)
                .FirstOrDefault(b => b.name == "collider");
            if (floor == null)
            {
                TelvaTiaPlugin.Log.LogWarning(
                    "Chicken coop floor: the floor's collider wasn't found; the walk "
                    + "surface stays at plank height.");
                return;
            }
            Transform transform = floor.transform;
            float scaleY = transform.localScale.y;
            // Bottom face of the box in the parent's space: the local position plus the scaled
            // bottom of the box, with rotation not taken into account.
            float bedLocalY = transform.localPosition.y
                + scaleY * (floor.center.y - floor.size.y / 2f);
            Vector3 size = floor.size;
            Vector3 centre = floor.center;
            // The new size and centre put the top at WalkHeight and keep the bottom in place. For
            // example, local y 0, scale 1, centre 0 and size 0.1 give a bottom at −0.05, a new
            // size of 0.156 and a new centre of 0.028, so the box spans −0.05 to 0.106.
            size.y = (WalkHeight - bedLocalY) / scaleY;
            centre.y = ((WalkHeight + bedLocalY) / 2f - transform.localPosition.y) / scaleY;
            floor.size = size;
            floor.center = centre;
        }

        private static void IncludeInLods(GameObject prefab, Renderer renderer)
        {
            var group = prefab.GetComponent<LODGroup>();
            if (group == null) return;
            LOD[] lods = group.GetLODs();
            for (int i = 0; i < lods.Length; i++)
            {
                // Unlike the door's fittings, this renderer is added to every level, and null or
                // destroyed entries are dropped along the way.
                lods[i].renderers = lods[i].renderers
                    .Where(r => r != null)
                    .Concat(new Renderer[] { renderer })
                    .ToArray();
            }
            // SetLODs applies the edited copy, and RecalculateBounds grows the group to take in
            // the thatch.
            group.SetLODs(lods);
            group.RecalculateBounds();
        }
    }
}
