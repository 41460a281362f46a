using InvasionMod.Core.Domain.Spawn;
using UnityEngine;

namespace InvasionMod.Infrastructure.Valheim
{
    /// <summary>
    /// Generated height from <c>WorldGenerator.GetHeight</c>, available for
    /// any point of the world whether or not its zone is loaded.
    /// </summary>
    internal sealed class GeneratedTerrainProbe : ITerrainProbe
    {
        public float WaterLevel
        {
            // Falls back to 30 when no zone system exists.
            get { return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f; }
        }

        public bool TrySample(float x, float z, out TerrainSample sample)
        {
            WorldGenerator generator = WorldGenerator.instance;
            if (generator == null)
            {
                sample = default;
                return false;
            }

            float height = generator.GetHeight(x, z);
            // The lava check uses the generated height, not live terrain, and can therefore
            // disagree with what is actually loaded.
            bool lava = ZoneSystem.IsLavaPreHeightmap(new Vector3(x, height, z), 0.6f);
            // Generated terrain carries no buildings or rocks, so it is never reported obstructed.
            sample = new TerrainSample(height, lava, obstructed: false);
            return true;
        }
    }

    /// <summary>
    /// The live heightfield — reflects anything that actually reshaped it,
    /// and only returns <c>true</c> where the game can report a ground
    /// height, that is, for a loaded zone.
    /// </summary>
    internal sealed class LoadedTerrainProbe : ITerrainProbe
    {
        /// <summary>
        /// A solid surface more than 1 unit over the ground counts as obstructed; with ground 40
        /// and solid 40.8 it is clear, at 41.5 it is blocked.
        /// </summary>
        private const float ObstructionHeight = 1f;

        public float WaterLevel
        {
            get { return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f; }
        }

        public bool TrySample(float x, float z, out TerrainSample sample)
        {
            sample = default;

            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null)
            {
                return false;
            }

            var probe = new Vector3(x, 0f, z);
            // Fails for zones that are not loaded, and sample stays default.
            if (!zones.GetGroundHeight(probe, out float ground))
            {
                return false;
            }

            probe.y = ground;
            // The solid-height probe can fail; in that case the point counts as not obstructed.
            bool obstructed = zones.GetSolidHeight(probe, out float solid, 1000) && solid - ground > ObstructionHeight;
            sample = new TerrainSample(ground, zones.IsLava(probe, false), obstructed);
            return true;
        }
    }
}
