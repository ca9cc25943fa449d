using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace WispShovel.Valheim
{
    /// <summary>
    /// Owns the embedded visual bundle, the icon texture and sprite, every material it creates and
    /// the item stand patch. Dispose releases all of them.
    /// </summary>
    public sealed class ShovelVisuals : IDisposable
    {
        private static readonly FieldInfo StandVisual = AccessTools.Field(typeof(ItemStand), "m_visualItem");
        private readonly AssetBundle bundle;
        private readonly List<UnityEngine.Material> materials = new List<UnityEngine.Material>();
        private readonly Harmony harmony = new Harmony("org.wispshovel.visuals");
        private Texture2D iconTexture;
        public Sprite Icon { get; }

        /// <summary>
        /// Throws instead of returning null, so a missing resource stops construction before any
        /// patch is applied.
        /// </summary>
        private static byte[] ReadResource(string name)
        {
            using (Stream stream = typeof(ShovelVisuals).Assembly.GetManifestResourceStream(name))
            {
                if (stream == null) throw new InvalidOperationException("Missing embedded resource: " + name);
                using (MemoryStream memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    return memory.ToArray();
                }
            }
        }

        public ShovelVisuals()
        {
            bundle = AssetBundle.LoadFromMemory(ReadResource("WispShovel.VisualBundle"));
            if (!bundle) throw new InvalidOperationException("Could not load the embedded WispShovel visual AssetBundle.");
            // If anything below fails, the catch undoes the patch and the texture and unloads the
            // bundle with its loaded assets, so a half-built instance leaves nothing behind.
            try
            {
                // The 2x2 size is only a placeholder; LoadImage resizes the texture to the decoded
                // image.
                iconTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!iconTexture.LoadImage(ReadResource("WispShovel.Icon"), false)) throw new InvalidOperationException("Could not load the embedded shovel icon.");
                // Pivot at the centre and 100 pixels per unit.
                Icon = Sprite.Create(iconTexture, new Rect(0, 0, iconTexture.width, iconTexture.height), new Vector2(0.5f, 0.5f), 100);
                harmony.Patch(AccessTools.Method(typeof(ItemStand), nameof(ItemStand.SetVisualItem)), postfix: new HarmonyMethod(typeof(ShovelVisuals), nameof(StandPostfix)));
            }
            catch
            {
                harmony.UnpatchSelf();
                if (iconTexture) UnityEngine.Object.Destroy(iconTexture);
                bundle.Unload(true);
                throw;
            }
        }

        /// <summary>
        /// May run only once per prefab. A second call throws because WispShovelModel already
        /// exists under attach/visual.
        /// </summary>
        public void Apply(UnityEngine.GameObject shovelPrefab)
        {
            if (!shovelPrefab) throw new ArgumentNullException(nameof(shovelPrefab));
            // Guards against changing the shared vanilla hoe instead of the clone, since both
            // carry the same child layout.
            if (shovelPrefab.name != "WispShovel")
                throw new ArgumentException("Only the WispShovel clone can be modified.", nameof(shovelPrefab));
            Transform attach = shovelPrefab.transform.Find("attach");
            Transform original = attach ? attach.Find("visual") : null;
            if (!original)
                throw new InvalidOperationException("The cloned hoe does not contain attach/visual; refusing to register an incorrect model.");
            Transform parent = original;
            if (parent.Find("WispShovelModel"))
                throw new InvalidOperationException("The shovel visual was already installed.");
            GameObject visualPrefab = bundle.LoadAsset<GameObject>("Assets/WispShovel/WispShovelVisual.prefab");
            // A visual prefab named WispShovel would be confused with the item prefab of the same
            // name.
            if (!visualPrefab || visualPrefab.name == "WispShovel")
                throw new InvalidOperationException("Missing visual prefab or its name collides with the item prefab.");

            // Collected before the new model is added, so only the vanilla renderers are hidden
            // further down.
            Renderer[] baseRenderers = parent.GetComponentsInChildren<Renderer>(true);
            Material blade = null, handle = null;
            foreach (Renderer renderer in baseRenderers)
            {
                if (renderer.name == "blade") blade = renderer.sharedMaterial;
                else if (renderer.name == "handle") handle = renderer.sharedMaterial;
            }
            if (!blade || !handle) throw new InvalidOperationException("Vanilla hoe visual materials are unavailable.");

            GameObject model = UnityEngine.Object.Instantiate(visualPrefab, parent, false);
            model.name = "WispShovelModel";
            model.transform.localPosition = new Vector3(0f, 0f, 0.53f);
            model.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f) * visualPrefab.transform.localRotation;
            model.transform.localScale = visualPrefab.transform.localScale * 0.84f;
            model.SetActive(true);
            Renderer[] modelRenderers = model.GetComponentsInChildren<Renderer>(true);
            if (modelRenderers.Length == 0) throw new InvalidOperationException("Shovel model has no renderers.");
            foreach (Renderer renderer in modelRenderers)
            {
                Material sourceMaterial = renderer.sharedMaterial;
                if (!sourceMaterial) throw new InvalidOperationException("Shovel model has a missing material.");
                bool core = renderer.name == "Wisp_Core";
                // Each material is copied from the hoe's handle or blade material so it keeps the
                // game shader. Only its texture and colour come from the bundle.
                Material material = new Material(renderer.name == "Handle_Wood" || renderer.name == "Handle_Triangle" ? handle : blade);
                material.name = "WispShovel_" + renderer.name;
                // The core uses a white texture so that only the colour and emission tint decide
                // how it looks.
                material.mainTexture = core ? Texture2D.whiteTexture : sourceMaterial.mainTexture;
                if (material.HasProperty("_Color")) material.SetColor("_Color", core ? new Color(0.2f, 0.8f, 1f) : Color.white);
                if (core && material.HasProperty("_EmissionColor"))
                {
                    material.EnableKeyword("_EMISSION");
                    // Multiplying by 3 gives HDR emission: (0.2, 0.8, 1) becomes (0.6, 2.4, 3), so
                    // the core glows past full brightness.
                    material.SetColor("_EmissionColor", new Color(0.2f, 0.8f, 1f) * 3f);
                }
                // Tracked so Dispose can destroy these runtime copies; renderers would otherwise
                // keep them alive.
                materials.Add(material);
                renderer.sharedMaterial = material;
                renderer.enabled = true;
                renderer.gameObject.SetActive(true);
            }
            parent.gameObject.SetActive(true);
            // The hoe meshes stay in the hierarchy and are only disabled, so lookups by their
            // names still work.
            foreach (Renderer hidden in baseRenderers) hidden.enabled = false;
            GameObject mist = PrefabManager.Instance.GetPrefab("SwordMistwalker");
            Demister source = mist ? mist.GetComponentInChildren<Demister>(true) : null;
            if (!source) throw new InvalidOperationException("Mistwalker mist-clearing component is unavailable.");
            // Parented to attach instead of the model, so the mist clearing follows the held item
            // whatever orientation the model has.
            GameObject mistClear = UnityEngine.Object.Instantiate(source.gameObject, attach, false);
            mistClear.name = "WispShovelMistClear";
            mistClear.transform.localPosition = Vector3.zero;

            GameObject light = new GameObject("WispShovelLight");
            Transform core2 = null;
            foreach (Transform child in model.GetComponentsInChildren<Transform>(true))
                if (child.name == "Wisp_Core") { core2 = child; break; }
            if (!core2) throw new InvalidOperationException("Wisp_Core is missing from the visual prefab.");
            light.transform.SetParent(core2, false);
            Renderer coreRenderer = core2.GetComponent<Renderer>();
            // Moves the light to the visual centre of the core mesh, which may not match the core
            // transform's own origin.
            if (coreRenderer) light.transform.position = coreRenderer.bounds.center;
            Light point = light.AddComponent<Light>();
            point.type = LightType.Point;
            point.color = new Color(0.62f, 0.86f, 1f);
            point.range = 5f;
            point.intensity = 1.2f;
            point.shadows = LightShadows.None;

            Transform oldBack = shovelPrefab.transform.Find("attach_back");
            // Destroy is deferred, so the old attach_back is still present until the end of the
            // frame. The new copy is made from the finished attach either way.
            if (oldBack) UnityEngine.Object.Destroy(oldBack.gameObject);
            // Copies attach after the model, light and mist clearer were added, so the back view
            // shows the same setup.
            GameObject back = UnityEngine.Object.Instantiate(attach.gameObject, shovelPrefab.transform, false);
            back.name = "attach_back";
            RotateDisplay(back.transform, false);
            // Placed at attach's index so the two stay next to each other in the hierarchy.
            back.transform.SetSiblingIndex(attach.GetSiblingIndex());
            back.SetActive(false);
            Debug.Log("WispShovel: visual installed using game shaders; renderers=" + modelRenderers.Length);
        }

        /// <summary>
        /// Turns the shovel so the blade-to-core line follows the vanilla shovel's up axis, turns
        /// the blade about that axis, then moves the midpoint of blade and core onto the vanilla
        /// handle position. Does nothing if any reference part is missing.
        /// </summary>
        private static void RotateDisplay(Transform root, bool onStand)
        {
            Transform visual = root.Find("visual"), original = null, core = null;
            GameObject hoe = PrefabManager.Instance.GetPrefab("Shovel");
            Transform hoeAttach = hoe ? hoe.transform.Find("attach") : null, source = hoeAttach ? hoeAttach.Find("Visual") : null;
            if (!visual || !source || !hoeAttach) return;
            foreach (Transform child in visual.GetComponentsInChildren<Transform>(true))
            {
                if (child.name == "Blade_Iron") original = child;
                else if (child.name == "Wisp_Core") core = child;
            }
            MeshFilter oldMesh = original ? original.GetComponent<MeshFilter>() : null, coreMesh = core ? core.GetComponent<MeshFilter>() : null;
            if (!oldMesh || !coreMesh || !oldMesh.sharedMesh || !coreMesh.sharedMesh) return;

            Vector3 currentCenter = original.TransformPoint(oldMesh.sharedMesh.bounds.center);
            Vector3 currentCore = core.TransformPoint(coreMesh.sharedMesh.bounds.center);
            Vector3 localUp = root.TransformDirection(hoeAttach.InverseTransformDirection(source.TransformDirection(Vector3.up)));
            Vector3 localBlade = root.TransformDirection(hoeAttach.InverseTransformDirection(source.TransformDirection(Vector3.forward)));
            // On a stand the shovel hangs upside down. On the back the blade is instead turned 90
            // degrees about the up axis.
            if (onStand) localUp = -localUp;
            else localBlade = Quaternion.AngleAxis(90f, localUp) * localBlade;

            Vector3 axis = oldMesh.sharedMesh.bounds.extents;
            // The smallest bounds extent is the blade's thickness. Its normal is used as the blade
            // facing. For example extents (0.02, 0.3, 0.4) pick the local x axis.
            Vector3 localAxis = axis.x < axis.y && axis.x < axis.z ? Vector3.right :
                (axis.y < axis.z ? Vector3.up : Vector3.forward);
            Vector3 bladeAxis = original.TransformDirection(localAxis);
            Quaternion align = Quaternion.FromToRotation(currentCore - currentCenter, localUp);
            visual.rotation = align * visual.rotation;

            bladeAxis = align * bladeAxis;
            Vector3 resultPlane = Vector3.ProjectOnPlane(bladeAxis, localUp);
            Vector3 targetPlane = Vector3.ProjectOnPlane(localBlade, localUp);
            // Skipped when either direction is nearly parallel to up, because the signed angle
            // would then be unstable.
            if (resultPlane.sqrMagnitude > 0.0001f && targetPlane.sqrMagnitude > 0.0001f)
                visual.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(resultPlane, targetPlane, localUp), localUp) * visual.rotation;

            // Measured again because the rotations moved both points.
            currentCenter = original.TransformPoint(oldMesh.sharedMesh.bounds.center);
            currentCore = core.TransformPoint(coreMesh.sharedMesh.bounds.center);
            MeshFilter handleMesh = source.GetComponentInChildren<MeshFilter>(true);
            if (handleMesh && handleMesh.sharedMesh)
            {
                Vector3 currentHandle = hoeAttach.InverseTransformPoint(handleMesh.transform.TransformPoint(handleMesh.sharedMesh.bounds.center));
                Vector3 mass = (currentCenter + currentCore) * 0.5f;
                visual.position += root.TransformPoint(currentHandle) - mass;
            }
        }

        /// <summary>
        /// Runs after every SetVisualItem. __0 is the item hash, so only the wisp shovel is
        /// aligned. The marker component stops a visual that is already aligned from being rotated
        /// twice.
        /// </summary>
        private static void StandPostfix(ItemStand __instance, int __0)
        {
            if (__0 != "WispShovel".GetStableHashCode() ||
                !(StandVisual.GetValue(__instance) is GameObject weapon) ||
                !weapon ||
                weapon.GetComponent<WispStandOrientation>()) return;
            Transform visual = weapon.transform.Find("visual"), original = null, core = null;
            if (visual)
                foreach (Transform child in visual.GetComponentsInChildren<Transform>(true))
                    if (child.name == "Blade_Iron") original = child; else if (child.name == "Wisp_Core") core = child;
            MeshFilter coreMesh = core ? core.GetComponent<MeshFilter>() : null,
                originalMesh = original ? original.GetComponent<MeshFilter>() : null;
            if (!visual || !originalMesh || !coreMesh || !originalMesh.sharedMesh || !coreMesh.sharedMesh)
            {
                Debug.LogWarning("WispShovel: item stand model cannot be aligned.");
                return;
            }

            Vector3 center = original.TransformPoint(originalMesh.sharedMesh.bounds.center),
                coreCenter = core.TransformPoint(coreMesh.sharedMesh.bounds.center),
                local = __instance.transform.up,
                extents = originalMesh.sharedMesh.bounds.extents,
                axis = extents.x < extents.y && extents.x < extents.z ? Vector3.right :
                    (extents.y < extents.z ? Vector3.up : Vector3.forward),
                bladeAxis = original.TransformDirection(axis);
            Quaternion align = Quaternion.FromToRotation(coreCenter - center, local);
            visual.rotation = align * visual.rotation;
            bladeAxis = Vector3.ProjectOnPlane(align * bladeAxis, local);
            Vector3 forward = Vector3.ProjectOnPlane(__instance.transform.forward, local);
            if (bladeAxis.sqrMagnitude > 0.0001f && forward.sqrMagnitude > 0.0001f)
                visual.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(bladeAxis, forward, local), local) * visual.rotation;

            center = original.TransformPoint(originalMesh.sharedMesh.bounds.center);
            coreCenter = core.TransformPoint(coreMesh.sharedMesh.bounds.center);
            // Centres on the stand's attach point when the visual has a parent, otherwise on the
            // stand itself.
            Vector3 target = weapon.transform.parent ? weapon.transform.parent.position : __instance.transform.position;
            visual.position += target - (center + coreCenter) * 0.5f;
            weapon.AddComponent<WispStandOrientation>();
        }

        public void Dispose()
        {
            foreach (UnityEngine.Material material in materials) if (material) UnityEngine.Object.Destroy(material);
            materials.Clear();
            harmony.UnpatchSelf();
            if (Icon) UnityEngine.Object.Destroy(Icon);
            if (iconTexture) UnityEngine.Object.Destroy(iconTexture);
            // Unload(false) keeps objects already instantiated from the bundle, because prefabs in
            // use still point to them.
            if (bundle) bundle.Unload(false);
        }
    }

    /// <summary>
    /// Empty marker showing that a stand visual has already been aligned.
    /// </summary>
    public sealed class WispStandOrientation : MonoBehaviour { }
}
