using InvasionMod.Core.Domain.Spawn;
using UnityEngine;

namespace InvasionMod.Infrastructure.Valheim
{
    /// <summary>Terreno de la escena cargada: altura del suelo, lava, y si
    /// algo solido se alza por encima del suelo mas de ObstructionHeight.</summary>
    internal sealed class LoadedTerrainProbe : ITerrainProbe
    {

        /// <summary>
        /// In world units above the ground height.
        /// </summary>
        private const float ObstructionHeight = 1f;

        public float WaterLevel
            => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

        public bool TrySample(float x, float z, out TerrainSample sample)
        {
            sample = default(TerrainSample);
            var zone = ZoneSystem.instance;
            if (zone == null) return false;
            var probe = new Vector3(x, 0f, z);
            // Fails where ZoneSystem has no ground height; the caller gets false and no sample.
            if (!zone.GetGroundHeight(probe, out var ground)) return false;

            probe.y = ground;
            // With ground at 40, a solid top at 41.5 blocks and one at 40.8 does not.
            var blocked = zone.GetSolidHeight(probe, out var highest, 1000)
                       && highest - ground > ObstructionHeight;
            sample = new TerrainSample(ground, zone.IsLava(probe, false), blocked);
            return true;
        }
    }
}
