/*
 * Checks whether a terrain request attributed to a network sender may be carried out.
 * TryResolveIdentity ties the sender to the actor's ZDO and reads its stored player ID.
 * TryResolveActor builds on it to find the live Player with the same owner and ID. CanModify then
 * checks the target area against reach, loaded zones, no-build locations and wards, using
 * PrivateArea's non-public members looked up once by reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WispShovel.Valheim
{
    internal static class RemoteAccessValidator
    {
        /// <summary>
        /// A missing member throws while the type initialises, so every later call into this class
        /// fails instead of running with a null member.
        /// </summary>
        private static readonly FieldInfo Areas = AccessTools.Field(typeof(PrivateArea), "m_allAreas") ?? throw new MissingFieldException("PrivateArea", "m_allAreas");
        private static readonly FieldInfo WardPiece = AccessTools.Field(typeof(PrivateArea), "m_piece") ?? throw new MissingFieldException("PrivateArea", "m_piece");
        private static readonly MethodInfo IsEnabled = RequiredMethod("IsEnabled", Type.EmptyTypes);
        private static readonly MethodInfo IsInside = RequiredMethod("IsInside", new[] { typeof(Vector3), typeof(float) });
        private static readonly MethodInfo IsPermitted = RequiredMethod("IsPermitted", new[] { typeof(long) });

        internal static bool TryResolveActor(long sender, ZDOID actorId, out Player player, out long playerId)
        {
            player = null;
            playerId = 0;
            if (!TryResolveIdentity(sender, actorId, out playerId) || !ZNetScene.instance)
                return false;
            GameObject character = ZNetScene.instance.FindInstance(actorId);
            if (!character) return false;
            ZNetView view = character.GetComponent<ZNetView>();
            player = character.GetComponent<Player>();
            // The scene object must be owned by the sender, and its Player component must carry
            // the same ID as the ZDO; otherwise the request is refused.
            if (!view || !view.IsValid() || view.GetZDO().GetOwner() != sender || !player)
                return false;
            return player.GetPlayerID() == playerId;
        }

        internal static bool TryResolveIdentity(long sender, ZDOID actorId, out long playerId)
        {
            playerId = 0;
            if (sender == 0 || actorId.IsNone() || !ZNet.instance || ZDOMan.instance == null)
                return false;
            // A request from this machine is matched against the local player's ZDOID, and one
            // from another peer against the character ID recorded for that peer.
            if (sender == ZNet.GetUID())
            {
                if (!Player.m_localPlayer || Player.m_localPlayer.GetZDOID() != actorId)
                    return false;
            }
            else
            {
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                if (peer == null || peer.m_characterID != actorId)
                    return false;
            }
            ZDO actorZdo = ZDOMan.instance.GetZDO(actorId);
            if (actorZdo == null || actorZdo.GetOwner() != sender)
                return false;
            playerId = actorZdo.GetLong(ZDOVars.s_playerID, 0L);
            return playerId != 0;
        }

        internal static bool CanModify(Player player, long playerId, Vector3 center, float radius)
        {
            // NaN fails both radius <= 0 and radius > 32, so the Finite checks are what reject it;
            // the radius must lie in (0, 32].
            if (!player || player.IsDead() || playerId == 0
                || !Finite(center.x) || !Finite(center.y) || !Finite(center.z) || !Finite(radius) || radius <= 0f || radius > 32f)
                return false;
            Vector3 eye = player.GetEyePoint();
            // The center must be strictly closer than the player's placement distance; with a
            // distance of 8, a point exactly 8 from the eye point is refused.
            if (!Finite(eye.x) || !Finite(eye.y) || !Finite(eye.z) || !Finite(player.m_maxPlaceDistance)
                || player.m_maxPlaceDistance <= 0f || Vector3.Distance(eye, center) >= player.m_maxPlaceDistance)
                return false;
            // Every zone reaching 64 beyond the radius must be loaded, so a radius of 4 checks
            // zones up to 68 out along x and z.
            if (!SurroundingZonesLoaded(center, radius + 64f))
                return false;
            if (!TerrainProtection.OutsideNoBuildLocations(center, radius))
                return false;
            List<PrivateArea> wards = Areas.GetValue(null) as List<PrivateArea>;
            if (wards == null) return false;
            // Every enabled ward overlapping the area must be created by the player or permit
            // them; a ward without a readable Piece refuses the request, and an empty ward list
            // allows it.
            foreach (PrivateArea ward in wards)
            {
                if (ward && (bool)IsEnabled.Invoke(ward, null) && (bool)IsInside.Invoke(ward, new object[] { center, radius }))
                {
                    Piece wardPiece = WardPiece.GetValue(ward) as Piece;
                    if (!wardPiece) return false;
                    if (wardPiece.GetCreator() != playerId && !(bool)IsPermitted.Invoke(ward, new object[] { playerId })) return false;
                }
            }
            return true;
        }

        private static bool SurroundingZonesLoaded(Vector3 center, float radius)
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (!zones) return false;
            // The corners of the square around the center give the zone range, which is checked
            // inclusively along both axes.
            Vector2s minimum = ZoneSystem.GetZone(center - new Vector3(radius, 0f, radius));
            Vector2s maximum = ZoneSystem.GetZone(center + new Vector3(radius, 0f, radius));
            for (int x = minimum.x; x <= maximum.x; ++x)
            for (int y = minimum.y; y <= maximum.y; ++y)
                if (!zones.IsZoneLoaded(new Vector2s(x, y))) return false;
            return true;
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private static MethodInfo RequiredMethod(string name, Type[] parameters)
        {
            return AccessTools.Method(typeof(PrivateArea), name, parameters)
                ?? throw new MissingMethodException("PrivateArea", name);
        }
    }
}
