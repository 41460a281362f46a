namespace InvasionMod.Core.Domain.Spawn
{
    /// <summary>
    /// Reads the terrain around a point, for choosing where to spawn.
    /// </summary>
    public interface ITerrainProbe
    {
        /// <summary>
        /// TrySample returns false where the terrain cannot be read.
        /// </summary>
        float WaterLevel { get; }
        bool TrySample(float x, float z, out TerrainSample sample);
    }
}
