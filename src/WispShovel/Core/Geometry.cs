using System;

namespace WispShovel.Core;

/// <summary>Footprint shape.</summary>
public enum AreaShape { Circle, Square, Longitudinal, Transverse }

/// <summary>A terrain footprint.</summary>
public readonly struct Area {
    public AreaShape Shape { get; }
    /// <summary>Circle radius in metres.</summary>
    public double Radius { get; }
    /// <summary>Footprint width in metres.</summary>
    public double Width { get; }
    /// <summary>Footprint length in metres.</summary>
    public double Length { get; }
    /// <summary>Forward X axis projected onto the horizontal plane.</summary>
    public double ForwardX { get; }
    /// <summary>Forward Z axis projected onto the horizontal plane.</summary>
    public double ForwardZ { get; }

    /// <summary>
    /// Sizes must be finite and positive: the radius is capped at half the maximum, each side at
    /// the maximum. A square is squareSize by squareSize; Longitudinal lays the length along the
    /// forward axis and the width across it, Transverse swaps the two. The forward vector is
    /// normalised, and a non-finite or zero forward throws.
    /// </summary>
    public Area(AreaShape shape, double circleRadius, double squareSize, double rectangleWidth, double rectangleLength, double maxSize, double forwardX, double forwardZ) {
        if (!Enum.IsDefined(typeof(AreaShape), shape)) throw new ArgumentOutOfRangeException(nameof(shape));
        if (!Finite(maxSize) || maxSize <= 0) throw new ArgumentOutOfRangeException(nameof(maxSize), "Size must be finite and positive.");
        double forward = Math.Sqrt(forwardX * forwardX + forwardZ * forwardZ);
        if (!Finite(forward) || forward == 0) throw new ArgumentException("Forward must be finite and non-zero.", nameof(forwardX));
        Shape = shape; ForwardX = forwardX / forward; ForwardZ = forwardZ / forward;
        Radius = ClampSize(circleRadius, maxSize / 2);
        double square = ClampSize(squareSize, maxSize), width = ClampSize(rectangleWidth, maxSize), length = ClampSize(rectangleLength, maxSize);
        (Width, Length) = shape switch {
            AreaShape.Circle => (2 * Radius, 2 * Radius),
            AreaShape.Square => (square, square),
            AreaShape.Longitudinal => (width, length),
            _ => (length, width)
        };
    }

    /// <summary>
    /// For non-circle shapes, the offset is projected onto the forward axis and onto its
    /// perpendicular, and each projection is compared with half the length and half the width.
    /// </summary>
    public bool Contains(double dx, double dz) {
        if (!Finite(dx) || !Finite(dz)) return false;
        if (Shape == AreaShape.Circle) return dx * dx + dz * dz <= Radius * Radius;
        double forward = dx * ForwardX + dz * ForwardZ;
        return Math.Abs(dx * ForwardZ - dz * ForwardX) <= Width / 2 && Math.Abs(forward) <= Length / 2;
    }

    /// <summary>Paving stones consumed by a road.</summary>
    public int PavingStoneCost() {
        // For a circle the radius is used, and for other shapes half the longer side. Examples:
        // radius 4 gives ceil(2.5) = 3 stones; an 8 m square gives ceil(4 - 1.5) = 3; radius 2
        // gives 1.
        double equivalentRadius = Shape == AreaShape.Circle
            ? Radius
            : Math.Max(Width, Length) / 2d;
        // Rounding to 4 places first keeps float noise from adding a stone: 2.5000001 would
        // otherwise cost ceil(1.0000001) = 2 instead of 1. The result is never below 1.
        return Math.Max(1, (int)Math.Ceiling(Math.Round(equivalentRadius, 4) - 1.5d));
    }

    private static bool Finite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);
    private static double ClampSize(double v, double max) => !Finite(v) || v <= 0 ? throw new ArgumentOutOfRangeException(nameof(v), "Size must be finite and positive.") : Math.Min(v, max);
}

public readonly struct ResourceCost {
    public int Silver {get;} public int Iron {get;} public int CoreWood {get;} public int Wisplight {get;}
    public ResourceCost(int silver, int iron, int coreWood, int wisplight) {
        if (silver < 0 || iron < 0 || coreWood < 0 || wisplight < 0) throw new ArgumentOutOfRangeException(nameof(silver));
        Silver = silver; Iron = iron; CoreWood = coreWood; Wisplight = wisplight;
    }
}

public sealed class ItemRules {
    private readonly ResourceCost[] costs; private readonly float[] durability;
    public ItemRules(ResourceCost[] costs, float[] durability) {
        // There is exactly one entry per quality level, 1 to 4.
        if (costs == null || costs.Length != 4) throw new ArgumentException("Four costs are required.", nameof(costs));
        if (durability == null || durability.Length != 4) throw new ArgumentException("Four durability values are required.", nameof(durability));
        foreach (var value in durability) if (float.IsNaN(value) || float.IsInfinity(value) || value <= 0f) throw new ArgumentOutOfRangeException(nameof(durability));
        this.costs = (ResourceCost[])costs.Clone(); this.durability = (float[])durability.Clone();
    }
    /// <summary>
    /// Array position is quality minus 1. For example, quality 1 costs 10 silver, 5 iron, 10 core
    /// wood and 1 wisplight, and has 500 durability.
    /// </summary>
    public static ItemRules Defaults() => new(new[]{new ResourceCost(10,5,10,1), new ResourceCost(2,2,4,0), new ResourceCost(4,3,6,0), new ResourceCost(6,4,8,0)}, new[]{500f,650f,800f,1000f});
    public ResourceCost CostForTargetQuality(int quality) => costs[Index(quality)];
    public float MaximumDurability(int quality) => durability[Index(quality)];
    /// <summary>
    /// Quality values outside 1 to 4 throw rather than wrap or clamp.
    /// </summary>
    private static int Index(int quality) => quality is >=1 and <=4 ? quality - 1 : throw new ArgumentOutOfRangeException(nameof(quality));
}
