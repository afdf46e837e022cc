/*
 * Computes where favourites sit on the radial menu: eight 45° sectors around a hub, each filled
 * ring by ring outward from the center. RingRadius and RingAngleStep fix each ring's geometry,
 * RingCapacity turns that into a per-ring item limit, and ComputeSector, RingsUsed and
 * SectorTotalCapacity all build on that limit. Size arrays hold item counts per sector in flat
 * sector order, which SectorOffset and TotalItems index into. Angles are in degrees with y
 * pointing down, so −90° is up and angles grow clockwise.
 */
using System;
using System.Drawing;

namespace GHRadialDrawer
{
    /// <summary>
    /// Pure layout math for the radial menu: sector angles, ring radii, per-ring
    /// item capacity, total visible-item count, and ring count actually used.
    /// No UI dependencies—easy to unit-test if needed.
    /// </summary>
    internal static class RadialMenuLayout
    {
        /* Layout constants */
        public const float HubRadius = 30f;
        /// <summary>
        /// Ring r lies 54 + 38·r from the hub, so ring 0 is at 54, ring 1 at 92 and the last ring
        /// (9) at 396.
        /// </summary>
        public const float FirstRingRadius = 54f;
        public const float RingStep = 38f;
        public const int MaxRings = 10;
        public const float IconSize = 26f;
        public const float IconSpacing = 34f;
        public const float HoverRadius = 22f;
        /// <summary>
        /// Minimum distance RingCapacity allows between the outermost icon center on a ring and its
        /// sector's boundary ray.
        /// </summary>
        public const float EdgeMargin = 15f;
        public const int SectorCount = 8;                 // N, NE, E, SE, S, SW, W, NW
        public const float SectorAngle = 45f;
        public const int ProgressRingSize = 56;

        /* Angular center of a sector; sector 0 = N (−90°), going clockwise. */
        public static float SectorCenterAngle(int sector)
        {
            // Sector 2 gives 0° (east) and sector 4 gives 90°, which points down on screen.
            return -90f + sector * SectorAngle;
        }

        /* Leading edge angle of a sector: half a sector before its center. */
        public static float SectorEdgeAngle(int sector)
        {
            return SectorCenterAngle(sector) - SectorAngle / 2f;
        }

        /* Radial distance of a ring from the hub center. */
        public static float RingRadius(int ring)
        {
            return FirstRingRadius + ring * RingStep;
        }

        /* The step, in degrees of arc, between two adjacent items on the same ring. */
        public static float RingAngleStep(int ring)
        {
            float radius = RingRadius(ring);
            // The chord angle 2·asin(spacing/2/radius) keeps adjacent centers IconSpacing (34)
            // apart; ring 0 gives about 36.7° and ring 1 about 21.3°.
            return 2f * (float)Math.Asin(IconSpacing / 2f / radius) * 180f / (float)Math.PI;
        }

        /* Maximum items per ring; outer circumferences fit more. */
        public static int RingCapacity(int ring)
        {
            if (ring < 0 || ring >= MaxRings) return 0;
            float radius = RingRadius(ring);
            float sectorHalf = SectorAngle / 2f * (float)Math.PI / 180f;  /* 22.5 deg in rad */
            float angleStep = RingAngleStep(ring) * (float)Math.PI / 180f;

            // Ring r holds at most r+1 items, and the loop stops at the first count whose
            // outermost item would fall closer than EdgeMargin to the sector edge. Ring 1 with
            // n=2: step ≈ 0.372 rad, halfSpan ≈ 0.186, 92·sin(0.393 − 0.186) ≈ 18.9 ≥ 15, so its
            // capacity is 2.
            int capacity = 1;
            for (int n = 2; n <= ring + 1; n++)
            {
                float halfSpan = (n - 1) / 2f * angleStep;
                float minSine = radius * (float)Math.Sin(sectorHalf - halfSpan);
                if (minSine < EdgeMargin) break;
                capacity = n;
            }
            return capacity;
        }

        /* Maximum total items a sector can hold across all rings. */
        public static int SectorTotalCapacity()
        {
            int total = 0;
            for (int r = 0; r < MaxRings; r++)
                total += RingCapacity(r);
            return total;
        }

        /* Sweep in degrees for the progress arc, clamped to a full circle. */
        public static float ProgressSweepDegrees(float progress)
        {
            // Negated comparisons make NaN clamp to 0 as well; 0.25 gives 90°.
            if (!(progress >= 0f)) progress = 0f;
            if (!(progress <= 1f)) progress = 1f;
            return progress * 360f;
        }

        /* Rings needed to place `count` items (capped at MaxRings). */
        public static int RingsUsed(int count)
        {
            int rings = 0;
            int remaining = count;
            // A count of 3 fills ring 0 with 1 and ring 1 with 2, giving 2 rings; zero or negative
            // counts give 0.
            while (remaining > 0 && rings < MaxRings)
            {
                remaining -= RingCapacity(rings);
                rings++;
            }
            return rings;
        }

        /* Outer canvas half-extent so tips / highlights / progress ring all fit. */
        public static float SectorOuterRadius(int maxDepth)
        {
            if (maxDepth <= 0)
                return FirstRingRadius + 3f;          /* enough for progress ring alone */
            // A maxDepth of 2 gives 92 + 13 + 10 = 115.
            return RingRadius(maxDepth - 1) + IconSize / 2f + 10f; /* icon + hover highlight */
        }

        /*
         * Distribute each sector's items across rings using capped capacities. Writes
         * up to `pts.Length` coordinates into `pts` in flat sector-then-ring order.
         */
        public static void ComputeSector(int[] sizes, PointF[] pts)
        {
            int next = 0;
            for (int s = 0; s < sizes.Length && s < SectorCount; s++)
            {
                float sectorCenter = SectorCenterAngle(s) * (float)Math.PI / 180f;
                int sectorRemaining = sizes[s];
                // Each sector restarts at ring 0; items beyond a sector's total capacity get no
                // point.
                for (int ring = 0; ring < MaxRings && sectorRemaining > 0 && next < pts.Length; ring++)
                {
                    int cap = Math.Min(RingCapacity(ring), sectorRemaining);
                    float radius = RingRadius(ring);
                    float angStep = RingAngleStep(ring) * (float)Math.PI / 180f;
                    for (int j = 0; j < cap && next < pts.Length; j++, next++)
                    {
                        // Items center on the sector's axis: with cap 2 they sit at −0.5 and +0.5
                        // steps from it.
                        float a = sectorCenter + (j - (cap - 1) / 2f) * angStep;
                        // Coordinates are relative to the hub center at the origin.
                        pts[next] = new PointF(radius * (float)Math.Cos(a),
                                             radius * (float)Math.Sin(a));
                    }
                    sectorRemaining -= cap;
                }
            }
        }

        /* Sum of `sizes[0..n]`. */
        public static int TotalItems(int[] sizes)
        {
            int total = 0;
            for (int i = 0; i < sizes.Length; i++) total += sizes[i];
            return total;
        }

        /* Index of the first item belonging to `sector` in a flat list. */
        public static int SectorOffset(int[] sizes, int sector)
        {
            int off = 0;
            // Sizes {2,3,1} and sector 2 give 5; sectors past the array end add nothing.
            for (int s = 0; s < sector && s < sizes.Length; s++) off += sizes[s];
            return off;
        }
    }
}
