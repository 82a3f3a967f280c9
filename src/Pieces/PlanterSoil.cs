/*
 * Instance and shared logic for the soil of placed planters. Awake finds this planter's soil
 * collider by name, subscribes ClearSoil to the WearNTear destroyed event and retries the texture
 * copy. A static count of enabled instances lets IsOverSoil skip the physics query when no planter
 * is active. TryHitSoil confirms that a ray meets this planter's soil close to a given point.
 * GetSoilMaterial builds one material that every planter shares, and ApplySoilTexture upgrades it
 * from a plain colour to the terrain slice once the terrain arrays can be found.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace TelvaTia.Pieces
{
    // Instance wiring for a placed planter's soil.
    //
    // Tells whether a point lies over any planter's soil, tests a ray against this planter's
    // soil, and when the planter is destroyed, clears whatever grows in it and drops it there.
    //
    // The soil material is a copy of the floor's material, textured with the terrain's
    // cultivated slice where the graphics card can copy it, and a plain colour otherwise.
    internal sealed class PlanterSoil : MonoBehaviour
    {
        /// <summary>
        /// The planter names its soil collider with this. It is also the soil material's name and
        /// the base name of the copied textures.
        /// </summary>
        internal const string SoilColliderName = "Landebex_planter_soil";
        /// <summary>
        /// The planter stops the bed collider this far below the soil top, so the soil collider is
        /// a thin slab that sits above it.
        /// </summary>
        internal const float SoilColliderDepth = 0.05f;

        private const string TerrainDiffuseArray = "terrain_d_array";
        private const int CultivatedSlice = 10;
        private const string TerrainNormalArray = "terrain_n_array";
        private const int CultivatedNormalSlice = 5;
        private static readonly Color FallbackSoilColour = new Color(0.22f, 0.16f, 0.08f);

        // A small box around the tested point, deeper than the soil collider.
        private static readonly Vector3 SoilProbe = new Vector3(0.05f, 0.12f, 0.05f);

        /// <summary>
        /// Shared buffers for the non-allocating overlap queries. IsOverSoil sees at most 32
        /// colliders and ClearSoil at most 256; any overlaps beyond that are not reported.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[32];
        private static readonly Collider[] Found = new Collider[256];

        private Collider _soil;
        private static int _pieceMask;
        /// <summary>
        /// Counts enabled PlanterSoil instances across all planters, through OnEnable and
        /// OnDisable.
        /// </summary>
        private static int _active;
        private static Material _soilMaterial;
        private static bool _textureDone;

        /// <summary>
        /// Zero marks the mask as not yet looked up, so the first call fetches it and later calls
        /// reuse it.
        /// </summary>
        private static int PieceMask =>
            _pieceMask != 0 ? _pieceMask : (_pieceMask = LayerMask.GetMask("piece", "piece_nonsolid"));

        private void Awake()
        {
            // If more than one child collider has the soil name, the last one found is kept.
            foreach (Collider collider in GetComponentsInChildren<Collider>(true))
            {
                if (collider.name == SoilColliderName)
                {
                    _soil = collider;
                }
            }

            WearNTear wearNTear = GetComponent<WearNTear>();
            if (wearNTear != null)
            {
                wearNTear.m_onDestroyed += ClearSoil;
            }

            // Called here as well as in GetSoilMaterial, so a planter that wakes after the terrain
            // arrays have loaded can still apply the texture.
            ApplySoilTexture();
        }

        private void OnEnable() => _active++;
        private void OnDisable() => _active--;

        internal static bool IsOverSoil(Vector3 point)
        {
            if (_active <= 0)
            {
                return false;
            }

            // OverlapBox takes half extents, so the probe is a 0.1 × 0.24 × 0.1 box around the
            // point. Triggers are counted too.
            int count = Physics.OverlapBoxNonAlloc(point, SoilProbe, Hits, Quaternion.identity, PieceMask,
                QueryTriggerInteraction.Collide);
            for (int i = 0; i < count; i++)
            {
                if (Hits[i] != null && Hits[i].name == SoilColliderName)
                {
                    return true;
                }
            }

            return false;
        }

        internal bool TryHitSoil(Ray ray, Vector3 hitPoint, out Vector3 soilPoint)
        {
            soilPoint = hitPoint;
            // The ray is cast at most 60 m. The soil hit must also lie within 5 cm of hitPoint,
            // because 0.05² = 0.0025; a hit 6 cm away gives 0.0036 and fails.
            if (_soil == null || !_soil.Raycast(ray, out RaycastHit hit, 60f) ||
                (hit.point - hitPoint).sqrMagnitude > 0.0025f)
            {
                return false;
            }

            soilPoint = hit.point;
            return true;
        }

        // Takes ownership of every plant and pickable standing on the soil, drops what it
        // cost or what it yields, and destroys it.
        private void ClearSoil()
        {
            if (_soil == null)
            {
                return;
            }

            Bounds bounds = _soil.bounds;
            // Bounds.Expand adds to the full size, so the box reaches 0.3 m above and below the
            // soil slab. This takes in the bases of plants standing on it.
            bounds.Expand(new Vector3(0f, 0.6f, 0f));
            // A layer mask of -1 tests every layer.
            int count = Physics.OverlapBoxNonAlloc(bounds.center, bounds.extents, Found, Quaternion.identity, -1,
                QueryTriggerInteraction.Collide);
            // The set keeps an object with several colliders from being handled twice.
            HashSet<GameObject> contents = new HashSet<GameObject>();
            for (int i = 0; i < count; i++)
            {
                Collider collider = Found[i];
                // The planter's own colliders are skipped.
                if (collider == null || collider.transform.IsChildOf(transform))
                {
                    continue;
                }

                Plant plant = collider.GetComponentInParent<Plant>();
                // Pickable is looked up only when no Plant is found, so an object that has a Plant
                // is always handled as a plant.
                Pickable pickable = plant == null ? collider.GetComponentInParent<Pickable>() : null;
                if (plant != null)
                {
                    contents.Add(plant.gameObject);
                }
                else if (pickable != null)
                {
                    contents.Add(pickable.gameObject);
                }
            }

            foreach (GameObject thing in contents)
            {
                ZNetView view = thing.GetComponent<ZNetView>();
                if (view == null || !view.IsValid())
                {
                    continue;
                }

                view.ClaimOwnership();
                Pickable pickable = thing.GetComponent<Pickable>();
                // An object without a Pickable gives back its build cost. A pickable gives back
                // its piece resources, if it has a Piece, and its harvest if it has not been
                // picked yet.
                if (pickable == null)
                {
                    DropCost(thing);
                }
                else
                {
                    Piece piece = thing.GetComponent<Piece>();
                    if (piece != null)
                    {
                        piece.DropResources(null);
                    }

                    if (!pickable.GetPicked())
                    {
                        DropHarvest(pickable);
                    }
                }

                ZNetScene.instance.Destroy(thing);
            }
        }

        private static void DropHarvest(Pickable pickable)
        {
            Vector3 position = pickable.transform.position + Vector3.up * 0.3f;
            if (pickable.m_itemPrefab != null)
            {
                // Takes the raw amount when scaling is turned off or there is no Game instance.
                // Otherwise it takes the scaled amount, but never less than m_minAmountScaled.
                int amount = pickable.m_dontScale || Game.instance == null
                    ? pickable.m_amount
                    : Mathf.Max(pickable.m_minAmountScaled, Game.instance.ScaleDrops(pickable.m_itemPrefab, pickable.m_amount));
                Drop(pickable.m_itemPrefab, amount, position);
            }

            if (pickable.m_extraDrops != null && !pickable.m_extraDrops.IsEmpty())
            {
                foreach (ItemDrop.ItemData item in pickable.m_extraDrops.GetDropListItems())
                {
                    Drop(item.m_dropPrefab, item.m_stack, position);
                }
            }
        }

        private static void DropCost(GameObject thing)
        {
            Piece piece = thing.GetComponent<Piece>();
            if (piece == null || piece.m_resources == null || ObjectDB.instance == null)
            {
                return;
            }

            Vector3 position = thing.transform.position + Vector3.up * 0.3f;
            foreach (Piece.Requirement requirement in piece.m_resources)
            {
                if (requirement != null && requirement.m_resItem != null && requirement.m_amount > 0)
                {
                    // The item prefab is looked up in ObjectDB by the requirement item's object
                    // name.
                    Drop(ObjectDB.instance.GetItemPrefab(requirement.m_resItem.name), requirement.m_amount, position);
                }
            }
        }

        private static void Drop(GameObject itemPrefab, int amount, Vector3 position)
        {
            // A missing prefab or a zero or negative amount spawns nothing.
            if (itemPrefab == null || amount <= 0)
            {
                return;
            }

            ItemDrop drop = Instantiate(itemPrefab, position, Quaternion.identity).GetComponent<ItemDrop>();
            if (drop != null)
            {
                drop.SetStack(amount);
                ItemDrop.OnCreateNew(drop, false);
            }
        }

        internal static Material GetSoilMaterial(Material pieceMaterial)
        {
            // The material is built once and shared. Later callers get the cached copy, and the
            // material they pass in is ignored.
            if (_soilMaterial != null)
            {
                return _soilMaterial;
            }

            // Starts from a copy of the given material, then clears the bump map, ripple and
            // cutoff and lowers the gloss. It shows the fallback colour until a terrain texture is
            // copied in.
            _soilMaterial = new Material(pieceMaterial) { name = SoilColliderName };
            if (_soilMaterial.HasProperty("_BumpMap"))
            {
                _soilMaterial.SetTexture("_BumpMap", null);
            }

            if (_soilMaterial.HasProperty("_RippleDistance"))
            {
                _soilMaterial.SetFloat("_RippleDistance", 0f);
            }

            if (_soilMaterial.HasProperty("_Glossiness"))
            {
                _soilMaterial.SetFloat("_Glossiness", 0.1f);
            }

            if (_soilMaterial.HasProperty("_Cutoff"))
            {
                _soilMaterial.SetFloat("_Cutoff", 0f);
            }

            _soilMaterial.mainTexture = null;
            _soilMaterial.color = FallbackSoilColour;
            ApplySoilTexture();
            return _soilMaterial;
        }

        // Textures the soil with the terrain's cultivated slice once the terrain arrays are loaded.
        private static void ApplySoilTexture()
        {
            // _textureDone is set only after the diffuse array is found. Calls made before the
            // terrain arrays exist just return, and a later call tries again.
            if (_textureDone || _soilMaterial == null)
            {
                return;
            }

            Texture2DArray diffuse = null;
            Texture2DArray normal = null;
            foreach (Texture2DArray array in Resources.FindObjectsOfTypeAll<Texture2DArray>())
            {
                if (array.name == TerrainDiffuseArray)
                {
                    diffuse = array;
                }
                else if (array.name == TerrainNormalArray)
                {
                    normal = array;
                }
            }

            if (diffuse == null)
            {
                return;
            }

            // The flag is set before the copy-support and copy checks, so a failure here is never
            // retried. The material then keeps its plain colour.
            _textureDone = true;
            if (SystemInfo.copyTextureSupport == CopyTextureSupport.None)
            {
                TelvaTiaPlugin.Log.LogWarning("Planter: this GPU can't copy textures; the soil keeps a plain colour.");
                return;
            }

            Texture2D soilTexture = CopySlice(diffuse, CultivatedSlice, SoilColliderName);
            if (soilTexture == null)
            {
                return;
            }

            _soilMaterial.mainTexture = soilTexture;
            // White lets the copied texture show unchanged.
            _soilMaterial.color = Color.white;
            Texture2D soilNormal = normal != null
                ? CopySlice(normal, CultivatedNormalSlice, SoilColliderName + "_n")
                : null;
            // The normal map is used only if its slice copied and the shader has a _BumpMap slot.
            if (soilNormal != null && _soilMaterial.HasProperty("_BumpMap"))
            {
                _soilMaterial.SetTexture("_BumpMap", soilNormal);
                _soilMaterial.EnableKeyword("_NORMALMAP");
            }
        }

        private static Texture2D CopySlice(Texture2DArray array, int slice, string name)
        {
            // The slice index must be less than the array depth; for example, an array of depth 10
            // has slices 0 to 9.
            if (array.depth <= slice)
            {
                TelvaTiaPlugin.Log.LogWarning(
                    $"Planter: '{array.name}' has no slice {slice}; the soil is missing part of its texture.");
                return null;
            }

            try
            {
                // The texture matches the array's size and format. Repeat wrapping is needed
                // because the soil UVs come from local positions and go negative.
                Texture2D texture = new Texture2D(array.width, array.height, array.graphicsFormat,
                    TextureCreationFlags.None)
                {
                    name = name,
                    wrapMode = TextureWrapMode.Repeat,
                    filterMode = array.filterMode,
                    anisoLevel = array.anisoLevel,
                };
                // Copies mip 0 of the chosen slice into mip 0 of the new texture.
                Graphics.CopyTexture(array, slice, 0, texture, 0, 0);
                return texture;
            }
            catch (Exception e)
            {
                // Any failure gives null, so the caller leaves the material as it was.
                TelvaTiaPlugin.Log.LogWarning(
                    $"Planter: copying slice {slice} of '{array.name}' failed ({e.Message}); the soil is missing part of its texture.");
                return null;
            }
        }
    }
}
