/*
 * Decides on the server whether an actor may change terrain in a circle. It rebuilds a table of
 * ward prefab radii from the scene's prefab dictionary, collects the ZDOs of every zone covering
 * the circle widened by the largest ward radius, and rejects the change if any enabled ward
 * reaches the circle and neither was created by the actor nor lists them as permitted. Any state
 * it cannot check, and any exception, produces false.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace WispShovel.Valheim;

/// <summary>Server-side ward validation for terrain changes.</summary>
internal static class ZdoWardProtection {
    /// <summary>
    /// Both reflection handles are resolved when the type is initialized. A missing member throws
    /// there, which makes the type unusable.
    /// </summary>
    private static readonly FieldInfo Prefabs = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs")
        ?? throw new MissingFieldException("ZNetScene", "m_namedPrefabs");
    private static readonly MethodInfo FindObjects = AccessTools.Method(typeof(ZDOMan), "FindObjects",
        new[] { typeof(Vector2s), typeof(List<ZDO>), typeof(HashSet<ZoneSystem.SectorIndex>)})
        ?? throw new MissingMethodException("ZDOMan.FindObjects");
    /// <summary>
    /// Rebuilt by RefreshWardPrefabs on every CanModify call.
    /// </summary>
    private static readonly Dictionary<int, float> wardRadii = new();
    private static float maxRadius;

    /// <summary>
    /// Rejects the change when an enabled, foreign ward governs a point inside
    /// <paramref name="areaRadius"/> from <paramref name="center"/>, and whenever
    /// the ward state cannot be verified.
    /// </summary>
    internal static bool CanModify(long actor, Vector3 center, float areaRadius) {
        // Runs only on the server, and only for a non-zero actor and a finite radius in (0, 32].
        if (actor == 0L || !ZNet.instance || !ZNet.instance.IsServer() || !ZNetScene.instance || ZDOMan.instance == null || !Finite(center.x) || !Finite(center.z) || !Finite(areaRadius) || areaRadius <= 0f || areaRadius > 32f) return false;
        try {
            if (!RefreshWardPrefabs()) return false;
            // Widening by the largest ward radius finds wards whose centre lies outside the circle
            // but whose range reaches into it. For example, a radius of 4 with a largest ward of
            // 32 searches ±36 m.
            float radius = areaRadius + maxRadius;
            var min = ZoneSystem.GetZone(center - new Vector3(radius, 0.0f, radius));
            var max = ZoneSystem.GetZone(center + new Vector3(radius, 0.0f, radius));
            var objects = new List<ZDO>();
            var sectors = new HashSet<ZoneSystem.SectorIndex>();
            // Each call appends to the shared objects and sectors collections, so the ZDOs from
            // every zone end up in one list.
            for (int x = min.x; x <= max.x; ++x)
                for (int z = min.y; z <= max.y; ++z) FindObjects.Invoke(ZDOMan.instance, new object[] { new Vector2s(x, z), objects, sectors });

            foreach (var zdo in objects) {
                if (zdo == null) continue;
                int prefab = zdo.GetPrefab();
                if (prefab == 0) continue;
                if (!wardRadii.TryGetValue(prefab, out float wardRadius)) {
                    // Known prefabs that are not wards are skipped. An unknown prefab hash rejects
                    // the change.
                    if (ZNetScene.instance.GetPrefab(prefab)) continue;
                    return false;
                }
                if (!zdo.GetBool(ZDOVars.s_enabled, false)) continue;
                var position = zdo.GetPosition();
                if (!Finite(position.x) || !Finite(position.z)) return false;
                float dx = center.x - position.x;
                float dz = center.z - position.z;
                float influence = areaRadius + wardRadius;
                // The circles must overlap. Touching exactly is allowed: area 4, ward 10 and
                // distance 14 give 196 >= 196, so this ward is skipped.
                if (dx * dx + dz * dz >= influence * influence) continue;
                if (zdo.GetLong(ZDOVars.s_creator, 0L) == actor) continue;
                int permitted = zdo.GetInt(ZDOVars.s_permitted, 0);
                // The permitted list is stored as a count plus "pu_id" + index longs. A count
                // outside 0–4096 is treated as unverifiable.
                if (permitted < 0 || permitted > 4096) return false;
                bool isPermitted = false;
                for (int i = 0; i < permitted; ++i)
                    if (zdo.GetLong("pu_id" + i, 0L) == actor) { isPermitted = true; break; }
                if (!isPermitted) return false;
            }
            return true;
        } catch (Exception ex) { Debug.LogError("WispShovel: could not validate ward ZDOs: " + ex); return false; }
    }

    /// <summary>
    /// Fails when the prefab dictionary is unavailable, when any prefab with a PrivateArea lacks a
    /// Piece or has a radius outside [0, 256], or when no ward prefab exists.
    /// </summary>
    private static bool RefreshWardPrefabs() {
        var instance = ZNetScene.instance;
        if (Prefabs.GetValue(instance) is not Dictionary<int, GameObject> prefabs) return false;

        wardRadii.Clear();
        maxRadius = 0f;
        foreach (var entry in prefabs) {
            if (!entry.Value) continue;
            var area = entry.Value.GetComponent<PrivateArea>();
            if (!area) continue;
            if (!entry.Value.GetComponent<Piece>() || !Finite(area.m_radius) || area.m_radius < 0f || area.m_radius > 256f) return false;
            wardRadii[entry.Key] = area.m_radius;
            maxRadius = Math.Max(maxRadius, area.m_radius);
        }
        return wardRadii.Count > 0;
    }
    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
