/*
 * Holds one terrain change request and converts it to and from a ZPackage, refusing any request
 * whose values are out of range. Create and TryRead both end in ValidateAndSetArea, which checks
 * every field, builds Area and rejects extents over 32. IsStillAllowed reruns that check against
 * another size limit. Write and TryRead must keep the same field order.
 */
using System;
using System.IO;
using UnityEngine;
using WispShovel.Core;
namespace WispShovel.Valheim {
    internal sealed class TerrainRequest {
        private const int ProtocolVersion = 1;
        /// <summary>
        /// Larger packages are refused before any field is read.
        /// </summary>
        private const int MaximumPackageBytes = 128;
        /// <summary>
        /// Sizes as sent, kept apart from Area so Write resends and revalidation checks the values
        /// as received.
        /// </summary>
        private float radius, square, width, length;
        public Guid Id { get; private set; }
        public ZDOID Actor { get; private set; }
        public Vector3 Center { get; private set; }
        public ToolMode Mode { get; private set; }
        public Area Area { get; private set; }
        public float Magnitude { get; private set; }
        private TerrainRequest() { }
        /// <summary>
        /// Throws ArgumentException for invalid values, unlike TryRead, which returns false.
        /// </summary>
        public static TerrainRequest Create(Guid id, ZDOID actor, Vector3 center, Vector3 forward, ToolState state, float magnitude, float serverMaxSize) {
            if (state == null) throw new ArgumentNullException(nameof(state));
            var result = new TerrainRequest { Id = id, Actor = actor, Center = center, Mode = state.Mode, Magnitude = magnitude, radius = (float)state.CircleRadius, square = (float)state.SquareSize, width = (float)state.RectangleWidth, length = (float)state.RectangleLength };
            result.ValidateAndSetArea(state.Shape, forward.x, forward.z, serverMaxSize); return result;
        }
        public ZPackage Write() {
            var p = new ZPackage(); p.Write(ProtocolVersion); foreach (var b in Id.ToByteArray()) p.Write(b); p.Write(Actor); p.Write(Center); p.Write((int)Mode); p.Write((int)Area.Shape); p.Write((float)Area.ForwardX); p.Write((float)Area.ForwardZ); p.Write(radius); p.Write(square); p.Write(width); p.Write(length); p.Write(Magnitude); return p;
        }
        /// <summary>
        /// Revalidates with the receiver's limit and rebuilds Area with it. For example, radius 10
        /// passes a limit of 100 but fails a limit of 8, since a radius may be at most half the
        /// limit.
        /// </summary>
        public bool IsStillAllowed(float serverMaxSize) {
            try { ValidateAndSetArea(Area.Shape, (float)Area.ForwardX, (float)Area.ForwardZ, serverMaxSize); return true; }
            catch (ArgumentException) { return false; }
        }
        public static bool TryRead(ZPackage pkg, float serverMaxSize, out TerrainRequest request) {
            request = null;
            // Requires reading from position 0, so a package that was partly read is refused.
            if (pkg == null || pkg.Size() > MaximumPackageBytes || pkg.GetPos() != 0) return false;
            try {
                if (pkg.ReadInt() != ProtocolVersion) return false;
                var idBytes = new byte[16]; for (var i = 0; i < idBytes.Length; i++) idBytes[i] = pkg.ReadByte();
                var r = new TerrainRequest { Id = new Guid(idBytes), Actor = pkg.ReadZDOID(), Center = pkg.ReadVector3(), Mode = (ToolMode)pkg.ReadInt() };
                var shape = (AreaShape)pkg.ReadInt(); var fx = pkg.ReadSingle(); var fz = pkg.ReadSingle();
                r.radius = pkg.ReadSingle(); r.square = pkg.ReadSingle(); r.width = pkg.ReadSingle(); r.length = pkg.ReadSingle(); r.Magnitude = pkg.ReadSingle();
                // Trailing bytes mean a different layout, so the request is refused.
                if (pkg.GetPos() != pkg.Size()) return false;
                r.ValidateAndSetArea(shape, fx, fz, serverMaxSize); request = r; return true;
            } catch (Exception exception) when (exception is IOException || exception is ArgumentException || exception is OverflowException) { return false; }
        }

        private void ValidateAndSetArea(AreaShape shape, float forwardX, float forwardZ, float serverMaxSize) {
            // Every size field is checked whatever the shape, so a circle request still needs
            // square, width and length in range.
            if (Id == Guid.Empty || Actor.IsNone() || !Finite(Center.x) || !Finite(Center.y) || !Finite(Center.z) || !Finite(serverMaxSize) || serverMaxSize < 0.2f || serverMaxSize > 100f || !Enum.IsDefined(typeof(ToolMode), Mode) || !Enum.IsDefined(typeof(AreaShape), shape) || !Finite(Magnitude) || Magnitude < 0.1f || Magnitude > 3f || !Finite(radius) || radius < 0.1f || radius > serverMaxSize / 2f || !ValidSide(square, serverMaxSize) || !ValidSide(width, serverMaxSize) || !ValidSide(length, serverMaxSize)) throw new ArgumentException("Invalid terrain request.");
            Area = new Area(shape, radius, square, width, length, serverMaxSize, forwardX, forwardZ);
            // For example, width 60 and length 30 give sqrt(4500) / 2 ≈ 33.5, which is refused
            // even though both sides fit a limit of 100.
            var extent = shape == AreaShape.Circle ? Area.Radius : Math.Sqrt(Area.Width * Area.Width + Area.Length * Area.Length) / 2;
            if (extent > 32d) throw new ArgumentException("Terrain request exceeds the currently supported extent.");
        }
        private static bool ValidSide(float side, float max) { return Finite(side) && side >= 0.1f && side <= max; }
        /// <summary>
        /// NaN would pass the range checks, because every comparison with it is false, so it is
        /// rejected here.
        /// </summary>
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
