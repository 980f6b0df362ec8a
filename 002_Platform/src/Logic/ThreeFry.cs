/*
 * Implements a counter-based 2x64 generator of the Threefry kind. A two-word counter and a
 * two-word key are scrambled through add-rotate-xor rounds into two 64-bit outputs, and no state
 * is kept between calls. RandomFunc maps the outputs to two uniform doubles and GaussianFunc maps
 * them to two normal deviates, both with 25 rounds. The same counter and key therefore always give
 * the same numbers, and different values come only from different inputs.
 */
namespace Risk.Platform.Logic
{
    class ThreeFry
    {
        /// <summary>
        /// XORed with both key words to form the third key-schedule word ks2, which the key
        /// injections rotate through along with ks0 and ks1.
        /// </summary>
        private const ulong KeyScheduleConst = 0x1BD11BDAA9FC1A22;

        #region R_64x2 constants
        /// <summary>
        /// Rotation amounts for each block of eight rounds: the first four rounds use constants 0
        /// to 3 and the next four use 4 to 7, and then the pattern repeats.
        /// </summary>
        private const int R_64x2_0_0 = 16;
        private const int R_64x2_1_0 = 42;
        private const int R_64x2_2_0 = 12;
        private const int R_64x2_3_0 = 31;
        private const int R_64x2_4_0 = 16;
        private const int R_64x2_5_0 = 32;
        private const int R_64x2_6_0 = 24;
        private const int R_64x2_7_0 = 21;
        #endregion R_64x2 constants

        /// <summary>
        /// With 25 rounds, every mixing block up to the one guarded by nRounds &gt; 24 runs, and
        /// the key injections after rounds 4, 8, 12, 16, 20 and 24 all take place.
        /// </summary>
        private const int ThreeFryRounds = 25;

        /// <summary>
        /// Each round adds v1 into v0, rotates v1 left and XORs it with the new v0. After every
        /// fourth round the key words are added again in rotated order, with an injection count
        /// added into v1. nRounds 0 only adds the key to the counter, and values above 32 act as
        /// 32. The ulong additions wrap modulo 2^64 under C#'s default unchecked arithmetic.
        /// </summary>
        internal threefry2x64_ctr_t threefry2x64_R(int nRounds, threefry2x64_ctr_t inCtr, threefry2x64_key_t k)
        {
            threefry2x64_ctr_t X;
            ulong ks0, ks1;
            ulong ks2 = KeyScheduleConst;
            ks0 = k.v0;
            X.v0 = inCtr.v0;
            ks2 ^= k.v0;
            ks1 = k.v1;
            X.v1 = inCtr.v1;
            ks2 ^= k.v1;
            // Initial key injection, applied before any round.
            X.v0 += ks0; X.v1 += ks1;
            if (nRounds > 0)
            {
                X.v0 += X.v1;
                X.v1 = RotL_64(X.v1, R_64x2_0_0);
                X.v1 ^= X.v0;
            }
            if (nRounds > 1)
            {
                X.v0 += X.v1;
                X.v1 = RotL_64(X.v1, R_64x2_1_0);
                X.v1 ^= X.v0;
            }
            if (nRounds > 2)
            {
                X.v0 += X.v1;
                X.v1 = RotL_64(X.v1, R_64x2_2_0);
                X.v1 ^= X.v0;
            }
            if (nRounds > 3)
            {
                X.v0 += X.v1;
                X.v1 = RotL_64(X.v1, R_64x2_3_0);
                X.v1 ^= X.v0;
            }
            // The first scheduled injection adds ks1 and ks2 and a count of 1; later ones cycle
            // through (ks2, ks0), (ks0, ks1), (ks1, ks2) and add 2, 3 and so on up to 8.
            if (nRounds > 3) { X.v0 += ks1; X.v1 += ks2; X.v1++; }
            if (nRounds > 4)
            {
                X.v0 += X.v1;
                X.v1 = RotL_64(X.v1, R_64x2_4_0);
                X.v1 ^= X.v0;
            }
            if (nRounds > 5)
            {
                X.v0 += X.v1;
                X.v1 = RotL_64(X.v1, R_64x2_5_0);
                X.v1 ^= X.v0;
            }
            if (nRounds > 6)
            {
                X.v0 += X.v1;
                X.v1 = RotL_64(X.v1, R_64x2_6_0);
                X.v1 ^= X.v0;
            }
            if (nRounds > 7)
            {
                X.v0 += X.v1;
                X.v1 = RotL_64(X.v1, R_64x2_7_0);
                X.v1 ^= X.v0;
            }
            if (nRounds > 7) { X.v0 += ks2; X.v1 += ks0; X.v1 += 2; }
            if (nRounds > 8)
            {
                X.v0 += X.v1;
                X.v1 = RotL_64(X.v1, R_64x2_0_0);
                X.v1 ^= X.v0;
            }
            if (nRounds > 9)
            {
                X.v0 += X.v1;
                X.v1 = RotL_64(X.v1, R_64x2_1_0);
                X.v1 ^= X.v0;
            }
            if (nRounds > 10)
            {
                X.v0 += X.v1;
                X.v1 = RotL_64(X.v1, R_64x2_2_0);
                X.v1 ^= X.v0;
            }
            if (nRounds > 11)
            {
                X.v0 += X.v1;
                X.v1 = RotL_64(X.v1, R_64x2_3_0);
                X.v1 ^= X.v0;
            }
            if (nRounds > 11) { X.v0 += ks0; X.v1 += ks1; X.v1 += 3; }
            if (nRounds > 12)
            {
                X.v0 += X.v1;
                X.v1 = RotL_64(X.v1, R_64x2_4_0);
                X.v1 ^= X.v0;
            }
            if (nRounds > 13)
            {
                X.v0 += X.v1;
                X.v1 = RotL_64(X.v1, R_64x2_5_0);
                X.v1 ^= X.v0;
            }
            if (nRounds > 14)
            {
                X.v0 += X.v1;
                X.v1 = RotL_64(X.v1, R_64x2_6_0);
                X.v1 ^= X.v0;
            }
            if (nRounds > 15)
            {
                X.v0 += X.v1;
                X.v1 = RotL_64(X.v1, R_64x2_7_0);
                X.v1 ^= X.v0;
            }
            if (nRounds > 15) { X.v0 += ks1; X.v1 += ks2; X.v1 += 4; }
            if (nRounds > 16)
            {
                X.v0 += X.v1;
                X.v1 = RotL_64(X.v1, R_64x2_0_0);
                X.v1 ^= X.v0;
            }
            if (nRounds > 17)
            {
                X.v0 += X.v1;
                X.v1 = RotL_64(X.v1, R_64x2_1_0);
                X.v1 ^= X.v0;
            }
            if (nRounds > 18)
            {
                X.v0 += X.v1;
                X.v1 = RotL_64(X.v1, R_64x2_2_0);
                X.v1 ^= X.v0;
            }
            if (nRounds > 19)
            {
                X.v0 += X.v1;
                X.v1 = RotL_64(X.v1, R_64x2_3_0);
                X.v1 ^= X.v0;
            }
            if (nRounds > 19) { X.v0 += ks2; X.v1 += ks0; X.v1 += 5; }
            if (nRounds > 20)
            {
                X.v0 += X.v1;
                X.v1 = RotL_64(X.v1, R_64x2_4_0);
                X.v1 ^= X.v0;
            }
            if (nRounds > 21)
            {
                X.v0 += X.v1;
                X.v1 = RotL_64(X.v1, R_64x2_5_0);
                X.v1 ^= X.v0;
            }
            if (nRounds > 22)
            {
                X.v0 += X.v1;
                X.v1 = RotL_64(X.v1, R_64x2_6_0);
                X.v1 ^= X.v0;
            }
            if (nRounds > 23)
            {
                X.v0 += X.v1;
                X.v1 = RotL_64(X.v1, R_64x2_7_0);
                X.v1 ^= X.v0;
            }
            if (nRounds > 23) { X.v0 += ks0; X.v1 += ks1; X.v1 += 6; }
            if (nRounds > 24)
            {
                X.v0 += X.v1;
                X.v1 = RotL_64(X.v1, R_64x2_0_0);
                X.v1 ^= X.v0;
            }
            if (nRounds > 25)
            {
                X.v0 += X.v1;
                X.v1 = RotL_64(X.v1, R_64x2_1_0);
                X.v1 ^= X.v0;
            }
            if (nRounds > 26)
            {
                X.v0 += X.v1;
                X.v1 = RotL_64(X.v1, R_64x2_2_0);
                X.v1 ^= X.v0;
            }
            if (nRounds > 27)
            {
                X.v0 += X.v1;
                X.v1 = RotL_64(X.v1, R_64x2_3_0);
                X.v1 ^= X.v0;
            }
            if (nRounds > 27) { X.v0 += ks1; X.v1 += ks2; X.v1 += 7; }
            if (nRounds > 28)
            {
                X.v0 += X.v1;
                X.v1 = RotL_64(X.v1, R_64x2_4_0);
                X.v1 ^= X.v0;
            }
            if (nRounds > 29)
            {
                X.v0 += X.v1;
                X.v1 = RotL_64(X.v1, R_64x2_5_0);
                X.v1 ^= X.v0;
            }
            if (nRounds > 30)
            {
                X.v0 += X.v1;
                X.v1 = RotL_64(X.v1, R_64x2_6_0);
                X.v1 ^= X.v0;
            }
            if (nRounds > 31)
            {
                X.v0 += X.v1;
                X.v1 = RotL_64(X.v1, R_64x2_7_0);
                X.v1 ^= X.v0;
            }
            if (nRounds > 31) { X.v0 += ks2; X.v1 += ks0; X.v1 += 8; }
            return X;
        }

        /// <summary>
        /// Rotates left by b bits; every rotation constant in this class lies between 12 and 42, so
        /// neither shift reaches 64.
        /// </summary>
        private ulong RotL_64(ulong v, int b)
        {
                return (v << b) | (v >> (64 - b));
        }

        #region stat cycle support
        /// <summary>
        /// Runs the full 25 rounds once and converts each output word into a double in [0, 1).
        /// </summary>
        internal DoublePair RandomFunc(threefry2x64_ctr_t inCtr, threefry2x64_key_t k)
        {
            var result = threefry2x64_R(ThreeFryRounds, inCtr, k);
            return new DoublePair {v0 = ToDouble(result.v0), v1 = ToDouble(result.v1)};
        }

        private double ToDouble(ulong randBytes)
        {
            // Keeps the top 53 bits, the precision of a double's mantissa, and scales them by
            // 2^-53. For example, 1UL << 63 becomes 2^52 * 2^-53 = 0.5, and the largest input
            // gives just under 1.
            return (randBytes >> 11)*(1.0/(ulong) (1L << 53));
        }

        private double ToMinus11(ulong randBytes)
        {
            return ((randBytes & (1UL << 54)) > 0 ? -1 : 1) * ToDouble(randBytes);
        }

        /// <summary>
        /// Box-Muller form: v0 gives an angle in (-π, π) and v1 gives a radius sqrt(-2 ln u). The
        /// sine and cosine of the angle then yield two normal deviates, scaled by sigma and shifted
        /// by mu.
        /// </summary>
        internal DoublePair GaussianFunc(threefry2x64_ctr_t inCtr, threefry2x64_key_t k, double mu = 0.0, double sigma = 1.0)
        {
            if (sigma <= 0.0)
                throw new System.ArgumentOutOfRangeException("sigma", "Must be greater than zero.");

            var e = threefry2x64_R(ThreeFryRounds, inCtr, k);
            var a = System.Math.PI*ToMinus11(e.v0);

            var sa = System.Math.Sin(a);
            var ca = System.Math.Cos(a);

            var un = ToDouble(e.v1);

            // ln 0 is negative infinity, so a zero uniform would give an infinite radius; both
            // outputs fall back to mu instead.
            if (un == 0.0)
            {
                return new DoublePair { v0 = mu, v1 = mu };
            }

            var r = System.Math.Sqrt(-2.0*System.Math.Log(un));

            return new DoublePair { v0 = sa * r * sigma + mu, v1 = ca * r * sigma + mu};
        }
        #endregion
    }
}
