/*
 * Draws a closed 64-point outline of the area the shovel would affect at the spot the camera ray
 * hits terrain. The outline is green when the supplied check passes and every point has a terrain
 * height, and red otherwise. Initialize must run once before Update does anything: it stores the
 * controls and the check, and creates a child LineRenderer unless no graphics device exists. Each
 * frame, Update asks TryGetTarget for a center and an area turned to the player's horizontal look
 * direction. It resamples outline offsets, terrain heights and validity at most every 0.1 s of
 * unscaled time, and between resamples it rebuilds the points from the cached values around the
 * current center.
 */
using System;
using HarmonyLib;
using System.Reflection;
using UnityEngine;
using WispShovel.Core;

namespace WispShovel.Valheim
{
    public sealed class AreaPreview : MonoBehaviour
    {
        private ShovelControls controls;
        private Func<Vector3, Area, bool> canApply;
        /// <summary>
        /// Resolved once through reflection and read on every TryGetTarget call, so the preview ray
        /// uses the same layer mask as the player's own placement ray.
        /// </summary>
        private static readonly FieldInfo PlaceMask = AccessTools.Field(typeof(Player), "m_placeRayMask");
        /// <summary>
        /// These four arrays run in parallel and must keep the same length. The rectangle branch in
        /// Update splits the 64 points into four edges of 16.
        /// </summary>
        private readonly Vector3[] points = new Vector3[64];
        private readonly float[] offsetsX = new float[64];
        private readonly float[] offsetsZ = new float[64];
        private readonly float[] relativeHeights = new float[64];
        private LineRenderer line;
        private Material material;
        /// <summary>
        /// Unscaled time at which the cached heights and validity become stale.
        /// </summary>
        private float nextUpdate;
        private bool sampledValid;
        /// <summary>
        /// Cleared whenever the target is lost, so the first frame with a target resamples at once
        /// instead of showing stale heights.
        /// </summary>
        private bool sampled;

        public void Initialize(ShovelControls input, Func<Vector3, Area, bool> actionCheck)
        {
            // A non-null controls value marks the component as initialized, so a second call would
            // create a second line object.
            if (controls != null) throw new InvalidOperationException("Area preview is already initialized.");
            if (!input) throw new ArgumentNullException("input");
            controls = input;
            canApply = actionCheck ?? throw new ArgumentNullException("actionCheck");
            // With a null graphics device, no renderer or material is created and line stays null,
            // so Update only resets sampling and returns.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            var shader = Shader.Find("Sprites/Default");
            if (!shader) throw new InvalidOperationException("No suitable preview shader is available.");
            material = new Material(shader);
            var lineObject = new GameObject("WispShovelAreaPreview");
            lineObject.transform.SetParent(transform, false);
            line = lineObject.AddComponent<LineRenderer>();
            line.sharedMaterial = material;
            line.useWorldSpace = true; line.loop = true; line.positionCount = points.Length;
            // Starts hidden; Update enables it only after it has written a full set of positions.
            line.startWidth = line.endWidth = 0.035f; line.enabled = false;
        }

        private void Update()
        {
            // Both null checks are needed: the first catches a renderer that was never created,
            // and the second catches a destroyed Unity object.
            if (line == null || !line || controls == null || !controls.IsControllable || !controls.PreviewEnabled ||
                !GameCamera.instance || !Player.m_localPlayer)
            {
                if (line != null && line) line.enabled = false;
                sampled = false;
                return;
            }
            if (!TryGetTarget(out var center, out var area)) { line.enabled = false; sampled = false; return; }
            // Right is forward turned a quarter turn clockwise seen from above, for example
            // forward (0,0,1) gives right (1,0,0).
            var forward = new Vector3((float)area.ForwardX, 0f, (float)area.ForwardZ);
            var right = new Vector3(forward.z, 0f, -forward.x);
            if (!sampled || Time.unscaledTime >= nextUpdate)
            {
                nextUpdate = Time.unscaledTime + 0.1f;
                // The check runs once per resample rather than every frame, and a missing height
                // below can still turn the result red.
                sampledValid = canApply != null && canApply(center, area);
                for (var i = 0; i < points.Length; i++)
                {
                    float localX, localZ;
                    if (area.Shape == AreaShape.Circle)
                    {
                        // Steps of 2π/64; for example i = 16 gives angle π/2, so localX is 0 and
                        // localZ equals the radius.
                        float angle = i * Mathf.PI * 2f / points.Length;
                        localX = Mathf.Cos(angle) * (float)area.Radius;
                        localZ = Mathf.Sin(angle) * (float)area.Radius;
                    }
                    else
                    {
                        // Each point picks an edge with i/16 and a fraction t from 0 to 15/16
                        // along it, so corners are not repeated and loop closes the shape. For
                        // example, i = 20 lands on edge 1 with t = 0.25, giving localX = halfW and
                        // localZ = −halfL/2.
                        var edge = i / 16; var t = i % 16 / 16f;
                        float halfW = (float)area.Width / 2f, halfL = (float)area.Length / 2f;
                        localX = edge == 0 ? Mathf.Lerp(-halfW, halfW, t) : edge == 1 ? halfW : edge == 2 ? Mathf.Lerp(halfW, -halfW, t) : -halfW;
                        localZ = edge == 0 ? -halfL : edge == 1 ? Mathf.Lerp(-halfL, halfL, t) : edge == 2 ? halfL : Mathf.Lerp(halfL, -halfL, t);
                    }
                    offsetsX[i] = localX; offsetsZ[i] = localZ;
                    // Heights are stored relative to the center and lifted 0.05 so the line sits
                    // just above ground. Where no heightmap answers, the point stays 0.05 above
                    // the center and the whole outline turns invalid.
                    if (Heightmap.GetHeight(center + right * localX + forward * localZ, out var height))
                        relativeHeights[i] = height - center.y + 0.05f;
                    else
                    {
                        sampledValid = false; relativeHeights[i] = 0.05f;
                    }
                }
                sampled = true;
            }
            // Runs every frame, so the outline follows the current center and facing while the
            // heights come from the last sample.
            for (var i = 0; i < points.Length; i++)
            {
                var point = center + right * offsetsX[i] + forward * offsetsZ[i];
                point.y = center.y + relativeHeights[i];
                points[i] = point;
            }
            line.SetPositions(points);
            line.startColor = line.endColor = sampledValid ? Color.green : Color.red;
            line.enabled = true;
        }

        /// <summary>
        /// Succeeds only if a ray of up to 50 units from the camera on the placement mask hits a
        /// collider that has no rigidbody, carries a Heightmap, and lies closer to the player's eye
        /// than the maximum place distance.
        /// </summary>
        public bool TryGetTarget(out Vector3 center, out Area area)
        {
            center = default; area = default;
            if (controls == null || !controls.IsControllable || !GameCamera.instance || !Player.m_localPlayer) return false;
            var camera = GameCamera.instance.transform;
            var player = Player.m_localPlayer;
            var placeMask = (int)PlaceMask.GetValue(player);
            if (!Physics.Raycast(camera.position, camera.forward, out var hit, 50f, placeMask) ||
                !hit.collider || hit.collider.attachedRigidbody || !hit.collider.GetComponent<Heightmap>() ||
                Vector3.Distance(player.GetEyePoint(), hit.point) >= player.m_maxPlaceDistance) return false;
            var direction = player.GetLookDir(); direction.y = 0f;
            // When looking almost straight up or down, the flattened look direction is too short
            // to normalize, so no facing can be chosen.
            if (direction.sqrMagnitude < 0.0001f) return false;
            direction.Normalize();
            center = hit.point;
            area = controls.State.AreaFacing(direction.x, direction.z);
            return true;
        }

        private void OnDestroy()
        {
            // The child line object and the material are created here, so they are destroyed here
            // as well.
            if (line != null && line) Destroy(line.gameObject);
            if (material) Destroy(material);
        }
    }
}
