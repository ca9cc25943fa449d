/*
 * Builds and tears down the custom look of the shovel item. The constructor loads an embedded
 * AssetBundle and two icon images and patches ItemStand.SetVisualItem. Apply then grafts the
 * bundle's model onto the cloned hoe prefab, restyles it with copies of the hoe's own materials,
 * and adds a mist-clearing child, a point light and a rebuilt back anchor. RotateDisplay and
 * StandPostfix share one alignment recipe: point the blade-to-core line along a target up axis,
 * roll the blade's flat face toward a target forward, then move the blade-core midpoint onto a
 * target point. Dispose destroys the textures, sprites and materials it created, removes the patch
 * and unloads the bundle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace WispShovel.Valheim
{
    public sealed class ShovelVisuals: IDisposable
    {
        /// <summary>
        /// Reflection handle for ItemStand's private m_visualItem field, which StandPostfix reads
        /// to reach the object shown on a stand.
        /// </summary>
        private static readonly FieldInfo StandVisual = AccessTools.Field(typeof(ItemStand), "m_visualItem");
        private readonly AssetBundle bundle;
        /// <summary>
        /// Materials made by Apply, kept here so Dispose can destroy them.
        /// </summary>
        private readonly List<Material> materials = new List<Material>();
        /// <summary>
        /// Harmony instance with its own id, so UnpatchSelf removes only the patches added through
        /// it.
        /// </summary>
        private readonly Harmony harmony = new Harmony("org.wispshovel.visuals");
        /// <summary>
        /// Every texture made through LoadTexture, including ones whose image failed to decode, so
        /// that cleanup can destroy them.
        /// </summary>
        private readonly List<Texture2D> textures = new List<Texture2D>();
        /// <summary>
        /// Backs Icon and is kept apart from textures because the constructor creates it directly
        /// instead of through LoadTexture.
        /// </summary>
        private Texture2D iconTexture;
        public Sprite Icon { get; }
        public Sprite DigIcon { get; }

        /// <summary>
        /// Reads a whole manifest resource of this assembly into a byte array by copying it through
        /// a MemoryStream. A missing resource name throws instead of returning null.
        /// </summary>
        private static byte[] ReadResource(string name)
        {
            using (var stream = typeof(ShovelVisuals).Assembly.GetManifestResourceStream(name))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("Missing embedded resource: " + name);
                }

                using (var memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    return memory.ToArray();
                }
            }
        }

        private Texture2D LoadTexture(string name)
        {
            // The 2x2 size does not last, because LoadImage resizes the texture to the decoded
            // image. The texture is registered before decoding, so a failed load is still
            // destroyed by the constructor's catch or by Dispose.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            textures.Add(texture);
            if (!texture.LoadImage(ReadResource(name)))
            {
                throw new InvalidOperationException("Could not load " + name);
            }
            return texture;
        }

        public ShovelVisuals()
        {
            // The bundle is loaded before the try block, so the catch below can always unload it.
            bundle = AssetBundle.LoadFromMemory(ReadResource("WispShovel.VisualBundle"));
            if (!bundle)
            {
                throw new InvalidOperationException("Could not load the embedded WispShovel visual AssetBundle.");
            }

            try
            {
                // Created directly, so it lives in iconTexture and not in the textures list.
                iconTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!iconTexture.LoadImage(ReadResource("WispShovel.Icon")))
                {
                    throw new InvalidOperationException("Could not load the embedded shovel icon.");
                }
                // Both sprites cover the full decoded image and use a centred pivot of (0.5, 0.5).
                Icon = Sprite.Create(iconTexture, new Rect(0, 0, iconTexture.width, iconTexture.height), new Vector2(0.5f, 0.5f));
                var digIcon = LoadTexture("WispShovel.DigIcon");
                DigIcon = Sprite.Create(digIcon, new Rect(0, 0, digIcon.width, digIcon.height), new Vector2(0.5f, 0.5f));
                // The postfix runs after every ItemStand.SetVisualItem call, and StandPostfix
                // itself filters for this item.
                harmony.Patch(AccessTools.Method(typeof(ItemStand), "SetVisualItem"),
                    postfix: new HarmonyMethod(typeof(ShovelVisuals), "StandPostfix"));
            }
            catch
            {
                // Dispose never runs when the constructor throws, so the patch, icons, textures and
                // bundle are released here. Unload(true) also destroys every object loaded from
                // the bundle.
                harmony.UnpatchSelf();
                if (Icon) UnityEngine.Object.Destroy(Icon);
                if (DigIcon) UnityEngine.Object.Destroy(DigIcon);
                foreach (var texture in textures) if (texture) UnityEngine.Object.Destroy(texture);
                if (iconTexture) UnityEngine.Object.Destroy(iconTexture);
                bundle.Unload(true);
                throw;
            }
        }

        /// <summary>
        /// Grafts the bundle model onto the cloned prefab under attach/visual. It accepts only the
        /// prefab named ShovelItemFactory.PrefabName, and it refuses a second call on the same
        /// prefab, which it detects by an existing WispShovelModel child.
        /// </summary>
        public void Apply(GameObject shovelPrefab)
        {
            if (!shovelPrefab)
            {
                throw new ArgumentNullException("shovelPrefab");
            }
            if (shovelPrefab.name != ShovelItemFactory.PrefabName)
            {
                throw new ArgumentException("Only the WispShovel clone can be modified.", "shovelPrefab");
            }

            var attach = shovelPrefab.transform.Find("attach");
            var visual = attach ? attach.Find("visual") : null;
            if (!visual)
            {
                throw new InvalidOperationException("The cloned hoe does not contain attach/visual; refusing to register an incorrect model.");
            }

            if (visual.Find("WispShovelModel"))
            {
                throw new InvalidOperationException("The shovel visual was already installed.");
            }

            // The asset stays owned by the bundle, and only its instantiated copy is changed
            // below.
            var source = bundle.LoadAsset<GameObject>("Assets/WispShovel/WispShovelVisual.prefab");
            if (!source || source.name == ShovelItemFactory.PrefabName)
            {
                throw new InvalidOperationException("Missing visual prefab or its name collides with the item prefab.");
            }

            // Gathered before the new model is parented under visual, so this array holds only the
            // hoe's own renderers. Their blade and handle materials seed the new ones, and the
            // same renderers are hidden at the end.
            Renderer[] vanillaRenderers = visual.GetComponentsInChildren<Renderer>(true);
            Material bladeProperties = null;
            Material handleProperties = null;
            foreach (var renderer in vanillaRenderers)
            {
                if (renderer.name == "blade") bladeProperties = renderer.sharedMaterial;
                else if (renderer.name == "handle") handleProperties = renderer.sharedMaterial;
            }
            if (!bladeProperties || !handleProperties)
            {
                throw new InvalidOperationException("Vanilla hoe visual materials are unavailable.");
            }
            // Instantiated with worldPositionStays false, so the offsets below are local to
            // visual: 0.53 along local Z, a -90 degree turn about X applied ahead of the source's
            // own rotation, and 84 percent of the source scale.
            var model = UnityEngine.Object.Instantiate(source, visual, false);
            model.name = "WispShovelModel";
            model.transform.localPosition = new Vector3(0f, 0f, 0.53f);
            model.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f) * source.transform.localRotation;
            model.transform.localScale = source.transform.localScale * 0.84f;
            model.SetActive(true);
            var renderers = model.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0)
            {
                throw new InvalidOperationException("Shovel model has no renderers.");
            }

            // Each Apply call loads fresh copies of these three textures, and they join the
            // textures list for Dispose.
            var wood = LoadTexture("WispShovel.WoodTexture");
            var iron = LoadTexture("WispShovel.IronTexture");
            var silver = LoadTexture("WispShovel.SilverTexture");
            foreach (var renderer in renderers)
            {
                bool isWisp = renderer.name == "Wisp_Core";
                bool isHandle = renderer.name == "Handle_Wood" || renderer.name == "Handle_Triangle";
                // Each renderer gets its own copy of the hoe's handle or blade material, which
                // keeps the game's shader. The texture is chosen by renderer name: Wisp_Core gets
                // plain white, Handle_Wood and Handle_Triangle get wood, Blade_Iron gets iron, and
                // any other part gets silver.
                var material = new Material(isHandle ? handleProperties : bladeProperties)
                {
                    name = "WispShovel_" + renderer.name,
                    mainTexture = isWisp ? Texture2D.whiteTexture : isHandle ? wood : renderer.name == "Blade_Iron" ? iron : silver
                };
                // The HasProperty checks skip shaders that lack a colour or emission slot.
                // Wisp_Core is tinted light blue and also given that hue at three times strength
                // as emission.
                if (material.HasProperty("_Color"))
                {
                    material.SetColor("_Color", isWisp ? new Color(0.2f, 0.8f, 1f) : Color.white);
                }
                if (isWisp && material.HasProperty("_EmissionColor"))
                {
                    material.EnableKeyword("_EMISSION");
                    material.SetColor("_EmissionColor", new Color(0.2f, 0.8f, 1f) * 3f);
                }
                materials.Add(material);
                renderer.sharedMaterial = material;
                renderer.enabled = true;
                renderer.gameObject.SetActive(true);
            }
            visual.gameObject.SetActive(true);
            // Only the hoe's renderers are switched off; their objects stay, so the vanilla
            // hierarchy under visual remains in place.
            foreach (var renderer in vanillaRenderers) renderer.enabled = false;

            // Borrows the Demister from the Mistwalker sword prefab and copies its whole object
            // under attach, centred on the anchor.
            var mistwalker = PrefabManager.Instance.GetPrefab("SwordMistwalker");
            var vanillaDemister = mistwalker ? mistwalker.GetComponentInChildren<Demister>(true) : null;
            if (!vanillaDemister)
            {
                throw new InvalidOperationException("Mistwalker mist-clearing component is unavailable.");
            }
            var demister = UnityEngine.Object.Instantiate(vanillaDemister.gameObject, attach, false);
            demister.name = "WispShovelMistClear";
            demister.transform.localPosition = Vector3.zero;

            var lightObject = new GameObject("WispShovelLight");
            Transform core = null;
            // Wisp_Core is searched for across all transforms, including inactive ones, to host
            // the light.
            Transform[] coreCandidates = model.GetComponentsInChildren<Transform>(true);
            foreach (var candidate in coreCandidates)
            {
                if (candidate.name == "Wisp_Core")
                {
                    core = candidate;
                    break;
                }
            }
            if (!core)
            {
                throw new InvalidOperationException("Wisp_Core is missing from the visual prefab.");
            }
            // The light is parented with worldPositionStays false. It is then moved in world space
            // to the centre of the core renderer's bounds if the core has a renderer, and
            // otherwise stays at the core's pivot.
            lightObject.transform.SetParent(core, false);
            var coreRenderer = core.GetComponent<Renderer>();
            if (coreRenderer)
            {
                lightObject.transform.position = coreRenderer.bounds.center;
            }
            // A shadowless point light with range 5 and intensity 1.2; as a child of the core, it
            // moves with it.
            var light = lightObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(0.62f, 0.86f, 1f);
            light.range = 5f;
            light.intensity = 1.2f;
            light.shadows = LightShadows.None;

            // Replace the vanilla back anchor with a copy of the whole integrated
            // attach object, including the WispShovel model, light and mist clearing.
            var oldBackAnchor = shovelPrefab.transform.Find("attach_back");
            if (oldBackAnchor) UnityEngine.Object.Destroy(oldBackAnchor.gameObject);
            // The copy is taken from attach after the model, demister and light were added, so all
            // three appear in the back anchor too. It is then re-aligned by RotateDisplay in its
            // non-stand form, placed at attach's sibling index and left inactive.
            var backAnchor = UnityEngine.Object.Instantiate(attach.gameObject, shovelPrefab.transform, false);
            backAnchor.name = "attach_back";
            RotateDisplay(backAnchor.transform, false);
            backAnchor.transform.SetSiblingIndex(attach.GetSiblingIndex());
            backAnchor.SetActive(false);

            Debug.Log("WispShovel: visual installed using game shaders; renderers=" + renderers.Length);
        }

        /// <summary>
        /// Aligns the visual child of root so the model matches the vanilla shovel's Visual
        /// orientation and mesh centre, both taken relative to that shovel's attach and mapped into
        /// root's space. If the vanilla Shovel prefab, its attach or Visual child, or the model's
        /// Blade_Iron and Wisp_Core meshes are missing, it returns without changing anything.
        /// </summary>
        private static void RotateDisplay(Transform root, bool onStand)
        {
            var model = root.Find("visual");
            var vanillaShovel = PrefabManager.Instance.GetPrefab("Shovel");
            var vanillaAttach = vanillaShovel ? vanillaShovel.transform.Find("attach") : null;
            var vanillaVisual = vanillaAttach ? vanillaAttach.Find("Visual") : null;
            if (!model || !vanillaVisual || !vanillaAttach)
            {
                return;
            }

            Transform blade = null;
            Transform core = null;
            foreach (var transform in model.GetComponentsInChildren<Transform>(true))
            {
                if (transform.name == "Blade_Iron") blade = transform;
                else if (transform.name == "Wisp_Core") core = transform;
            }
            var bladeMesh = blade ? blade.GetComponent<MeshFilter>() : null;
            var coreMesh = core ? core.GetComponent<MeshFilter>() : null;
            if (!bladeMesh || !coreMesh || !bladeMesh.sharedMesh || !coreMesh.sharedMesh)
            {
                return;
            }

            Vector3 bladeCenter = blade.TransformPoint(bladeMesh.sharedMesh.bounds.center);
            Vector3 coreCenter = core.TransformPoint(coreMesh.sharedMesh.bounds.center);
            // The vanilla Visual axes are first expressed in vanilla attach space through
            // InverseTransformDirection and then re-expressed in world space from root, so the
            // result does not depend on where either prefab sits.
            Vector3 targetUp = root.TransformDirection(vanillaAttach.InverseTransformDirection(vanillaVisual.TransformDirection(Vector3.up)));
            Vector3 targetForward = root.TransformDirection(vanillaAttach.InverseTransformDirection(vanillaVisual.TransformDirection(Vector3.forward)));
            // On a stand the model is turned upside down. Otherwise the forward target is rotated
            // 90 degrees about up.
            if (onStand)
            {
                targetUp = -targetUp;
            }
            else
            {
                targetForward = Quaternion.AngleAxis(90f, targetUp) * targetForward;
            }

            // The blade's thinnest mesh axis is used as its facing direction.
            var extents = bladeMesh.sharedMesh.bounds.extents;
            // For example, extents (0.02, 0.3, 0.5) give the local X axis. With (0.1, 0.1, 0.4), X
            // is not strictly the smallest, so Y wins over Z. Ties always fall to the later axis.
            Vector3 localBladeAxis = extents.x < extents.y && extents.x < extents.z
                ? Vector3.right
                : extents.y < extents.z ? Vector3.up : Vector3.forward;
            Vector3 bladeDirection = blade.TransformDirection(localBladeAxis);

            // First align the blade-to-core direction with the target up axis,
            // then roll around that axis.
            Quaternion directionRotation = Quaternion.FromToRotation(coreCenter - bladeCenter, targetUp);
            model.rotation = directionRotation * model.rotation;
            // The blade direction is rotated along with the model, so the roll is measured from
            // where the blade now points.
            bladeDirection = directionRotation * bladeDirection;
            Vector3 rollBlade = Vector3.ProjectOnPlane(bladeDirection, targetUp);
            Vector3 rollForward = Vector3.ProjectOnPlane(targetForward, targetUp);
            // A squared length of 0.0001 equals a length of 0.01. When the blade axis or the
            // forward target lies almost along up, its projection is too short to give a usable
            // angle, and the roll is skipped.
            if (rollBlade.sqrMagnitude > 0.0001f && rollForward.sqrMagnitude > 0.0001f)
            {
                model.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(rollBlade, rollForward, targetUp), targetUp) * model.rotation;
            }

            // Move the model so its center matches the vanilla shovel's mesh center.
            bladeCenter = blade.TransformPoint(bladeMesh.sharedMesh.bounds.center);
            coreCenter = core.TransformPoint(coreMesh.sharedMesh.bounds.center);
            var vanillaMesh = vanillaVisual.GetComponentInChildren<MeshFilter>(true);
            if (vanillaMesh && vanillaMesh.sharedMesh)
            {
                var vanillaLocalCenter = vanillaAttach.InverseTransformPoint(vanillaMesh.transform.TransformPoint(vanillaMesh.sharedMesh.bounds.center));
                Vector3 vanillaCenter = root.TransformPoint(vanillaLocalCenter);
                // Moves the model so the midpoint of the blade and core centres lands on the
                // vanilla mesh centre. The first MeshFilter under the vanilla Visual supplies that
                // centre; without one, only the rotation applies.
                model.position += vanillaCenter - ((bladeCenter + coreCenter) * 0.5f);
            }
        }
        /// <summary>
        /// Harmony postfix for ItemStand.SetVisualItem. __0 is the patched method's first argument,
        /// and it is compared with the stable hash of the shovel prefab name so other items are
        /// left alone.
        /// </summary>
        private static void StandPostfix(ItemStand __instance, int __0)
        {
            if (__0 != ShovelItemFactory.PrefabName.GetStableHashCode())
            {
                return;
            }
            // The Unity null check catches a destroyed object as well as a plain null. An object
            // that already carries WispStandOrientation was aligned before; the marker added at
            // the end makes the alignment run once per display object.
            var displayObject = StandVisual.GetValue(__instance) as GameObject;
            if (displayObject == null || !displayObject || displayObject.GetComponent<WispStandOrientation>())
            {
                return;
            }

            var visual = displayObject.transform.Find("visual");
            // ItemStand positions the root object at the stored display offset and
            // placement rotation. Rotate only the child visual, then translate the
            // child so the model's geometric center remains at that stand point.
            Transform blade = null;
            Transform core = null;
            if (visual)
            {
                foreach (var transform in visual.GetComponentsInChildren<Transform>(true))
                {
                    if (transform.name == "Blade_Iron") blade = transform;
                    else if (transform.name == "Wisp_Core") core = transform;
                }
            }
            var bladeMesh = blade ? blade.GetComponent<MeshFilter>() : null;
            var coreMesh = core ? core.GetComponent<MeshFilter>() : null;
            if (!visual || !bladeMesh || !coreMesh || !bladeMesh.sharedMesh || !coreMesh.sharedMesh)
            {
                Debug.LogWarning("WispShovel: item stand model cannot be aligned.");
                return;
            }

            Vector3 bladeCenter = blade.TransformPoint(bladeMesh.sharedMesh.bounds.center);
            Vector3 coreCenter = core.TransformPoint(coreMesh.sharedMesh.bounds.center);
            // Here the targets come from the stand itself, its up and forward axes, with no
            // vanilla reference and no extra quarter turn.
            Vector3 up = __instance.transform.up;

            var bladeExtents = bladeMesh.sharedMesh.bounds.extents;
            Vector3 localBladeAxis = bladeExtents.x < bladeExtents.y && bladeExtents.x < bladeExtents.z
                ? Vector3.right
                : bladeExtents.y < bladeExtents.z ? Vector3.up : Vector3.forward;
            Vector3 bladeDirection = blade.TransformDirection(localBladeAxis);

            // First make the blade-to-core direction match the stand's up axis, then roll.
            Quaternion directionRotation = Quaternion.FromToRotation(coreCenter - bladeCenter, up);
            visual.rotation = directionRotation * visual.rotation;
            bladeDirection = Vector3.ProjectOnPlane(directionRotation * bladeDirection, up);
            Vector3 standForward = Vector3.ProjectOnPlane(__instance.transform.forward, up);
            if (bladeDirection.sqrMagnitude > 0.0001f && standForward.sqrMagnitude > 0.0001f)
            {
                visual.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(bladeDirection, standForward, up), up) * visual.rotation;
            }

            // Center the midpoint of the blade and core on the stand's display point.
            bladeCenter = blade.TransformPoint(bladeMesh.sharedMesh.bounds.center);
            coreCenter = core.TransformPoint(coreMesh.sharedMesh.bounds.center);
            Vector3 displayOrigin = displayObject.transform.parent ? displayObject.transform.parent.position : __instance.transform.position;
            visual.position += displayOrigin - ((bladeCenter + coreCenter) * 0.5f);
            displayObject.AddComponent<WispStandOrientation>();
        }

        /// <summary>
        /// Destroys the materials, sprites and textures this instance created and removes its
        /// patch. Unload(false) keeps objects already loaded from the bundle, whereas the
        /// constructor's failure path uses Unload(true).
        /// </summary>
        public void Dispose()
        {
            foreach (var material in materials)
            {
                if (material) UnityEngine.Object.Destroy(material);
            }
            materials.Clear();
            harmony.UnpatchSelf();
            if (Icon) UnityEngine.Object.Destroy(Icon);
            if (DigIcon) UnityEngine.Object.Destroy(DigIcon);
            foreach (var texture in textures)
            {
                if (texture) UnityEngine.Object.Destroy(texture);
            }
            if (iconTexture) UnityEngine.Object.Destroy(iconTexture);
            if (bundle) bundle.Unload(false);
        }
    }

    /// <summary>
    /// Empty marker component; its presence on a stand's display object means StandPostfix has
    /// already aligned it.
    /// </summary>
    public sealed class WispStandOrientation: MonoBehaviour
    {
    }
}
