/*
 * Builds, on the server, a table of no-build radii for every location prefab, then uses it to test
 * whether a circular area in the XZ plane clears every placed location instance. Initialize is a
 * coroutine: it waits for ZNet and ZoneSystem, then loads and releases one location prefab per
 * frame to read its Location component. OutsideNoBuildLocations answers false until that scan has
 * finished, and it refuses whenever data is missing. Dispose stops a running scan and empties the
 * table.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace WispShovel.Valheim
{
    internal sealed class LocationProtectionIndex : System.IDisposable
    {
        /// <summary>
        /// Keyed by location prefab name. The value is the no-build radius, or -1 for a location
        /// that allows building, which the check skips.
        /// </summary>
        private readonly Dictionary<string, float> radii = new Dictionary<string, float>(System.StringComparer.Ordinal);
        private bool ready;
        private bool disposed;
        /// <summary>
        /// All three must hold: the scan finished, the index is not disposed, and a ZoneSystem
        /// still exists.
        /// </summary>
        internal bool Ready { get { return ready && !disposed && ZoneSystem.instance; } }

        /// <summary>
        /// Clears any earlier result first, so the index is not ready while a rescan runs. Any
        /// exception ends the coroutine with ready still false.
        /// </summary>
        internal IEnumerator Initialize()
        {
            ready = false;
            radii.Clear();
            // Yields once per frame until this peer is a running server with a ZoneSystem, or
            // until Dispose is called.
            while (!disposed && (!ZNet.instance || !ZNet.instance.IsServer() || !ZoneSystem.instance))
                yield return null;
            if (disposed)
                yield break;

            ZoneSystem zones = ZoneSystem.instance;
            foreach (ZoneSystem.ZoneLocation location in zones.m_locations)
            {
                // Stops without becoming ready if the ZoneSystem this scan started on was
                // destroyed or replaced between frames.
                if (disposed || !zones || zones != ZoneSystem.instance)
                    yield break;
                if (location == null || !location.m_prefab.IsValid)
                {
                    yield return null;
                    continue;
                }

                string name = location.m_prefab.Name;
                // Several locations can share one prefab. The first radius recorded wins, and each
                // later copy only costs a frame.
                if (radii.ContainsKey(name))
                {
                    yield return null;
                    continue;
                }

                bool loaded = false;
                try
                {
                    location.m_prefab.Load();
                    loaded = true;
                    GameObject prefab = location.m_prefab.Asset;
                    Location component = prefab ? prefab.GetComponent<Location>() : null;
                    if (!component)
                        throw new System.InvalidOperationException("Location prefab is unavailable: " + name);

                    // A no-build location uses its positive override, else its own maximum radius.
                    // For example, an override of 0 with a maximum radius of 20 gives 20. A
                    // location without no-build gets -1.
                    float radius = component.m_noBuild ? (component.m_noBuildRadiusOverride > 0f ? component.m_noBuildRadiusOverride : component.GetMaxRadius()) : -1f;
                    // Rejects non-finite values, a negative radius on a no-build location, and
                    // anything above 4096.
                    if (float.IsNaN(radius) || float.IsInfinity(radius) || (component.m_noBuild && radius < 0f) || radius > 4096f)
                        throw new System.InvalidOperationException("Invalid no-build radius: " + name);
                    radii.Add(name, radius);
                }
                catch (System.Exception error)
                {
                    Debug.LogError("WispShovel: cannot index location protection: " + error);
                    yield break;
                }
                finally
                {
                    // Release runs only after Load returned, so a throwing Load is never paired
                    // with a Release.
                    if (loaded)
                        location.m_prefab.Release();
                }
                yield return null;
            }
            // Becomes ready only after every location was read, and only if the same ZoneSystem is
            // still current.
            ready = !disposed && zones && zones == ZoneSystem.instance;
        }

        /// <summary>
        /// Area radius must lie in (0, 32]. Each protected location counts as a circle of its
        /// radius plus the area radius, and the test uses squared XZ distance. For example, radius
        /// 20 and area 4 give 24. A centre offset of (10, 20) gives 500 &lt; 576, which is inside,
        /// so the result is false.
        /// </summary>
        internal bool OutsideNoBuildLocations(Vector3 center, float areaRadius)
        {
            if (!ready || disposed || !ZoneSystem.instance || areaRadius <= 0f || areaRadius > 32f || float.IsNaN(center.x) || float.IsInfinity(center.x) || float.IsNaN(center.z) || float.IsInfinity(center.z))
                return false;
            ZoneSystem.LocationInstance[] locations = ZoneSystem.instance.GetLocationList();
            foreach (ZoneSystem.LocationInstance instance in locations)
            {
                // An instance without a valid prefab, or one missing from the table, makes the
                // whole check fail rather than be skipped.
                if (instance.m_location == null || !instance.m_location.m_prefab.IsValid)
                    return false;
                float radius;
                if (!radii.TryGetValue(instance.m_location.m_prefab.Name, out radius))
                    return false;
                if (radius < 0f)
                    continue;
                Vector3 location = instance.m_position;
                if (float.IsNaN(location.x) || float.IsInfinity(location.x) || float.IsNaN(location.z) || float.IsInfinity(location.z))
                    return false;
                float deltaX = center.x - location.x;
                float deltaZ = center.z - location.z;
                float protectedRadius = radius + areaRadius;
                if ((deltaX * deltaX) + (deltaZ * deltaZ) < protectedRadius * protectedRadius)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Also stops a pending Initialize, which checks disposed after each yield.
        /// </summary>
        public void Dispose() { disposed = true; ready = false; radii.Clear(); }
    }
}
