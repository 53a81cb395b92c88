/*
 * Builds the shared synthetic two-channel input for the C0 tests and runs the chain on it. Build
 * seeds Random with 1, so every call yields the same counts, and tests that call Build directly
 * see exactly the data that Run passes to C0. Params supplies neutral overlap and afterpulse
 * tables together with the remaining constants.
 */
using System;
using System.Linq;
using DSP;

namespace DSP.Tests
{
    /// <summary>
    /// Builds a two-channel lidar return, 15 m bins: aerosol extinction 0.2/km below 1000 m, a
    /// cloud from 4000 to 4200 m, clear air above, lidar ratio 50, channel B a tenth of A, a
    /// background of 20 counts and seeded Gaussian shot noise.
    /// </summary>
    static class Profile
    {
        public const int Length = 2000;

        public static void Build(out int[] chA, out int[] chB)
        {
            var random = new Random(1);
            chA = new int[Length];
            chB = new int[Length];
            double tau = 0;
            for (int i = 0; i < Length; i++)
            {
                double r = (i + 1) * 15.0;
                // Extinction in m⁻¹: 0.2e-3 is 0.2 km⁻¹ in the layer, 5e-3 in the cloud and
                // 0.02e-3 above.
                double aerosol = r < 1000 ? 0.2e-3 : r >= 4000 && r < 4200 ? 5e-3 : 0.02e-3;
                double molecular = 1.2e-6 * Math.Exp(-r / 8000);
                // Optical depth accumulates bin by bin, from aerosol extinction plus molecular
                // backscatter times 8.377, over 15 m each.
                tau += (aerosol + molecular * 8.377) * 15;
                // Total backscatter (aerosol / 50 plus molecular) times the two-way transmission
                // exp(−2τ), over r².
                double signal = 1e15 * (aerosol / 50 + molecular) * Math.Exp(-2 * tau) / (r * r);
                chA[i] = Noisy(random, signal + 20);
                chB[i] = Noisy(random, 0.1 * signal + 20);
            }
        }

        static int Noisy(Random random, double mean)
        {
            // A Box–Muller normal deviate. 1 − NextDouble stays in (0, 1], so the logarithm never
            // sees 0.
            double gauss = Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())) * Math.Cos(2 * Math.PI * random.NextDouble());
            // The noise spread is √mean, as for photon counts, and negative results are clamped to
            // 0.
            return Math.Max(0, (int)Math.Round(mean + gauss * Math.Sqrt(mean)));
        }

        /// <summary>
        /// The default of 2000 entries covers 30000 m at 15 m per entry.
        /// </summary>
        public static AlgrithmParams Params(int tableLength = 2000) => new AlgrithmParams
        {
            OverlapA = Enumerable.Repeat(1f, tableLength).ToArray(),
            OverlapB = Enumerable.Repeat(1f, tableLength).ToArray(),
            AfterPulseA = new float[tableLength],
            AfterPulseB = new float[tableLength],
            CNRHoldline = 0.5f,
            CNRHoldline1 = 0.5f,
            ChannelRatio = 1f,
            CLholdline = 0.5f,
            PBLholdline = -0.5f,
            S1 = 50f,
            Theta1 = 0.3f,
            Theta2 = 0.05f,
            A = 100f,
            B = 1f,
            Dec_factor = 3
        };

        /// <summary>
        /// Counts are rebuilt on each call, so one test's changes to the arrays never reach another
        /// test.
        /// </summary>
        public static ProcessResult Run(ExtMethod ext = ExtMethod.Fernald, PMMethod pm = PMMethod.ParamEstimation,
            bool dignostic = false, float pressure = 1013)
        {
            Build(out int[] chA, out int[] chB);
            var result = ProcessResult.Create(Length, dignostic);
            DataProcesser.C0(ext, pm, chA, chB, 15, 1000, 1, 0, 90, 20, pressure, 50, Params(), ref result, dignostic);
            return result;
        }
    }
}
