/*
 * Registers a hammer piece, a street light, whose prefab Jotunn builds from the vanilla hanging
 * brazier, and rebuilds that prefab's visuals and physics from other vanilla prefabs. Register
 * looks up every prefab it depends on before it creates anything, assembles the requirements and
 * config, then hands the new prefab to Build; the piece gets an icon and is added only if Build
 * returns true. Build reads every source mesh into MeshData, strips the brazier, then adds the
 * Grausten and Ashwood meshes, the arch, the lantern, the lights, warmth, colliders and LODs.
 * Notch faces cut from the Grausten pillar pass through an out parameter into the Ashwood mesh.
 * The '_enabled' transform is shared state: lights, flare and warmth all go under it so that they
 * switch with the fire.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using TelvaTia.Meshes;
using UnityEngine;

namespace TelvaTia.Pieces
{
    /// <summary>
    /// The Lantern Street Light.
    ///
    /// The vanilla hanging brazier is reshaped into a street light. The frame has a
    /// Grausten pillar, which is the tapered pillar base welded to a section of the regular
    /// pillar base, plus a laid-down extension of that pillar along the arm. It also has
    /// an Ashwood post and beam, and the Ashwood arch under the arm. The Dvergr pole
    /// lantern's lantern hangs at double size beneath the arm's end.
    ///
    /// Grausten is retextured with the shader's triplanar mapping. The pillar's corner
    /// notch faces are moved onto the Ashwood mesh and mapped onto a band of its texture.
    /// The brazier's own Fireplace and '_enabled' object power the lantern, fuelled by
    /// Wisps. The lantern uses the pole lantern's light and flare, and the brazier's warmth
    /// area, grown to 50 m, is centred in the lantern.
    /// </summary>
    internal static class LanternStreetlight
    {
        private const string PrefabName = "Landebex_streetlight_lantern";
        private const string BasePrefab = "piece_brazierceiling01"; // the hanging brazier
        private const string LanternPrefab = "piece_dvergr_lantern_pole"; // the one the lantern's parts come from
        // Source meshes: the Grausten pillar pieces and the Ashwood pole.
        private const string TaperedPrefab = "Piece_grausten_pillarbase_tapered"; // 2m tapered base
        private const string GraustenPrefab = "Piece_grausten_pillarbase_small";
        private const string AshPolePrefab = "ashwood_pole_2m";
        private const string ArchPrefab = "ashwood_arch_big";
        private const string FuelItem = "Wisp";

        // === The Grausten pillar ===
        private const float TaperedHeight = 2f;
        /// <summary>
        /// The tapered base is clipped at this height and the transition section starts here.
        /// WeldEdge treats vertices within 0.0005 m of it as seam vertices, so the seam sits 0.014
        /// m below the 2 m TaperedHeight.
        /// </summary>
        private const float TaperedJoin = 1.986f; // the seam
        /// <summary>
        /// Passed as the triplanar scale; at 0.27 one texture repeat covers about 3.7 m (1 / 0.27).
        /// </summary>
        private const float GraustenTilesPerMetre = 0.27f; // tiles per metre
        /// <summary>
        /// Side faces whose centroid lies within ±15° of a pillar diagonal (45° folded into each
        /// 90° quadrant) count as notch faces. Notches also uses the same ±15° span to spread u
        /// across the Ashwood band.
        /// </summary>
        private const float NotchHalfAngle = 15f;
        // The notch faces are mapped onto a band of the Ashwood's texture.
        private const float AshDarkBandStart = 0.5f; // texture-space start of the band
        private const float AshDarkBandWidth = 0.45f; // its width across the notch
        /// <summary>
        /// A vertex 4 m up gets v = 2.
        /// </summary>
        private const float AshGrainPerMetre = 0.5f; // v per metre of height
        /// <summary>
        /// Half the pillar's width; the post and beam colliders use twice this, 0.5 m.
        /// </summary>
        private const float GraustenHalf = 0.25f;
        private const float BeamY = 4f; // the beam's height
        /// <summary>
        /// Top of the post collider and of the transition section. With the 2 m TaperedHeight, the
        /// post box is 2.25 m tall and centred at 3.125 m.
        /// </summary>
        private const float PostTop = 4.25f;
        private const float BeamEnd = 1.95f; // the laid-down extension's outer end
        private const float AshPostHeight = 4f; // the pole's own 2 m, doubled
        /// <summary>
        /// The Ashwood beam runs along x from -0.2 to 2, so its length is 2.2 m, and it starts 0.2
        /// m behind the post axis.
        /// </summary>
        private const float AshBeamStart = -0.2f;
        private const float AshBeamEnd = 2f;
        /// <summary>
        /// The arch is scaled 0.9 in x and y and 0.75 in depth. AddArch offsets it by the scaled
        /// centre values below, so that its scaled beam point lands at BeamY.
        /// </summary>
        private const float ArchScale = 0.9f;
        private const float ArchDepthScale = 0.75f;
        private const float ArchPostCentreX = -0.0085f;
        private const float ArchBeamCentreY = 2.009f;
        /// <summary>
        /// The lantern mesh, light and flare positions and the lantern bounds are all doubled by
        /// this factor.
        /// </summary>
        private const float LanternScale = 2f;
        private const float LanternInset = 0.03f;
        private const float PanelHalfWidth = 0.104f;
        private const float EndBevel = 0.023f;
        /// <summary>
        /// The lantern hangs this far in from the extension's end: 1.95 - 0.127 = 1.823 m along x.
        /// </summary>
        private const float LanternSetback = 0.127f;
        /// <summary>
        /// Used as the warmth SphereCollider's radius. The copied Point Light gets the range and
        /// intensity below.
        /// </summary>
        private const float WarmthRadius = 50f;
        private const float LightRange = 60f;
        private const float LightIntensity = 1.5f;
        private const float LightSwitchOffDistance = 80f; // LightLod switch-off distance, m

        /// <summary>
        /// Every lookup is null-checked before the CustomPiece is created, so a missing vanilla
        /// prefab logs once and registers nothing.
        /// </summary>
        public static void Register()
        {
            var prefab = PrefabManager.Instance.GetPrefab(BasePrefab);
            var pole = PrefabManager.Instance.GetPrefab(LanternPrefab);
            var polePiece = pole != null ? pole.GetComponent<Piece>() : null;
            var fuelItem = PrefabManager.Instance.GetPrefab(FuelItem);
            // Keyed by prefab name. Build indexes this dictionary with the same constants, so the
            // keys and those lookups must stay in step.
            var sources = new[] { TaperedPrefab, GraustenPrefab, AshPolePrefab, ArchPrefab }
                .ToDictionary(n => n, n => PrefabManager.Instance.GetPrefab(n));
            // The pole lantern itself is tested through its Piece, because its resources and
            // crafting station are read below.
            if (prefab == null || polePiece == null || fuelItem == null
                || sources.Values.Any(p => p == null))
            {
                TelvaTiaPlugin.Log.LogWarning(
                    "Lantern street light: a vanilla prefab it's built from wasn't found; skipped.");
                return;
            }

            // The pole lantern's own requirements, plus Grausten and Blackwood.
            var requirements = polePiece.m_resources
                .Where(r => r != null && r.m_resItem != null)
                .Select(r => new RequirementConfig(r.m_resItem.name, r.m_amount, r.m_amountPerLevel, r.m_recover))
                .Concat(new[]
                {
                    new RequirementConfig("Grausten", 6, 0, true),
                    new RequirementConfig("Blackwood", 4, 0, true)
                })
                .ToArray();

            var config = new PieceConfig
            {
                Name = "Landebex's Dvergr Street Light",
                Description = "A Dvergr lantern hung from a Grausten and Ashwood post. Burns wisps, and shrugs off any weather.",
                PieceTable = PieceTables.Hammer,
                Category = TelvaTiaPlugin.HammerCategory,
                // The pole lantern's own crafting station.
                CraftingStation = polePiece.m_craftingStation ? polePiece.m_craftingStation.name : string.Empty,
                Requirements = requirements
            };

            // Build reshapes custom.PiecePrefab in place. If it returns false, the piece is never
            // given to PieceManager.
            var custom = new CustomPiece(PrefabName, BasePrefab, config);
            if (!Build(custom.PiecePrefab, pole, fuelItem.GetComponent<ItemDrop>(), sources))
                return;

            // Rendered only after Build, so the icon shows the rebuilt street light rather than
            // the brazier.
            var icon = RenderManager.Instance.Render(custom.PiecePrefab, RenderManager.IsometricRotation);
            if (icon != null)
                custom.Piece.m_icon = icon;
            else
                TelvaTiaPlugin.Log.LogWarning("Lantern street light: icon render failed; using the hanging brazier's icon.");
            PieceManager.Instance.AddPiece(custom);
        }

        /// <summary>
        /// Reshapes the brazier into the street light. It builds the Grausten pillar and
        /// its extension, the Ashwood post and beam, and the Ashwood arch. The brazier's
        /// own body supplies the lit lantern and its Wisp fire. Returns false (and logs)
        /// if an expected source is absent.
        /// </summary>
        private static bool Build(GameObject prefab, GameObject lanternPrefab, ItemDrop fuel,
            Dictionary<string, GameObject> sources)
        {
            // Both are looked up before anything is changed, so this failure leaves the prefab
            // untouched. fuel is null if the Wisp prefab has no ItemDrop.
            var fireplace = prefab.GetComponent<Fireplace>();
            var lit = prefab.transform.Find("_enabled");
            if (fireplace == null || lit == null || fuel == null)
            {
                TelvaTiaPlugin.Log.LogWarning(
                    "Lantern street light: the brazier's Fireplace or its '_enabled' object wasn't found; skipped.");
                return false;
            }

            // The tapered pillar's material is discarded; the whole Grausten mesh uses the small
            // pillar's material.
            var tapered = Source(sources[TaperedPrefab], "new/default_high", out _);
            var pillar = Source(sources[GraustenPrefab], "new/default_high", out var pillarMaterial);
            var pole = Source(sources[AshPolePrefab], "New/default", out var poleMaterial);
            var lantern = Source(lanternPrefab, "New/default", out var lanternMaterial);
            // All four meshes are read before StripBrazier runs, so a missing or unreadable mesh
            // returns false with the prefab still intact.
            if (tapered == null || pillar == null || pole == null || lantern == null)
            {
                TelvaTiaPlugin.Log.LogWarning(
                    "Lantern street light: a source mesh is missing or unreadable; skipped.");
                return false;
            }

            // Must run before any mesh, lantern or collider is added. It destroys every direct
            // child except '_enabled' and 'PlayerBase', so anything added first would be deleted.
            StripBrazier(prefab, lit, fireplace, fuel);

            // The initializer is evaluated in order, so BuildGrausten fills notches before
            // BuildAshwood's mesh appends them. The notch faces take the Ashwood material because
            // Notches maps their UVs into that texture.
            var renderers = new List<Renderer>
            {
                AddMesh(prefab.transform, "frame_grausten",
                    BuildGrausten(tapered, pillar, out var notches), Triplanar(pillarMaterial)),
                AddMesh(prefab.transform, "frame_ashwood",
                    BuildAshwood(pole).Append(notches, Matrix4x4.identity), poleMaterial)
            };
            AddArch(prefab.transform, sources[ArchPrefab]);
            // A null result returns false, but by then the brazier has already been stripped and
            // the frame added.
            var glass = AddLantern(prefab, lit, lanternPrefab, lantern, lanternMaterial, out var lanternBounds);
            if (glass == null)
                return false;
            renderers.Add(glass);
            // Warmth is centred on the lantern body and parented under '_enabled', so it exists
            // only while the fire is lit.
            AddWarmth(lit, lanternBounds.center);
            AddFrameColliders(prefab.transform, lanternBounds);
            SetLods(prefab, renderers);

            // Placement rules and place effect come from the tapered pillar, so the street light
            // is placed the way that pillar is, not the way the ceiling brazier is.
            var piece = prefab.GetComponent<Piece>();
            var taperedPiece = sources[TaperedPrefab].GetComponent<Piece>();
            CopyPlacementRules(piece, taperedPiece);
            piece.m_placeEffect = taperedPiece.m_placeEffect;

            var taperedWear = sources[TaperedPrefab].GetComponent<WearNTear>();
            var wear = prefab.GetComponent<WearNTear>();
            if (wear != null)
            {
                // The brazier's stage objects and fragment roots are cleared from WearNTear, so
                // none of them are kept for the rebuilt frame.
                wear.m_materialType = WearNTear.MaterialType.Wood;
                wear.m_new = null;
                wear.m_worn = null;
                wear.m_broken = null;
                wear.m_fragmentRoots = null;
                if (taperedWear != null)
                {
                    // If the tapered pillar has no WearNTear, the brazier's own hit and destroyed
                    // effects remain.
                    wear.m_hitEffect = taperedWear.m_hitEffect;
                    wear.m_destroyedEffect = taperedWear.m_destroyedEffect;
                }
            }
            return true;
        }

        /// <summary>
        /// Prunes the brazier down to its emptied '_enabled' object and its PlayerBase.
        /// It then points the Fireplace at the new fuel.
        /// </summary>
        private static void StripBrazier(GameObject prefab, Transform lit, Fireplace fireplace, ItemDrop fuel)
        {
            // ToList takes a snapshot first, because DestroyImmediate removes children from the
            // list being enumerated. Children are kept by identity ('_enabled') or by name
            // ('PlayerBase').
            foreach (var child in prefab.transform.Cast<Transform>().ToList())
            {
                if (child != lit && child.name != "PlayerBase")
                    UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
            // '_enabled' is emptied too; the light, flare and warmth are added back under it
            // later.
            foreach (var child in lit.Cast<Transform>().ToList())
                UnityEngine.Object.DestroyImmediate(child.gameObject);
            // Zeroing the position lets prefab-space positions, such as the lantern centre, be
            // used directly as local positions under '_enabled', provided it carries no rotation
            // or scale.
            lit.localPosition = Vector3.zero;
            // The brazier had an '_enabled_high' child (AddWarmth reads one from the vanilla
            // prefab), and the loop above destroyed it here, so the Fireplace's enabled-object
            // references are cleared. The fuel item becomes Wisp.
            fireplace.m_enabledObjectHigh = null;
            fireplace.m_enabledObjectLow = null;
            fireplace.m_disableCoverCheck = true;
            fireplace.m_smokeSpawner = null;
            fireplace.m_fuelItem = fuel;
        }

        /// <summary>
        /// Builds the Grausten frame in two parts. Below the seam is the clipped tapered base,
        /// minus its notch faces. Above it, a 2.264 m section of the small pillar sits at 1.986 m,
        /// reaching 1.986 + 2.264 = 4.25 m (PostTop). A laid-down 2.2 m section forms the arm.
        /// </summary>
        private static MeshData BuildGrausten(MeshData tapered, MeshData pillar,
            out MeshData notches)
        {
            // The extension is clipped with the negated normal and offset of this clip, so the
            // post and the arm each keep one side of the same diagonal plane and meet in a mitre.
            var transition = new MeshData()
                .Append(pillar.ResizeAlongY(2.264f, true, false, true, true, 0.05f),
                    Matrix4x4.Translate(new Vector3(0f, TaperedJoin, 0f)))
                .Clip(new Vector3(1f, 1f, 0f), 4f);
            // The weld runs both ways. First the tapered base's seam vertices snap onto the
            // transition's edges, then the transition's snap onto the already moved base, so both
            // rings share positions and normals.
            var completedTapered = WeldEdge(tapered.Clip(Vector3.up, TaperedJoin), transition, TaperedJoin);
            transition = WeldEdge(transition, completedTapered, TaperedJoin);
            // A +90° turn about z points the pillar's +y along -x. Placed at x = 1.95 at 4 m
            // height, the 2.2 m section runs back to 1.95 - 2.2 = -0.25, which is -GraustenHalf,
            // the post's far face.
            var transfer = Matrix4x4.TRS(new Vector3(BeamEnd, BeamY, 0f),
                Quaternion.Euler(0f, 0f, 90f), Vector3.one);
            var extension = new MeshData()
                .Append(pillar.ResizeAlongY(2.2f, true, true, true, true, 0.05f), transfer)
                .Clip(new Vector3(-1f, -1f, 0f), -4f);
            // Only the tapered base gives up notch faces; the transition and the extension keep
            // all of theirs.
            notches = Notches(completedTapered, true);
            return new MeshData().Append(Notches(completedTapered, false), Matrix4x4.identity)
                .Append(transition, Matrix4x4.identity)
                .Append(extension, Matrix4x4.identity);
        }

        /// <summary>
        /// Mutates moving in place and returns it. Target edges are collected per triangle, keeping
        /// only those with both ends within 0.0005 m of y and a non-zero length. Each seam vertex
        /// of moving is then projected onto the closest such edge whose flattened normal agrees
        /// with its own (dot ≥ 0.8, about 37°). A match takes y exactly and the normal interpolated
        /// along the edge.
        /// </summary>
        private static MeshData WeldEdge(MeshData moving, MeshData target, float y)
        {
            bool OnEdge(Vector3 v) => Mathf.Abs(v.y - y) < 0.0005f;
            var pairs = new List<int>();
            for (var t = 0; t < target.Triangles.Count; t += 3)
                for (var i = 0; i < 3; i++)
                {
                    var a = target.Triangles[t + i];
                    var b = target.Triangles[t + (i + 1) % 3];
                    if (OnEdge(target.Positions[a]) && OnEdge(target.Positions[b])
                        && (target.Positions[a] - target.Positions[b]).sqrMagnitude > 1e-8f)
                    {
                        pairs.Add(a);
                        pairs.Add(b);
                    }
                }
            // With no target edge at this height, moving is returned unchanged.
            if (pairs.Count == 0)
            {
                TelvaTiaPlugin.Log.LogWarning(
                    "Lantern street light: no edge found to weld the tapered pillar to.");
                return moving;
            }

            var welded = 0;
            for (var movingIndex = 0; movingIndex < moving.Positions.Count; movingIndex++)
            {
                var p = moving.Positions[movingIndex];
                if (!OnEdge(p))
                    continue;
                var normal = Flat(moving.Normals[movingIndex]);
                // Starting best at 1e-4 squared distance means only edges within 0.01 m of the
                // vertex can win.
                var best = 1e-4f;
                var index = -1;
                var bestPoint = p;
                var bestNormal = moving.Normals[movingIndex];
                for (var i = 0; i < pairs.Count; i += 2)
                {
                    var a = pairs[i]; var b = pairs[i + 1];
                    // Flat drops y and normalizes. A vertical normal flattens to zero, its dot is
                    // 0, and that edge or vertex never matches.
                    var pairNormal = Flat(target.Normals[a] + target.Normals[b]);
                    if (Vector3.Dot(normal, pairNormal) < 0.8f)
                        continue;
                    var start = target.Positions[a]; var end = target.Positions[b];
                    var along = end - start;
                    // The projection parameter is clamped to 0–1, so a vertex past either end
                    // snaps to that endpoint.
                    var t = Mathf.Clamp01(Vector3.Dot(p - start, along) / along.sqrMagnitude);
                    var candidate = start + along * t;
                    var distance = (candidate - p).sqrMagnitude;
                    if (distance < best)
                    {
                        best = distance; bestPoint = candidate;
                        bestNormal = Vector3.Lerp(target.Normals[a], target.Normals[b], t).normalized;
                        index = i;
                    }
                }
                if (index < 0)
                    continue;
                moving.Positions[movingIndex] = new Vector3(bestPoint.x, y, bestPoint.z);
                moving.Normals[movingIndex] = bestNormal;
                welded++;
            }
            TelvaTiaPlugin.Log.LogDebug(
                $"Lantern street light: welded {welded} edge vertices at {y} m.");
            return moving;

            Vector3 Flat(Vector3 v)
            {
                return new Vector3(v.x, 0f, v.z).normalized;
            }
        }

        /// <summary>
        /// Splits the pillar into its notch faces and the rest. Notch faces are the flat
        /// wall faces (normal mostly horizontal) whose area-weighted centroid lies within
        /// 15 degrees of one of the pillar's diagonals. When the notch faces are taken,
        /// their UVs are mapped onto the Ashwood texture's band. U runs across the notch,
        /// and v follows the height.
        /// </summary>
        private static MeshData Notches(MeshData pillar, bool inNotch)
        {
            // FlatFaces gives one group id per triangle. Per group, the loop sums triangle areas
            // and area-weighted centres, so centre divided by area is the group's centroid.
            var faces = pillar.FlatFaces(0.999f);
            var centre = new Dictionary<int, Vector3>();
            var area = new Dictionary<int, float>();
            var side = new Dictionary<int, bool>();
            for (var t = 0; t < faces.Length; t++)
            {
                var a = pillar.Positions[pillar.Triangles[3 * t]];
                var b = pillar.Positions[pillar.Triangles[3 * t + 1]];
                var c = pillar.Positions[pillar.Triangles[3 * t + 2]];
                var cross = Vector3.Cross(b - a, c - a);
                var da = cross.magnitude * 0.5f;
                var g = faces[t];
                centre[g] = (centre.TryGetValue(g, out var cv) ? cv : Vector3.zero) + (a + b + c) / 3f * da;
                area[g] = (area.TryGetValue(g, out var av) ? av : 0f) + da;
                // A group counts as a wall when |normal.y| ≤ 0.7, a normal within about 44° of
                // horizontal. Every triangle overwrites the flag, so the group's last triangle
                // decides it.
                side[g] = Mathf.Abs(cross.normalized.y) <= 0.7f;
            }
            var notchFaces = new HashSet<int>();
            foreach (var g in area.Keys)
            {
                if (!side[g] || area[g] <= 0f)
                    continue;
                var centroid = centre[g] / area[g];
                // Folding atan2 into 0–90° and subtracting 45 measures the distance from the
                // nearest diagonal. A centroid at (0.2, y, 0.2) gives 45 - 45 = 0 and is a notch;
                // one at (0.3, y, 0) gives -45 and is not.
                var angle = Mathf.Repeat(Mathf.Atan2(centroid.z, centroid.x) * Mathf.Rad2Deg, 90f) - 45f;
                if (Mathf.Abs(angle) <= NotchHalfAngle)
                    notchFaces.Add(g);
            }
            var triangle = 0;
            // The triangle counter indexes faces, so this depends on the predicate being called
            // once per triangle, in triangle order, on a fresh pass.
            var notches = pillar.Where((p, n) => notchFaces.Contains(faces[triangle++]) == inNotch);
            if (!inNotch)
                return notches;
            for (var i = 0; i < notches.Positions.Count; i++)
            {
                var p = notches.Positions[i];
                var angle = Mathf.Repeat(Mathf.Atan2(p.z, p.x) * Mathf.Rad2Deg, 90f) - 45f;
                var t = Mathf.Clamp01((angle + NotchHalfAngle) / (2f * NotchHalfAngle));
                // Angle -15° gives t = 0 and u = 0.5; angle +15° gives t = 1 and u = 0.5 + 0.45 =
                // 0.95. A vertex 2 m up gets v = 1.
                notches.Uvs[i] = new Vector2(AshDarkBandStart + t * AshDarkBandWidth, p.y * AshGrainPerMetre);
            }
            return notches;
        }

        /// <summary>
        /// Works on a renamed copy, so the Grausten material used by other pieces keeps its own
        /// settings.
        /// </summary>
        private static Material Triplanar(Material material)
        {
            var copy = new Material(material) { name = material.name + "_landebex_triplanar" };
            copy.SetFloat("_TriplanarMap", 1f);
            copy.SetFloat("_TriplanarScale", GraustenTilesPerMetre);
            copy.SetFloat("_TriplanarLocalPos", 1f);
            return copy;
        }

        /// <summary>
        /// The post stands 4 m from the origin. The -90° turn about z points the beam's +y along
        /// +x; placed at x = -0.2 and 4 m height, the 2.2 m beam ends at x = 2.0.
        /// </summary>
        private static MeshData BuildAshwood(MeshData pole)
        {
            var post = pole.ResizeAlongY(AshPostHeight, false, true, true, false, 0.05f);
            var beam = pole.ResizeAlongY(AshBeamEnd - AshBeamStart, false, true, true, false, 0.05f);
            var transfer = Matrix4x4.TRS(new Vector3(AshBeamStart, BeamY, 0f),
                Quaternion.Euler(0f, 0f, -90f), Vector3.one);
            return new MeshData().Append(post, Matrix4x4.identity)
                .Append(beam, transfer);
        }

        /// <summary>
        /// With the values above, the holder sits at x = 0.0085 × 0.9 = 0.00765 and y = 4 - 2.009 ×
        /// 0.9 = 2.1919. Only the arch's visual child 'New' is copied.
        /// </summary>
        private static void AddArch(Transform parent, GameObject archPrefab)
        {
            var source = archPrefab.transform.Find("New");
            if (source == null)
            {
                TelvaTiaPlugin.Log.LogWarning(
                    "Lantern street light: the Ashwood Arch's visual wasn't found; built without it.");
                return;
            }
            var holder = new GameObject("arch").transform;
            holder.SetParent(parent, false);
            holder.localPosition = new Vector3(-ArchPostCentreX * ArchScale, BeamY - ArchBeamCentreY * ArchScale, 0f);
            holder.localScale = new Vector3(ArchScale, ArchScale, ArchDepthScale);
            var instance = UnityEngine.Object.Instantiate(source.gameObject, holder, false);
            // Renaming removes Unity's '(Clone)' suffix from the copy.
            instance.name = "New";
        }

        private static MeshRenderer AddLantern(GameObject prefab, Transform lit, GameObject lanternPrefab,
            MeshData source, Material litMaterial, out Bounds lanternBounds)
        {
            lanternBounds = default;
            // The lantern's islands start at least 0.27 m out along z and 1.1 m up.
            var frame = source.KeepIslands(b => b.min.z >= 0.27f && b.min.y >= 1.1f, out var candidates);
            if (candidates.Count == 0)
            {
                TelvaTiaPlugin.Log.LogWarning(
                    "Lantern street light: couldn't find the lantern in the Dvergr pole lantern's mesh; skipped.");
                return null;
            }
            // The highest island sets the hanging point. The body bounds merge every candidate
            // topping out below 1.46 m; Aggregate has no seed, so at least one such island must
            // exist.
            var top = candidates.OrderByDescending(b => b.max.y).First();
            var body = candidates.Where(b => b.max.y < 1.46f).Aggregate((a, b) => { a.Encapsulate(b); return a; });
            // topCentre is already doubled, so after the holder's ×2 scale the top island's
            // top-centre lands exactly on the anchor (1.823, 3.78, 0).
            var anchor = new Vector3(BeamEnd - LanternSetback, 3.78f, 0f);
            var topCentre = new Vector3(top.center.x, top.max.y, top.center.z) * LanternScale;
            var holder = new GameObject("lantern");
            holder.transform.SetParent(prefab.transform, false);
            holder.transform.localPosition = anchor - topCentre;
            holder.transform.localScale = Vector3.one * LanternScale;
            holder.AddComponent<MeshFilter>().sharedMesh = frame.ToMesh("landebex_streetlight_lantern");
            var renderer = holder.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = litMaterial;
            var localLanternCenter = body.center * LanternScale;
            // Built in the prefab's space (holder position plus the doubled body centre), assuming
            // the holder is unrotated. AddWarmth and the lantern collider use these bounds.
            lanternBounds = new Bounds(holder.transform.localPosition + localLanternCenter, body.size * LanternScale);
            // Light and flare go under '_enabled' rather than the holder, so they switch with the
            // fire and are not scaled ×2. A missing part is skipped with a warning.
            foreach (var name in new[] { "Point Light", "flare" })
            {
                var part = lanternPrefab.transform.Find("New/" + name);
                if (part == null)
                {
                    TelvaTiaPlugin.Log.LogWarning(
                        "Lantern street light: the Dvergr lantern's '" + name + "' wasn't found.");
                    continue;
                }
                var instance = UnityEngine.Object.Instantiate(part.gameObject, lit, false);
                instance.name = name;
                instance.transform.localPosition = holder.transform.localPosition + localLanternCenter;
                instance.transform.localRotation = Quaternion.identity;
                var light = instance.GetComponent<Light>();
                if (light != null)
                {
                    light.range = LightRange;
                    light.intensity = LightIntensity;
                }
                var lod = instance.GetComponent<LightLod>();
                if (lod != null)
                    lod.m_lightDistance = LightSwitchOffDistance;
            }
            // The unlit copy turns the emission keyword off and blackens the emission colour; the
            // lit glass keeps the pole lantern's own material.
            var offMaterial = new Material(litMaterial)
            {
                name = litMaterial.name + "_landebex_off"
            };
            offMaterial.DisableKeyword("_EMISSION");
            offMaterial.SetColor("_EmissionColor", Color.black);
            // Swaps the glass between the lit and unlit materials with the fire.
            var glass = prefab.AddComponent<LanternGlass>();
            glass.m_litWhileActive = lit.gameObject; // cascades inactive with the fire going out
            glass.m_renderer = renderer;
            glass.m_lit = litMaterial;
            glass.m_unlit = offMaterial;
            return renderer;
        }

        /// <summary>
        /// The brazier's own warmth area, centred in the lantern, with its trigger
        /// sphere grown to 50 m.
        /// </summary>
        private static void AddWarmth(Transform lit, Vector3 centre)
        {
            // Read from the vanilla brazier by name, because StripBrazier destroyed this prefab's
            // '_enabled_high'.
            var source = PrefabManager.Instance.GetPrefab(BasePrefab).transform
                .Find("_enabled_high/FireWarmth");
            if (source == null)
            {
                TelvaTiaPlugin.Log.LogWarning(
                    "Lantern street light: the hanging brazier's warmth area wasn't found; built without warmth.");
                return;
            }
            var instance = UnityEngine.Object.Instantiate(source.gameObject, lit, false);
            instance.name = "FireWarmth";
            instance.transform.localPosition = centre;
            // Scale is reset to one so the 50 m radius is not multiplied by the source's scale.
            instance.transform.localScale = Vector3.one;
            var collider = instance.GetComponent<SphereCollider>();
            if (collider != null)
                collider.radius = WarmthRadius;
        }

        /// <summary>
        /// Box colliders for the pillar base, the post, the beam and the lantern.
        /// </summary>
        private static void AddFrameColliders(Transform parent, Bounds lantern)
        {
            // The beam box, centred at 0.85 m and 2.2 m long, spans -0.25 to 1.95 m, the same span
            // as the Grausten extension. The lantern box uses the body bounds from AddLantern.
            var pillarWidth = GraustenHalf * 2f;
            // The base box spans 0–2 m, the tapered height.
            AddCollider(parent, "collider_base", new Vector3(0f, TaperedHeight / 2f, 0f),
                new Vector3(0.8f, TaperedHeight, 0.8f));
            AddCollider(parent, "collider_post", new Vector3(0f, (TaperedHeight + PostTop) / 2f, 0f),
                new Vector3(pillarWidth, PostTop - TaperedHeight, pillarWidth));
            AddCollider(parent, "collider_beam", new Vector3(0.85f, BeamY, 0f),
                new Vector3(2.2f, pillarWidth, pillarWidth));
            AddCollider(parent, "collider_lantern", lantern.center, lantern.size);
        }

        private static void AddCollider(Transform parent, string name, Vector3 centre, Vector3 size)
        {
            // Each collider object takes the root's layer.
            var holder = new GameObject(name) { layer = parent.gameObject.layer };
            holder.transform.SetParent(parent, false);
            holder.transform.localPosition = centre;
            var collider = holder.AddComponent<BoxCollider>();
            collider.size = size;
        }

        /// <summary>
        /// The mesh is named by prefixing the holder's name, so the Grausten and Ashwood meshes get
        /// distinct names.
        /// </summary>
        private static MeshRenderer AddMesh(Transform parent, string name, MeshData data,
            Material material)
        {
            var holder = new GameObject(name);
            holder.transform.SetParent(parent, false);
            var filter = holder.AddComponent<MeshFilter>();
            filter.sharedMesh = data.ToMesh("landebex_streetlight_lantern_" + name);
            var renderer = holder.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            return renderer;
        }

        /// <summary>
        /// Every LOD level is replaced with one level holding only the renderers passed in. That
        /// level reuses the last old level's cull height, or 0.02 if there were none. The bounds
        /// are recalculated for the new meshes.
        /// </summary>
        private static void SetLods(GameObject prefab, List<Renderer> renderers)
        {
            var group = prefab.GetComponent<LODGroup>();
            if (group == null)
                return;
            var lods = group.GetLODs();
            var cullHeight = lods.Length > 0 ? lods[lods.Length - 1].screenRelativeTransitionHeight : 0.02f;
            group.SetLODs(new[] { new LOD(cullHeight, renderers.ToArray()) });
            group.RecalculateBounds();
        }

        /// <summary>
        /// Copies twelve placement flags, leaving the piece's other fields as they are.
        /// </summary>
        private static void CopyPlacementRules(Piece piece, Piece from)
        {
            piece.m_groundPiece = from.m_groundPiece;
            piece.m_allowAltGroundPlacement = from.m_allowAltGroundPlacement;
            piece.m_groundOnly = from.m_groundOnly;
            piece.m_noInWater = from.m_noInWater;
            piece.m_notOnWood = from.m_notOnWood;
            piece.m_notOnTiltingSurface = from.m_notOnTiltingSurface;
            piece.m_inCeilingOnly = from.m_inCeilingOnly;
            piece.m_notOnFloor = from.m_notOnFloor;
            piece.m_noClipping = from.m_noClipping;
            piece.m_clipGround = from.m_clipGround;
            piece.m_clipEverything = from.m_clipEverything;
            piece.m_mustBeAboveConnected = from.m_mustBeAboveConnected;
        }


        /// <summary>
        /// Returns null when the path has no MeshFilter or MeshRenderer, with material left null.
        /// If the mesh can't be read, it still returns null but sets material; Build treats either
        /// null as failure.
        /// </summary>
        private static MeshData Source(GameObject prefab, string path, out Material material)
        {
            material = null;
            var found = prefab.transform.Find(path);
            var filter = found ? found.GetComponent<MeshFilter>() : null;
            var renderer = found ? found.GetComponent<MeshRenderer>() : null;
            if (filter == null || renderer == null)
            {
                TelvaTiaPlugin.Log.LogWarning(
                    $"Lantern street light: '{prefab.name}/{path}' has no mesh.");
                return null;
            }
            var data = MeshData.From(filter.sharedMesh);
            if (data == null)
                TelvaTiaPlugin.Log.LogWarning(
                    $"Lantern street light: '{prefab.name}/{path}' mesh is unreadable.");
            material = renderer.sharedMaterial;
            return data;
        }
    }
}
