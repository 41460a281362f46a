using System.Globalization;

namespace InvasionMod.Core.Domain.Spawn
{
    /// <summary>A point of the world, Y up.</summary>
    public readonly struct SpawnPoint
    {
        public SpawnPoint(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float X { get; }

        public float Y { get; }

        public float Z { get; }

        public override string ToString()
        {
            return "(" + X.ToString("0.0", CultureInfo.InvariantCulture) + ", " +
                   Y.ToString("0.0", CultureInfo.InvariantCulture) + ", " +
                   Z.ToString("0.0", CultureInfo.InvariantCulture) + ")";
        }
    }

    /// <summary>What the terrain is at one point.</summary>
    public readonly struct TerrainSample
    {
        public TerrainSample(float height, bool lava, bool obstructed)
        {
            Height = height;
            Lava = lava;
            Obstructed = obstructed;
        }

        public float Height { get; }

        public bool Lava { get; }

        /// <summary>Something solid (a building, a rock) stands on the ground there.</summary>
        public bool Obstructed { get; }
    }
}
