/*
 * Applies a shovel action (dig, raise, level, path or road paint) by editing the terrain compiler
 * arrays of every heightmap chunk that overlaps an area, then saves those chunks. The three entry
 * points differ only in the authorization flags they pass to ApplyCore. Each passes
 * TerrainOutcomeIndeterminateException through and wraps any other exception in
 * TerrainActionFailedException. ApplyCore validates its input, records the prior values of
 * affected vertices, and runs the game's own terrain operation over a padded radius. It then puts
 * back vertices outside the area, drops vertices that did not change the intended way, and finally
 * updates counters and saves each remaining chunk.
 */
using System;
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using WispShovel.Core;

namespace WispShovel.Valheim
{
    /// <summary>
    /// Pairs a terrain ZDO id with its data revision read right after that chunk was saved;
    /// ApplyOwnerAuthorized collects these.
    /// </summary>
    internal readonly struct TerrainRevision
    {
        internal readonly ZDOID Id;
        internal readonly uint Revision;

        internal TerrainRevision(ZDOID id, uint revision)
        {
            Id = id;
            Revision = revision;
        }
    }

    /// <summary>
    /// Wraps failures thrown before saving starts; any compiler edits made by then have been rolled
    /// back.
    /// </summary>
    internal sealed class TerrainActionFailedException : Exception
    {
        public TerrainActionFailedException(Exception inner) : base("Terrain action was rolled back before saving.", inner) { }
    }

    /// <summary>
    /// Signals that terrain may be partly changed or partly saved, either because rollback failed
    /// or because the save loop failed.
    /// </summary>
    internal sealed class TerrainOutcomeIndeterminateException : Exception
    {
        public TerrainOutcomeIndeterminateException(Exception inner) : base("Terrain action outcome is indeterminate.", inner) { }
    }

    internal static class LocalTerrainMutation
    {
        /// <summary>
        /// Tolerance for comparing paint channels and heights before and after an edit.
        /// </summary>
        private const float Epsilon = 0.0001f;
        /// <summary>
        /// All fields and methods are resolved when the class initializes, and a missing member
        /// throws there, so no action runs with only some members found.
        /// </summary>
        private static readonly FieldInfo Initialized = RequiredField("m_initialized");
        private static readonly FieldInfo HeightmapField = RequiredField("m_hmap");
        private static readonly FieldInfo Width = RequiredField("m_width");
        private static readonly FieldInfo Level = RequiredField("m_levelDelta");
        private static readonly FieldInfo Smooth = RequiredField("m_smoothDelta");
        private static readonly FieldInfo ModifiedHeight = RequiredField("m_modifiedHeight");
        private static readonly FieldInfo Paint = RequiredField("m_paintMask");
        private static readonly FieldInfo ModifiedPaint = RequiredField("m_modifiedPaint");
        private static readonly FieldInfo Operations = RequiredField("m_operations");
        private static readonly FieldInfo LastPoint = RequiredField("m_lastOpPoint");
        private static readonly FieldInfo LastRadius = RequiredField("m_lastOpRadius");
        private static readonly MethodInfo Save = AccessTools.Method(typeof(TerrainComp), "Save", new[] { typeof(bool) })
            ?? throw new MissingMethodException("TerrainComp.Save(bool)");
        private static readonly MethodInfo RaiseTerrain = AccessTools.Method(typeof(TerrainComp), "RaiseTerrain",
            new[] { typeof(Vector3), typeof(float), typeof(float), typeof(bool), typeof(float) })
            ?? throw new MissingMethodException("TerrainComp.RaiseTerrain");
        private static readonly MethodInfo LevelTerrain = AccessTools.Method(typeof(TerrainComp), "LevelTerrain",
            new[] { typeof(Vector3), typeof(float), typeof(bool) }) ?? throw new MissingMethodException("TerrainComp.LevelTerrain");
        private static readonly MethodInfo PaintCleared = AccessTools.Method(typeof(TerrainComp), "PaintCleared",
            new[] { typeof(Vector3), typeof(Vector3), typeof(TerrainOp.Settings) })
            ?? throw new MissingMethodException("TerrainComp.PaintCleared");

        private static FieldInfo RequiredField(string name)
            => AccessTools.Field(typeof(TerrainComp), name) ?? throw new MissingFieldException("TerrainComp", name);

        /// <summary>
        /// Without the server or owner flag, ApplyCore needs single-player mode and a local player.
        /// </summary>
        internal static bool Apply(Vector3 center, Area area, ToolMode mode, float magnitude)
        {
            try { return ApplyCore(center, area, mode, magnitude, false); }
            catch (TerrainOutcomeIndeterminateException) { throw; }
            catch (Exception exception) { throw new TerrainActionFailedException(exception); }
        }

        /// <summary>
        /// Requires this instance to be the server; ApplyCore then skips the local player
        /// requirement and the private-area access check.
        /// </summary>
        internal static bool ApplyServerAuthorized(Vector3 center, Area area, ToolMode mode, float magnitude)
        {
            try { return ApplyCore(center, area, mode, magnitude, true); }
            catch (TerrainOutcomeIndeterminateException) { throw; }
            catch (Exception exception) { throw new TerrainActionFailedException(exception); }
        }

        /// <summary>
        /// Allowed outside single-player mode when a local player exists. Each saved chunk adds a
        /// revision, so if saving fails midway, the list holds only the chunks saved so far.
        /// </summary>
        internal static bool ApplyOwnerAuthorized(Vector3 center, Area area, ToolMode mode, float magnitude,
            List<TerrainRevision> revisions)
        {
            if (revisions == null) throw new ArgumentNullException("revisions");
            try { return ApplyCore(center, area, mode, magnitude, false, true, revisions); }
            catch (TerrainOutcomeIndeterminateException) { throw; }
            catch (Exception exception) { throw new TerrainActionFailedException(exception); }
        }

        private static bool ApplyCore(Vector3 center, Area area, ToolMode mode, float magnitude, bool serverAuthorized,
            bool ownerAuthorized = false, List<TerrainRevision> revisions = null)
        {
            if (!ZNet.instance) return false;
            // A non-server call always needs a local player; without the owner flag it also needs
            // single-player mode.
            if (serverAuthorized ? !ZNet.instance.IsServer() : (!ownerAuthorized && !ZNet.IsSinglePlayer ||
                !Player.m_localPlayer)) return false;
            // The range check runs for every mode, although only raise uses magnitude.
            if (float.IsNaN(magnitude) || float.IsInfinity(magnitude) || magnitude < .1f || magnitude > 3f)
                throw new ArgumentOutOfRangeException("magnitude");
            if (!Enum.IsDefined(typeof(ToolMode), mode)) throw new ArgumentOutOfRangeException("mode");
            // A rectangle uses half its diagonal so the circle covers every corner; for example,
            // width 6 and length 8 give sqrt(36 + 64) / 2 = 5.
            float extent = area.Shape == AreaShape.Circle ? (float)area.Radius : (float)Math.Sqrt(area.Width * area.Width + area.Length * area.Length) / 2f;
            // An extent that is out of range returns false instead of throwing.
            if (float.IsNaN(extent) || float.IsInfinity(extent) || extent <= 0f || extent > 32f) return false;
            if (!TerrainProtection.OutsideNoBuildLocations(center, extent)) return false;
            if (!serverAuthorized && !PrivateArea.CheckAccess(center, extent, false, true)) return false;
            var maps = new List<Heightmap>();
            // The extra unit finds chunks whose vertices lie just past the extent.
            Heightmap.FindHeightmap(center, extent + 1f, maps);
            if (maps.Count == 0) return false;

            var chunks = new List<Chunk>();
            var seen = new HashSet<Heightmap>();
            foreach (var map in maps)
            {
                // The set skips a heightmap listed twice, so a chunk is never sampled or edited
                // twice.
                if (!map || !seen.Add(map)) continue;
                var compiler = map.GetAndCreateTerrainCompiler();
                // One chunk that is unowned, not initialized, or tied to another heightmap aborts
                // the whole action before anything changes.
                if (!compiler || !compiler.IsOwner() || !(bool)Initialized.GetValue(compiler) ||
                    HeightmapField.GetValue(compiler) != map) return false;
                var chunk = new Chunk { Map = map, Compiler = compiler,
                    Level = (float[])Level.GetValue(compiler), Smooth = (float[])Smooth.GetValue(compiler),
                    ModifiedHeight = (bool[])ModifiedHeight.GetValue(compiler), Paint = (Color[])Paint.GetValue(compiler),
                    ModifiedPaint = (bool[])ModifiedPaint.GetValue(compiler) };
                // The grid has width + 1 vertices per side, so every array must hold count × count
                // entries; for example, width 2 gives 3 × 3 = 9.
                var width = (int)Width.GetValue(compiler); var count = width + 1;
                if (width != map.m_width || chunk.Level.Length != count * count || chunk.Smooth.Length != count * count ||
                    chunk.ModifiedHeight.Length != count * count || chunk.Paint.Length != count * count ||
                    chunk.ModifiedPaint.Length != count * count) throw new InvalidOperationException("Unexpected terrain compiler dimensions.");
                map.WorldToVertex(center, out var x0, out var z0);
                // Searches a square padded by one vertex spacing; for example, extent 5 and scale
                // 1 give 6 vertices each way from the center, clamped to the grid.
                var radiusVertices = Mathf.CeilToInt((extent + map.m_scale) / map.m_scale);
                for (var y = Math.Max(0, z0 - radiusVertices); y <= Math.Min(width, z0 + radiusVertices); y++)
                    for (var x = Math.Max(0, x0 - radiusVertices); x <= Math.Min(width, x0 + radiusVertices); x++)
                    {
                        var paintsVertexMask = mode == ToolMode.Road || mode == ToolMode.Path;
                        var pos = paintsVertexMask ? map.VertexMaskToWorld(x, y) :
                            map.transform.position + new Vector3((x - width * .5f) * map.m_scale, 0f, (y - width * .5f) * map.m_scale);
                        var delta = pos - center;
                        if (!area.Contains(delta.x, delta.z)) continue;
                        // Arrays are row-major, so vertex (x, y) sits at y × count + x.
                        var index = y * count + x;
                        var sample = new Sample { Index = index, X = x, Y = y };
                        if (paintsVertexMask)
                        {
                            sample.Paint = chunk.Paint[index]; sample.Modified = chunk.ModifiedPaint[index];
                            var before = map.GetPaintMask(x, y); sample.VisiblePaint = before;
                            var wanted = mode == ToolMode.Path ? Heightmap.m_paintMaskDirt : Heightmap.m_paintMaskPaved;
                            // A vertex that already shows the wanted paint is not recorded, so the
                            // action neither touches it nor counts it as a change.
                            if (Mathf.Abs(before.r - wanted.r) < Epsilon && Mathf.Abs(before.g - wanted.g) < Epsilon &&
                                Mathf.Abs(before.b - wanted.b) < Epsilon) continue;
                        }
                        else
                        {
                            sample.Level = chunk.Level[index]; sample.Smooth = chunk.Smooth[index];
                            // Keeps the prior level, smooth and modified values for Restore, and
                            // the visible height for the change check after editing.
                            sample.Modified = chunk.ModifiedHeight[index]; sample.Height = map.GetHeight(x, y);
                        }
                        chunk.Samples.Add(sample);
                    }
                // Chunks with nothing to change are left out and never edited or saved.
                if (chunk.Samples.Count > 0) chunks.Add(chunk);
            }
            if (chunks.Count == 0) return false;

            var paintMode = mode == ToolMode.Road || mode == ToolMode.Path;
            try
            {
                foreach (var chunk in chunks)
                {
                    if (paintMode)
                    {
                        chunk.Map.WorldToVertexMask(center, out var x0, out var z0);
                        var maskRadiusVertices = Mathf.CeilToInt((extent + chunk.Map.m_scale) / chunk.Map.m_scale);
                        // If the padded square lies strictly inside the mask grid, the game's
                        // PaintCleared is used and every untargeted entry is reverted afterwards.
                        // Otherwise the wanted color is written straight into the targeted
                        // entries.
                        var insideMask = x0 - maskRadiusVertices > 0 && z0 - maskRadiusVertices > 0 &&
                            x0 + maskRadiusVertices < chunk.Map.m_width && z0 + maskRadiusVertices < chunk.Map.m_width;
                        if (insideMask)
                        {
                            // These full copies serve both the revert below and the rollback in
                            // the catch block.
                            chunk.PaintBefore = (Color[])chunk.Paint.Clone();
                            chunk.PaintModifiedBefore = (bool[])chunk.ModifiedPaint.Clone();
                            var targeted = new bool[chunk.Paint.Length];
                            foreach (var sample in chunk.Samples) targeted[sample.Index] = true;
                            var paintSettings = new TerrainOp.Settings { m_level = false, m_raise = false, m_smooth = false,
                                m_paintCleared = true, m_paintType = mode == ToolMode.Path ? TerrainModifier.PaintType.Dirt : TerrainModifier.PaintType.Paved,
                                m_paintRadius = extent + chunk.Map.m_scale, m_paintStrength = 1f, m_paintExp = 0f, m_halfOffset = false };
                            PaintCleared.Invoke(chunk.Compiler, new object[] { center, Vector3.zero, paintSettings });
                            for (var i = 0; i < targeted.Length; i++) if (!targeted[i])
                                {
                                    chunk.Paint[i] = chunk.PaintBefore[i];
                                    chunk.ModifiedPaint[i] = chunk.PaintModifiedBefore[i];
                                }
                        }
                        else foreach (var sample in chunk.Samples)
                            {
                                var current = chunk.Map.GetPaintMask(sample.X, sample.Y);
                                var wanted = mode == ToolMode.Path ? Heightmap.m_paintMaskDirt : Heightmap.m_paintMaskPaved;
                                // Only RGB takes the wanted paint, and the existing alpha is kept.
                                chunk.Paint[sample.Index] = new Color(wanted.r, wanted.g, wanted.b, current.a);
                                chunk.ModifiedPaint[sample.Index] = true;
                            }
                    }
                    if (!paintMode)
                    {
                        // Snapshots taken before the game operation, used to put back vertices
                        // outside the area and for rollback.
                        chunk.LevelBefore = (float[])chunk.Level.Clone();
                        chunk.SmoothBefore = (float[])chunk.Smooth.Clone();
                        chunk.ModifiedHeightBefore = (bool[])chunk.ModifiedHeight.Clone();
                        // The radius is padded by one vertex spacing, and the scan below reverts
                        // whatever falls outside the area.
                        if (mode == ToolMode.Level) LevelTerrain.Invoke(chunk.Compiler, new object[] { center, extent + chunk.Map.m_scale, true });
                        else
                        {
                            // Dig always uses the fixed DigDepth, 0.5 down; magnitude applies only to raise.
                            float delta = mode == ToolMode.Dig ? -(float)ToolState.DigDepth : magnitude;
                            RaiseTerrain.Invoke(chunk.Compiler, new object[] { center, extent + chunk.Map.m_scale, delta,
                                true, 0f });
                        }
                        var width = chunk.Map.m_width; var count = width + 1;
                        // Scans the whole grid, not only the sampled square, so any change the
                        // padded operation made outside the area is reverted.
                        for (var y = 0; y <= width; y++) for (var x = 0; x <= width; x++)
                            {
                                var pos = chunk.Map.transform.position + new Vector3((x - width * .5f) * chunk.Map.m_scale, 0f, (y - width * .5f) * chunk.Map.m_scale);
                                var delta = pos - center;
                                if (!area.Contains(delta.x, delta.z))
                                {
                                    var index = y * count + x;
                                    chunk.Level[index] = chunk.LevelBefore[index]; chunk.Smooth[index] = chunk.SmoothBefore[index];
                                    chunk.ModifiedHeight[index] = chunk.ModifiedHeightBefore[index];
                                }
                            }
                    }
                    // Called after each chunk's edit and before the next loop reads heights and
                    // paint back from the map.
                    chunk.Map.Poke(0, paintMode);
                }
                foreach (var chunk in chunks)
                {
                    var any = false;
                    // Walks backwards so RemoveAt does not skip the next sample.
                    for (var i = chunk.Samples.Count - 1; i >= 0; i--)
                    {
                        var sample = chunk.Samples[i];
                        bool changed;
                        if (paintMode)
                        {
                            var current = chunk.Map.GetPaintMask(sample.X, sample.Y);
                            changed = Mathf.Abs(current.r - sample.VisiblePaint.r) > Epsilon ||
                                Mathf.Abs(current.g - sample.VisiblePaint.g) > Epsilon ||
                                Mathf.Abs(current.b - sample.VisiblePaint.b) > Epsilon;
                        }
                        else
                        {
                            var difference = chunk.Map.GetHeight(sample.X, sample.Y) - sample.Height;
                            // Dig counts only a drop and raise only a rise; level accepts either
                            // direction.
                            changed = mode == ToolMode.Level ? Mathf.Abs(difference) > Epsilon :
                                mode == ToolMode.Dig ? difference < -Epsilon : difference > Epsilon;
                        }
                        // A vertex that did not move the intended way is restored to its prior
                        // values and dropped; for example, a raised vertex whose height did not
                        // rise.
                        if (!changed) { Restore(chunk, sample, paintMode); chunk.Samples.RemoveAt(i); any = true; }
                    }
                    // Pokes again only if a vertex was restored after the first poke.
                    if (any) chunk.Map.Poke(0, paintMode);
                }
                // Chunks left with no samples are not saved.
                chunks.RemoveAll(chunk => chunk.Samples.Count == 0);
            }
            catch (Exception exception)
            {
                // Full snapshots are preferred; where none exist, as in the direct paint path or
                // when the failure came before the snapshot, each sample is restored on its own.
                try
                {
                    foreach (var chunk in chunks)
                    {
                        if (!paintMode && chunk.LevelBefore != null && chunk.SmoothBefore != null && chunk.ModifiedHeightBefore != null)
                        {
                            Array.Copy(chunk.LevelBefore, chunk.Level, chunk.Level.Length);
                            Array.Copy(chunk.SmoothBefore, chunk.Smooth, chunk.Smooth.Length);
                            Array.Copy(chunk.ModifiedHeightBefore, chunk.ModifiedHeight, chunk.ModifiedHeight.Length);
                        }
                        else if (paintMode && chunk.PaintBefore != null && chunk.PaintModifiedBefore != null)
                        {
                            Array.Copy(chunk.PaintBefore, chunk.Paint, chunk.Paint.Length);
                            Array.Copy(chunk.PaintModifiedBefore, chunk.ModifiedPaint, chunk.ModifiedPaint.Length);
                        }
                        else foreach (var sample in chunk.Samples) Restore(chunk, sample, paintMode);
                        chunk.Map.Poke(0, paintMode);
                    }
                }
                catch (Exception rollbackException)
                {
                    // Both the original and the rollback exceptions are kept, because the terrain
                    // state is then unknown.
                    throw new TerrainOutcomeIndeterminateException(new AggregateException(exception, rollbackException));
                }
                // Rethrows the original exception, which the entry points wrap as
                // TerrainActionFailedException since rollback succeeded.
                throw;
            }
            // Every sample was dropped, so nothing is saved and the action reports no effect.
            if (chunks.Count == 0) return false;
            try
            {
                foreach (var chunk in chunks)
                {
                    // The operation count and last point and radius are updated on each compiler
                    // before its own save.
                    Operations.SetValue(chunk.Compiler, (int)Operations.GetValue(chunk.Compiler) + 1);
                    LastPoint.SetValue(chunk.Compiler, center); LastRadius.SetValue(chunk.Compiler, extent);
                    Save.Invoke(chunk.Compiler, new object[] { false });
                    if (revisions != null)
                    {
                        var netView = chunk.Compiler.GetComponent<ZNetView>();
                        // Checked after the save, so a failure here leaves earlier chunks saved,
                        // and the catch reports it as indeterminate.
                        if (!netView || !netView.IsValid() || !netView.IsOwner()) throw new InvalidOperationException("Terrain ownership changed while saving.");
                        var zdo = netView.GetZDO(); revisions.Add(new TerrainRevision(zdo.m_uid, zdo.DataRevision));
                        ZDOMan.instance.ForceSendZDO(zdo.m_uid);
                    }
                }
            }
            catch (Exception exception) { throw new TerrainOutcomeIndeterminateException(exception); }
            // The action is already saved, so a clutter refresh failure is only logged and the
            // method still returns true.
            try { if (ClutterSystem.instance) ClutterSystem.instance.ResetGrass(center, extent); }
            catch (Exception exception) { Debug.LogWarning("WispShovel: could not refresh clutter: " + exception.Message); }
            return true;
        }

        /// <summary>
        /// The array fields hold the compiler's own arrays, so writes through them change the
        /// terrain directly; the Before arrays stay null until a snapshot is taken.
        /// </summary>
        private sealed class Chunk
        {
            public Heightmap Map;
            public TerrainComp Compiler;
            public float[] Level, Smooth, LevelBefore, SmoothBefore;
            public bool[] ModifiedHeight, ModifiedHeightBefore;
            public Color[] Paint, PaintBefore;
            public bool[] ModifiedPaint, PaintModifiedBefore;
            public readonly List<Sample> Samples = new List<Sample>();
        }

        /// <summary>
        /// Prior state of one vertex: level, smooth and height for height modes, or stored and
        /// visible paint for paint modes.
        /// </summary>
        private struct Sample
        {
            public int Index, X, Y; public float Level, Smooth, Height; public bool Modified;
            public Color Paint, VisiblePaint;
        }

        /// <summary>
        /// Writes back only the entry at the sample's index, using the fields that match the mode.
        /// </summary>
        private static void Restore(Chunk chunk, Sample sample, bool paintOnly)
        {
            if (paintOnly) { chunk.Paint[sample.Index] = sample.Paint; chunk.ModifiedPaint[sample.Index] = sample.Modified; }
            else { chunk.Level[sample.Index] = sample.Level; chunk.Smooth[sample.Index] = sample.Smooth; chunk.ModifiedHeight[sample.Index] = sample.Modified; }
        }
    }
}
