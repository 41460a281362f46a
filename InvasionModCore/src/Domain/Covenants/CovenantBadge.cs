// A covenant and its rank, readable without the rules: the title on the plate above a character's head is set on every peer from the code it announced, so two new types and a method must not need Valheim loaded.

namespace InvasionMod.Core.Domain.Covenants
{
    /// <summary>
    /// Code packs covenant and rank into one int, so a plate title can travel as a single number.
    /// </summary>
    public readonly struct CovenantBadge
    {
        private const int CovenantFactor = 10;

        public CovenantBadge(Covenant covenant, int rank)
        {
            Covenant = covenant;
            // Rank is clamped to 0..MaxRank, and None always has rank 0. A badge therefore never
            // holds a rank that CovenantTable has no title for.
            Rank = covenant == Covenant.None ? 0 : System.Math.Max(0, System.Math.Min(rank, CovenantTable.MaxRank));
        }

        public static CovenantBadge None => new CovenantBadge(Covenant.None, 0);

        public Covenant Covenant { get; }

        public int Rank { get; }

        /// <summary>
        /// A covenant numbered 2 at rank 1 gives 21. This only decodes because Rank stays below
        /// CovenantFactor.
        /// </summary>
        public int Code => (int)Covenant * CovenantFactor + Rank;

        public string Title => CovenantTable.Title(Covenant, Rank);

        /// <summary>
        /// Rebuilds a badge from the Code a character announced. Anything it cannot name is treated as no badge: the title is read off a value that travelled through the network, so a bad value must lose the title and not the nearest commoner a name.
        /// </summary>
        public static CovenantBadge FromCode(int code)
        {
            if (code < 0)
            {
                return None;
            }

            // Only Red and Blue survive decoding. Any other covenant number, including None's,
            // yields None.
            int faith = code / CovenantFactor;
            if (faith != (int)Covenant.Red && faith != (int)Covenant.Blue)
            {
                return None;
            }

            // The remainder can be up to 9, for example code 19. The constructor clamps that to
            // MaxRank.
            return new CovenantBadge((Covenant)faith, code % CovenantFactor);
        }
    }
}
