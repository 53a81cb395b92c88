/*
 * Unit tests of single DataProcesser steps and of the wavelet filter, on small hand-built arrays
 * whose expected values can be worked out by hand. Fill turns an index function into a float
 * array. The assembly attribute stops xUnit from running test classes in parallel across the whole
 * test assembly.
 */
using System;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DSP.Tests
{
    public class StepTests
    {
        /// <summary>
        /// Evaluates value(i) in double for i = 0 to n − 1 and casts each result to float.
        /// </summary>
        static float[] Fill(int n, Func<int, double> value) => Enumerable.Range(0, n).Select(i => (float)value(i)).ToArray();

        [Fact]
        public void C0_0CorrectsDeadTimeInPlaceAndC0_1CopiesCounts()
        {
            int[] a = { 100, 0 };
            int[] b = { 200, 50 };
            // Corrected in place: 100 must become 102 and 200 become 208, while 0 and 50 in bin 1
            // stay as they are.
            DataProcesser.C0_0(a, b, 1000, 15);
            Assert.Equal(new[] { 102, 0 }, a);
            Assert.Equal(new[] { 208, 50 }, b);

            float[] a1 = new float[2], b1 = new float[2];
            // Copies the already-corrected integer counts into the float arrays.
            DataProcesser.C0_1(a, b, ref a1, ref b1);
            Assert.Equal(new[] { 102f, 0f }, a1);
            Assert.Equal(new[] { 208f, 50f }, b1);
        }

        [Fact]
        public void C1SubtractsTailMeanAndGivesRmsNoise()
        {
            int[] a = { 10, 10, 10, 4, 6, 8 };
            int[] b = { 5, 5, 5, 5, 5, 5 };
            float[] a1 = new float[6], b1 = new float[6];
            // The last three samples, 4, 6 and 8, have mean 6, which is subtracted from every bin.
            // Channel B is flat at 5, so its residual and noise are 0.
            DataProcesser.C1(a, b, 4, 1000, 1, 15, a1, b1, out float aNoise, out float bNoise, out float aNoise2, out float bNoise2);

            Assert.Equal(new[] { 6f, 5f }, new[] { aNoise, bNoise });
            Assert.Equal(new[] { 4f, 4, 4, -2, 0, 2 }, a1);
            // (4 + 0 + 4) over the 3 tail samples plus one.
            Assert.Equal((float)Math.Sqrt(2), aNoise2);
            Assert.Equal(0f, bNoise2);
        }

        [Fact]
        public void C2TakesTheFirstBinAtTheThresholdFrom100m()
        {
            // Bins 0 to 5 lie before 100 m and are skipped even though they are weak.
            float[] a = { 1, 1, 1, 1, 1, 1, 100, 50, 20, 2, 100, 1 };
            // Counting from bin 6, the search must stop at bin 9 (value 2), giving rMax = (9 +
            // 1)·15 = 150. The strong bin 10 after it does not matter.
            DataProcesser.C2(a, a, 1000, 15, 0.5f, 0.5f, out float rMax, 1, 1);
            Assert.Equal(150f, rMax);

            // With all-zero counts and zero noise, bin 6, the first bin searched, gives (6 + 1)·15
            // = 105.
            DataProcesser.C2(new float[12], new float[12], 1000, 15, 0.5f, 0.5f, out rMax, 0, 0);
            Assert.Equal(105f, rMax);

            float[] strong = Enumerable.Repeat(100f, 12).ToArray();
            // When no bin falls below the threshold, rMax is expected to be NaN.
            DataProcesser.C2(strong, strong, 1000, 15, 0.5f, 0.5f, out rMax, 1, 1);
            Assert.True(float.IsNaN(rMax));
        }

        [Fact]
        public void C2WithSNROutWritesDecibelsAndStopsAtNegativeResidual()
        {
            float[] a = { 1, 1, 1, 1, 1, 1, 100, 10, -3, 100 };
            float[] snrA = Enumerable.Repeat(-7f, 10).ToArray(), snrB = new float[10];
            // SNR is expected in decibels as 20·log10(count / noise): 100 gives 40 and 10 gives
            // 20. Bin 5 keeps its preset −7. The negative count in bin 8 gives NaN and ends the
            // search at (8 + 1)·15 = 135.
            DataProcesser.C2WithSNROut(a, a, 1000, 15, 1, 1, 3, 3, out float rMax, snrA, snrB);

            Assert.Equal(-7f, snrA[5]);
            Assert.Equal(new[] { 40f, 20f }, new[] { snrA[6], snrA[7] });
            Assert.True(float.IsNaN(snrA[8]));
            Assert.Equal(135f, rMax);
        }

        [Fact]
        public void C3RangeCorrectsAndGivesDepolarisationRatio()
        {
            float[] a1 = new float[10], b1 = new float[10];
            a1[9] = 50;
            b1[9] = 10;
            b1[2] = 4;
            float[] apr = new float[10], bpr = new float[10], dpr = new float[10];
            // Bin 9 lies at 150 m. The depolarisation ratio is the corrected B over the corrected
            // A, 45000 / 112500 = 0.4. At bin 2, A is 0, so the ratio stays 0 even though B is 4.
            DataProcesser.C3(a1, b1, 15, 2, 1000, 1, apr, bpr, dpr);

            Assert.Equal(112500f, apr[9]);
            Assert.Equal(45000f, bpr[9]);
            Assert.Equal(0.4f, dpr[9]);
            Assert.Equal(0f, dpr[2]);
        }

        [Fact]
        public void C_slopFitsTheLogSlopeAndExitsOnShortRange()
        {
            int n = 400;
            float[] ones = Fill(n, i => 1), zeros = new float[n];
            // Builds a signal that decays as exp(−2αr), with r = (i + 1)·15, and returns C_slop's
            // extinction. fit is expected to hold the ranges 1500 and rMax at indices 0 and 2, and
            // the fitted log signal there at indices 1 and 3.
            float Slope(double alpha, float rMax, float[] fit)
            {
                float[] apr = Fill(n, i => 1e6 * Math.Exp(-2 * alpha * (i + 1) * 15));
                DataProcesser.C_slop(1, ones, ones, zeros, zeros, apr, zeros, 15, rMax, 20, 90, 1013, 0, out float ext, fit);
                return ext;
            }

            float[] clear = new float[5], hazy = new float[5];
            // The molecular terms are the same in both, so the difference is the aerosol part.
            Assert.Equal(0.2f, Slope(2e-4, 3000, hazy) - Slope(0, 3000, clear), 1e-3f);
            Assert.Equal(1500f, hazy[0]);
            Assert.Equal(Math.Log(1e6) - 2 * 2e-4 * 1500, hazy[1], 1e-2);
            Assert.Equal(3000f, hazy[2]);
            Assert.Equal(Math.Log(1e6) - 2 * 2e-4 * 3000, hazy[3], 1e-2);
            Assert.Equal(1f, hazy[4], 1e-3f);

            float[] shortFit = Enumerable.Repeat(7f, 5).ToArray();
            // An rMax of 1485 m lies below the 1500 m fit start, so the extinction and every fit
            // entry must be 0.
            Assert.Equal(0f, Slope(2e-4, 1485, shortFit));
            Assert.All(shortFit, v => Assert.Equal(0f, v));
        }

        [Fact]
        public void C4FindsSortedLayerDropsAndCloudRiseScaledByPitch()
        {
            int n = 2000;
            // Drops at 600 m and, larger, at 1500 m; a cloud from 4000 to 4200 m.
            float[] apr = Fill(n, i => (i + 1) * 15 is var r && r < 600 ? 1500 : r < 1500 ? 1000 : r < 4000 ? 100 : r < 4200 ? 1000 : 10);
            float[] pbl = new float[2], cloud = new float[4], derivative = new float[n];
            // The boundaries must come out in ascending order, each just below its drop. cloud[3]
            // must sit just below the cloud at 4000 m, and cloud[2] must stay 0.
            DataProcesser.C4(apr, new float[n], 15, 90, 0.5f, -0.5f, 1, pbl, cloud, derivative, true);

            Assert.InRange(pbl[0], 570, 600);
            Assert.InRange(pbl[1], 1470, 1500);
            Assert.Equal(0f, cloud[2]);
            Assert.InRange(cloud[3], 3960, 4000);
            Assert.True(derivative[(int)(pbl[1] / 15)] < -0.5f);

            float[] slantPbl = new float[2], slantCloud = new float[4];
            // At 30° pitch, sin 30° = 0.5, so every height is half of the vertical one.
            DataProcesser.C4(apr, new float[n], 15, 30, 0.5f, -0.5f, 1, slantPbl, slantCloud, null, false);
            Assert.Equal(pbl[1] / 2, slantPbl[1], 1e-2f);
            Assert.Equal(cloud[3] / 2, slantCloud[3], 1e-2f);

            // Quadratic signal: smoothing keeps it and the derivative per metre is exact to the ends.
            DataProcesser.C4(Fill(n, i => 0.01 * (i - 1000) * (i - 1000)), new float[n], 15, 90, 0.5f, -0.5f, 1, pbl, cloud, derivative, true);
            for (int i = 0; i < n; i += 111)
                Assert.Equal(0.02f * (i - 1000) / 15, derivative[i], 1e-3f);

            // A flat signal has no candidates.
            DataProcesser.C4(Fill(n, i => 100), new float[n], 15, 90, 0.5f, -0.5f, 1, pbl, cloud, null, false);
            Assert.All(pbl, v => Assert.True(float.IsNaN(v)));
            Assert.All(cloud, v => Assert.Equal(0f, v));
        }

        [Fact]
        public void C5CorrectsOverlapAndAfterpulseAndSumsChannels()
        {
            float[] overlap = { 0.5f, 0.5f }, afterPulse = { 10, 10 };
            float[] aFinal = new float[2], bFinal = new float[2], total = new float[2], ln = new float[2];
            // Bin 0: (110 − 10) / 0.5 = 200 and (60 − 10) / 0.5 = 100, scaled by 1e-6. The total
            // is 200 + 2·100 = 400, with the first argument, 2, weighting B. In bin 1, A gives 0
            // and B gives −10, so the total is −20 and its log is NaN.
            DataProcesser.C5(2, overlap, overlap, afterPulse, afterPulse, new float[] { 110, 10 }, new float[] { 60, 5 },
                aFinal, bFinal, total, ln);

            Assert.Equal(new[] { 200e-6f, 100e-6f }, new[] { aFinal[0], bFinal[0] });
            Assert.Equal(400f, total[0]);
            Assert.Equal((float)Math.Log(400), ln[0]);
            Assert.True(float.IsNaN(ln[1]));
        }

        [Fact]
        public void FernaldReferenceAndInversionBranches()
        {
            int n = 2000;
            float Reference(double alpha, float sign, out float[] signal)
            {
                signal = Fill(n, i => sign * Math.Exp(-2 * alpha * (i + 1) * 15));
                DataProcesser.F_Const(signal, 20, 90, 1013, 0, 3000, 15, new float[4], out float ext);
                return ext;
            }

            // F_Const fits 4500 to 15000 m whatever rMax is, and stores absolute values.
            Assert.Equal(1e-4f, Reference(1e-4, -1, out float[] flipped) - Reference(0, 1, out _), 1e-6f);
            Assert.True(flipped[299] > 0 && flipped[997] > 0);
            Assert.True(flipped[298] < 0);

            // With 50 usable bins or fewer, the inversion starts at rMax from the reference value.
            float reference = Reference(1e-4, 1, out float[] total);
            float[] ext = new float[n], extTotal = new float[n];
            // rMax of 600 m is 600 / 15 = 40 bins. The inversion starts at bin 40 with the
            // reference value converted from m⁻¹ to km⁻¹ (×1000), and bins beyond it stay 0.
            DataProcesser.F(total, 15, 600, 20, 1013, 0, 90, 50, new float[4], out float aod, ext, extTotal);
            Assert.Equal(reference * 1000, ext[40], 1e-6f);
            Assert.Equal(0f, ext[41]);
            Assert.True(extTotal[20] > ext[20] && ext[20] > 0);
            Assert.True(aod > 0);

            float[] untouched = new float[n];
            // An rMax of NaN must leave the arrays untouched and aod at 0.
            DataProcesser.FV(total, 15, float.NaN, 20, 1013, 0, 90, 50, new float[4], out aod, untouched, untouched);
            Assert.Equal(0f, aod);
            Assert.All(untouched, v => Assert.Equal(0f, v));
        }

        [Fact]
        public void FHNeedsRangeBeyond500m()
        {
            float[] ext = new float[100];
            // rMax 495 m is not beyond 500 m, so nothing is computed.
            DataProcesser.FH(Fill(100, i => 1), 15, 495, 20, 1013, 0, 90, 50, out float aod, ext, ext);
            Assert.Equal(0f, aod);
            Assert.All(ext, v => Assert.Equal(0f, v));
        }

        [Fact]
        public void CalIntegratesMolecularExtinction()
        {
            // Horizontal, so the molecular extinction is the same at every range.
            DataProcesser.Cal(0, 0, 1013, 0, 150, 15, 20, out float[] cal);
            // Taken as the molecular extinction of one bin: cal[0] must be 9 bins' worth, cal[9] 2
            // and cal[15] 5, with zeros at indices 10 and 19.
            float bin = cal[8];

            Assert.Equal(9 * bin, cal[0], bin * 1e-4f);
            Assert.Equal(2 * bin, cal[9], bin * 1e-4f);
            Assert.Equal(0f, cal[10]);
            Assert.Equal(5 * bin, cal[15], bin * 1e-4f);
            Assert.Equal(0f, cal[19]);
            // One bin's extinction per metre must fall between 1e-5 and 2e-5, that is, 0.01 to
            // 0.02 km⁻¹.
            Assert.InRange(bin / 15, 1e-5f, 2e-5f);
        }

        [Fact]
        public void C7C8C9SplitEstimateAndSee()
        {
            float[] dust = new float[2], spherical = new float[2];
            // With Theta1 0.3 and Theta2 0.05, a ratio of 0.2 must give a dust share of 0.65 and a
            // spherical share of 0.35. A ratio equal to Theta2 gives no dust.
            DataProcesser.C7(0.3f, 0.05f, new[] { 1f, 1f }, new[] { 0.2f, 0.05f }, dust, spherical);
            Assert.Equal(new[] { 0.65f, 0 }, dust.Select(v => (float)Math.Round(v, 5)));
            Assert.Equal(new[] { 0.35f, 1 }, spherical.Select(v => (float)Math.Round(v, 5)));

            float[] pm10 = new float[1], pm25 = new float[1];
            // ParamEstimation must give 22.5 and a third of that, 7.5. RelativeHumidity with the
            // same inputs gives 20 and 8.
            DataProcesser.C8(PMMethod.ParamEstimation, 90, 2, 60, new[] { 0.5f }, pm10, pm25);
            Assert.Equal(new[] { 22.5f, 7.5f }, new[] { pm10[0], pm25[0] });
            DataProcesser.C8(PMMethod.RelativeHumidity, 90, 2, 60, new[] { 0.5f }, pm10, pm25);
            Assert.Equal(new[] { 20f, 8f }, new[] { pm10[0], pm25[0] }.Select(v => (float)Math.Round(v, 4)));

            float[] visibility = new float[2];
            // Visibility is 3.912 / extinction: 0.5 gives 7.824, and 0 gives positive infinity.
            DataProcesser.C9(new[] { 0.5f, 0f }, visibility);
            Assert.Equal(new[] { 7.824f, float.PositiveInfinity }, visibility);
        }

        [Fact]
        public void C2_waveletKeepsSmoothSignalAndReducesNoise()
        {
            var random = new Random(2);
            // An odd length, so the last sample is carried over at the first level: 1999, then
            // 1000, 500 and 250 approximation values.
            int n = 1999;
            float[] smooth = Fill(n, i => 1000 * Math.Exp(-i / 400.0));
            float[] noisy = smooth.Select(v => v + (float)(random.NextDouble() - 0.5) * 40).ToArray();
            float[] filtered = (float[])noisy.Clone();
            // Source and destination are the same array, which the filter allows.
            DSP_Filter_Wavelet.C2_wavelet(filtered, ref filtered, 3);
            double Rms(float[] x) => Math.Sqrt(x.Zip(smooth, (a, b) => (a - b) * (a - b)).Average());

            Assert.Equal(n, filtered.Length);
            Assert.True(Rms(filtered) < 0.7 * Rms(noisy));

            float[] unchanged = null;
            // A null destination is replaced by a new array of the source's length. The smooth
            // decay must change by less than 2 anywhere.
            DSP_Filter_Wavelet.C2_wavelet(smooth, ref unchanged, 3);
            Assert.True(unchanged.Zip(smooth, (a, b) => Math.Abs(a - b)).Max() < 2);
        }
    }
}
