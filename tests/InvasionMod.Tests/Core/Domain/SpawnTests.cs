/*
 * Checks where an invader may appear. Candidates walks a ring around the host from a start angle
 * and keeps at most the given number of walkable points. IsWalkable asks an ITerrainProbe for a
 * sample and refuses water, a set flag, or a point with no sample.
 */
using System;
using System.Collections.Generic;
using InvasionMod.Core.Domain.Spawn;
using Xunit;

namespace InvasionMod.Tests.Core.Domain
{
    public class SpawnSiteRulesTests
    {
        private sealed class Terrain : ITerrainProbe
        {
            /// <summary>
            /// By default every point samples a height of 40 with both flags clear. A test swaps At
            /// to shape the terrain, and null means that no sample exists.
            /// </summary>
            public Func<float, float, TerrainSample?> At = (x, z) => new TerrainSample(40f, false, false);

            /// <summary>
            /// Heights below 30 count as under water.
            /// </summary>
            public float WaterLevel => 30f;

            public bool TrySample(float x, float z, out TerrainSample sample)
            {
                TerrainSample? found = At(x, z);
                sample = found ?? default;
                return found.HasValue;
            }
        }

        [Fact]
        public void Candidates_ring_the_host_from_the_start_angle_up_to_max()
        {
            List<SpawnPoint> points = SpawnSiteRules.Candidates(new Terrain(), 1000f, 500f, 0f, 8);
            Assert.Equal(8, points.Count);
            // At start angle 0 the first point lies DefaultDistance along +x from the host with
            // the same z, at the sampled height of 40. The optional sixth argument sets the ring
            // distance, and a limit of 3 still gives 3 points.
            Assert.Equal(1000f + SpawnSiteRules.DefaultDistance, points[0].X, 2);
            Assert.Equal(500f, points[0].Z, 2);
            Assert.Equal(40f, points[0].Y);
            Assert.Equal(3, SpawnSiteRules.Candidates(new Terrain(), 0f, 0f, 0f, 3, 100f).Count);
        }

        [Fact]
        public void Only_walkable_points_within_3000_m_are_kept()
        {
            // Heights of 10 lie under the water level of 30, so only points past x = 900 can be
            // kept, and each must stay within MaxDistance of the host at the origin.
            Terrain terrain = new Terrain { At = (x, z) => x > 900f ? new TerrainSample(40f, false, false) : new TerrainSample(10f, false, false) };
            List<SpawnPoint> points = SpawnSiteRules.Candidates(terrain, 0f, 0f, 0f, 8, 300f);
            Assert.NotEmpty(points);
            Assert.All(points, p => Assert.True(p.X > 900f && Math.Sqrt(p.X * p.X + p.Z * p.Z) <= SpawnSiteRules.MaxDistance));
            // Terrain with no samples gives an empty list rather than failing.
            Assert.Empty(SpawnSiteRules.Candidates(new Terrain { At = (x, z) => null }, 0f, 0f, 0f, 8));
        }

        [Fact]
        public void Water_lava_and_obstructions_are_not_walkable()
        {
            Assert.True(SpawnSiteRules.IsWalkable(new Terrain(), 0f, 0f, out float height));
            Assert.Equal(40f, height);
            // 29 is just below the water level of 30, and each of the two flags blocks a point on
            // its own.
            Assert.False(SpawnSiteRules.IsWalkable(new Terrain { At = (x, z) => new TerrainSample(29f, false, false) }, 0f, 0f, out _));
            Assert.False(SpawnSiteRules.IsWalkable(new Terrain { At = (x, z) => new TerrainSample(40f, true, false) }, 0f, 0f, out _));
            Assert.False(SpawnSiteRules.IsWalkable(new Terrain { At = (x, z) => new TerrainSample(40f, false, true) }, 0f, 0f, out _));
        }
    }
}
