using InvasionMod.Core.Domain.Spawn;

namespace InvasionMod.Infrastructure.Valheim
{
    /// <summary>El terreno generado del mundo, para muestrear lejos del area
    /// cargada: altura del generador y lava previa al heightmap.</summary>
    internal sealed class GeneratedTerrainProbe : ITerrainProbe
    {
        public float WaterLevel
            => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

        public bool TrySample(float x, float z, out TerrainSample sample)
        {
            var generator = WorldGenerator.instance;
            if (generator == null)
            {
                sample = default(TerrainSample);
                // No world generator means no sample.
                return false;
            }
            var height = generator.GetHeight(x, z);
            // The lava check uses the generator height as y.
            var lava = ZoneSystem.IsLavaPreHeightmap(new UnityEngine.Vector3(x, height, z), 0.6f);
            // Never blocked: the generator knows nothing of objects placed in the world.
            sample = new TerrainSample(height, lava, false);
            return true;
        }
    }
}
