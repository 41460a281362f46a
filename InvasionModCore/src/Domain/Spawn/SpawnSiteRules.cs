using System;
using System.Collections.Generic;

namespace InvasionMod.Core.Domain.Spawn
{
    /// <summary>
    /// Where an invader may appear around the host: dry, solid ground, not lava, never farther
    /// than MaxDistance from him.
    /// </summary>
    public static class SpawnSiteRules
    {
        public const float MaxDistance = 3000f;

        public const float DefaultDistance = 200f;

        /// <summary>Directions tried on each ring, evenly spread from the start angle.</summary>
        public const int Bearings = 8;

        /// <summary>
        /// Up to max walkable points around (x, z): a ring at distance, starting at startAngle
        /// (radians) and going round, then rings twice as far, while within MaxDistance. The
        /// nearest come first; Y is the sampled height.
        /// </summary>
        public static List<SpawnPoint> Candidates(ITerrainProbe planned, float x, float z, float startAngle, int max,
            float distance = DefaultDistance)
        {
            List<SpawnPoint> result = new List<SpawnPoint>();
            if (planned == null || distance <= 0f)
            {
                return result;
            }

            for (float radius = distance; radius <= MaxDistance && result.Count < max; radius *= 2f)
            {
                for (int i = 0; i < Bearings && result.Count < max; i++)
                {
                    double angle = startAngle + i * 2.0 * Math.PI / Bearings;
                    float px = x + (float)(Math.Cos(angle) * radius);
                    float pz = z + (float)(Math.Sin(angle) * radius);
                    if (IsWalkable(planned, px, pz, out float height))
                    {
                        result.Add(new SpawnPoint(px, height, pz));
                    }
                }
            }

            return result;
        }

        /// <summary>Readable, above the water, not lava and not obstructed.</summary>
        public static bool IsWalkable(ITerrainProbe terrain, float x, float z, out float height)
        {
            height = 0f;
            if (terrain == null || !terrain.TrySample(x, z, out TerrainSample sample))
            {
                return false;
            }

            height = sample.Height;
            return !sample.Lava && !sample.Obstructed && sample.Height > terrain.WaterLevel;
        }
    }
}
