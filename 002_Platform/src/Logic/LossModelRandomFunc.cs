using System.Text;

namespace Risk.Platform.Logic
{
    /// <summary>
    /// Counter-based random numbers of the loss model: the same parameters always give the same numbers,
    /// in any process and on any thread.
    /// </summary>
    internal class LossModelRandomFunc : ILossModelRandomFunc
    {
        private readonly ThreeFry _threeFry = new ThreeFry();

        public DoublePair RandomDouble(RandomFuncParams randomFuncParams)
        {
            return _threeFry.RandomFunc(Counter(randomFuncParams), Key(randomFuncParams));
        }

        public DoublePair RandomGaussian(RandomFuncParams randomFuncParams, double mu = 0.0, double sigma = 1.0)
        {
            return _threeFry.GaussianFunc(Counter(randomFuncParams), Key(randomFuncParams), mu, sigma);
        }

        private static threefry2x64_key_t Key(RandomFuncParams p)
        {
            // The uint cast stops a negative seed sign-extending, so it fills only the low 32
            // bits.
            return new threefry2x64_key_t { v0 = (ulong)(uint)p.Seed, v1 = Hash((ulong)(long)p.Peril, p.Region) };
        }

        private static threefry2x64_ctr_t Counter(RandomFuncParams p)
        {
            // Event id in bits 32-63, cover from bit 24, line of business from bit 16, and the low
            // 16 bits of IterationRestriction. Event 7, Contents, a line of business of 1 and
            // restriction 0 give 0x0000000702010000.
            var ids = ((ulong)(uint)p.EventId << 32) | ((ulong)p.CoverId << 24) | ((ulong)p.LobId << 16) | (ushort)p.IterationRestriction;
            // Draw is mixed into the first word, so each new draw gives a fresh counter for the
            // same identity.
            return new threefry2x64_ctr_t { v0 = Hash(p.Draw, p.LocId), v1 = ids };
        }

        // FNV-1a over the UTF-8 bytes, seeded with a number: stable across processes, unlike string.GetHashCode
        private static ulong Hash(ulong seed, string text)
        {
            var hash = 14695981039346656037UL ^ seed;
            // Null hashes like an empty string, so a null and an empty region or location give the
            // same stream.
            foreach (var b in Encoding.UTF8.GetBytes(text ?? string.Empty))
            {
                hash = (hash ^ b) * 1099511628211UL;
            }
            return hash;
        }
    }
}
