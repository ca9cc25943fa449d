using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using WispShovel.Core;

namespace WispShovel.Valheim {
    internal static class TerrainProtection {
        // Location keeps its list in a private field. If that list cannot be read, terrain
        // protection is unknown and the check fails closed.
        private static readonly FieldInfo Locations = AccessTools.Field(typeof(Location), "s_allLocations") ?? throw new MissingFieldException(nameof(Location), "s_allLocations");
        internal static bool OutsideNoBuildLocations(Vector3 center, float radius) {
            // An unreadable list counts as protected.
            if (Locations.GetValue(null) is not List<Location> locations) return false;
            // Any no-build location overlapping the circle refuses the edit.
            foreach (var location in locations) if (location && location.m_noBuild && location.IsInside(center, radius, true)) return false;
            return true;
        }
    }
}
