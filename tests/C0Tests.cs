/*
 * Tests of the whole chain DataProcesser.C0 on the synthetic profile from Profile. Each fact runs
 * C0 with one method pair or input variant and checks the filled ProcessResult against the known
 * layers, the relation extinction = 3.912 / visibility, and the backscatter and particulate
 * formulas. Other facts check that bad input leaves a preset result untouched, that a 7.5 m
 * resolution still reads the 15 m tables by range, and that the configuration file is written and
 * then re-read through a freshly loaded copy of the library. The assembly attribute in StepTests
 * turns off parallel runs, so the working-directory change in one fact cannot affect the others.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Xunit;

namespace DSP.Tests
{
    public class C0Tests
    {
        /// <summary>
        /// Integrates extinction in km⁻¹ over 15 m steps (0.015 km), pairing bin i with bin i − 1
        /// from i = 2, so bin 0 is left out. With end = (int)(2500 / 15f) = 166 and a constant 0.2,
        /// that is 164 trapezoids of 0.003 each, giving 0.492.
        /// </summary>
        static float Trapezoid(float[] ext, int end)
        {
            float sum = 0;
            for (int i = 2; i < end; i++)
                sum += (ext[i] + ext[i - 1]) * 15 / 1000f / 2;
            return sum;
        }

        [Fact]
        public void FernaldChainFillsEveryProfile()
        {
            var r = Profile.Run();

            // The return above the cloud (4000 to 4200 m) is too weak to use.
            Assert.InRange(r.rMax, 4000, 4400);
            // Index 0 is expected to hold 1500 and index 2 the run's own rMax.
            Assert.Equal(new[] { 1500f, r.rMax }, new[] { r.HorVisibilityParams[0], r.HorVisibilityParams[2] });
            Assert.False(float.IsNaN(r.HorVisibility));
            // The synthetic aerosol layer ends at 1000 m, so the first boundary must lie within 60
            // m below it.
            Assert.InRange(r.PBL[0], 940, 1000);
            Assert.Contains(r.Cloudbase, c => Math.Abs(c - 4000) <= 120);
            // Bins 20 to 59 sit at 315 to 900 m, inside the layer. The depolarisation ratio is
            // near 0.1 because channel B is a tenth of A. LnPr2 must be the log of the channel sum
            // times 1e6, to a relative 1e-3.
            for (int i = 20; i < 60; i++)
            {
                Assert.InRange(r.DPR[i], 0.09f, 0.11f);
                Assert.Equal(Math.Exp(r.LnPr2[i]), (r.CHAPR2[i] + r.CHBPR2[i]) * 1e6, 1e-3 * Math.Exp(r.LnPr2[i]));
                Assert.InRange(r.ExtAerosol[i], 0.1f, 1f);
            }
            // AOD must equal the trapezoid sum of the aerosol profile up to bin 166, about 2500 m.
            Assert.Equal(Trapezoid(r.ExtAerosol, (int)(2500 / 15f)), r.AOD, 1e-4f);
            // Over the first 300 bins (to 4500 m): backscatter is extinction / 50, the total minus
            // the aerosol part leaves a molecular share of 0.005 to 0.02 km⁻¹, dust plus spherical
            // gives the total, and PM10 = 100·total with PM2.5 a third of it.
            for (int i = 0; i < 300; i++)
            {
                float extTotal = 3.912f / r.Visibility[i];
                Assert.Equal(r.ExtAerosol[i] / 50, r.BackScattering[i], 1e-6f);
                Assert.InRange(extTotal - r.ExtAerosol[i], 0.005f, 0.02f);
                Assert.Equal(extTotal, r.ExtDust[i] + r.ExtSpherical[i], 1e-4f);
                Assert.Equal(100 * extTotal, r.PM10[i], 1e-2f);
                Assert.Equal(r.PM10[i] / 3, r.PM2Dot5[i], 1e-2f);
            }
        }

        [Fact]
        public void DiagnosticModeKeepsRawCountsSnrAndDerivative()
        {
            Profile.Build(out int[] chA, out int[] chB);
            // The diagnostic flag makes Create allocate the raw, SNR and derivative arrays that
            // this fact reads.
            var r = Profile.Run(dignostic: true);

            Assert.Equal(chA.Select(c => (float)c), r.CHARAW);
            Assert.Equal(chB.Select(c => (float)c), r.CHBRAW);
            // Bin 5 (90 m) lies before the 100 m start, so its SNR stays 0.
            Assert.Equal(0f, r.CHASNR[5]);
            // The first bin from 6 on whose channel-A SNR is at most 0.5 (CNRHoldline) or NaN.
            // rMax must be that bin's far edge, (end + 1)·15.
            int end = Enumerable.Range(6, Profile.Length - 6).First(i => r.CHASNR[i] <= 0.5f || float.IsNaN(r.CHASNR[i]));
            Assert.Equal((end + 1) * 15f, r.rMax);
            Assert.True(r.CHBSNR[20] > 20);
            // The most negative derivative among bins 5 to 119 (90 to 1800 m) must fall near the
            // layer top at 1000 m.
            int steepest = Enumerable.Range(5, 115).OrderBy(i => r.TotalPRDerivative[i]).First();
            Assert.InRange(steepest * 15, 900, 1050);
        }

        [Fact]
        public void SaturationTestRecoversTheAerosolAndHumidityScalesPm()
        {
            var r = Profile.Run(ExtMethod.SaturationTest, PMMethod.RelativeHumidity);

            // The profile has 0.2/km below 1000 m and 0.02/km above, so an AOD of 0.23 to 2500 m.
            Assert.InRange(r.AOD, 0.2f, 0.26f);
            // Bins 10 to 59 (165 to 900 m) are inside the 0.2 km⁻¹ layer.
            for (int i = 10; i < 60; i++)
                Assert.InRange(r.ExtAerosol[i], 0.17f, 0.25f);
            // Bins 80 to 229 (1215 to 3450 m) are clear air at 0.02 km⁻¹, between the layer and
            // the cloud.
            for (int i = 80; i < 230; i++)
                Assert.InRange(r.ExtAerosol[i], 0f, 0.04f);
            // With RelativeHumidity at 50 % humidity, the expected formulas are PM10 =
            // 100·total·0.5 + 1 and PM2.5 = (100/3)·total·0.5 + 1.
            for (int i = 0; i < 300; i++)
            {
                float extTotal = 3.912f / r.Visibility[i];
                Assert.Equal(100 * extTotal * 0.5f + 1, r.PM10[i], 1e-2f);
                Assert.Equal(100f / 3 * extTotal * 0.5f + 1, r.PM2Dot5[i], 1e-2f);
            }
        }

        [Fact]
        public void BadInputLeavesResultAndPressureFallsBackTo1010()
        {
            Profile.Build(out int[] chA, out int[] chB);
            // Three bad inputs: a null channel A, an empty channel B, and a channel B of 100 bins
            // against 2000.
            foreach (var (a, b) in new[] { (null, chB), (chA, new int[0]), (chA, chB.Take(100).ToArray()) })
            {
                var result = ProcessResult.Create(Profile.Length);
                // The −1 marker shows whether C0 wrote anything at all.
                result.rMax = -1;
                DataProcesser.C0(ExtMethod.Fernald, PMMethod.ParamEstimation, a, b, 15, 1000, 1, 0, 90, 20, 1013, 50,
                    Profile.Params(), ref result);
                Assert.Equal(-1, result.rMax);
                Assert.All(result.ExtAerosol, v => Assert.Equal(0, v));
            }

            // A pressure of 300 hPa is expected to be replaced by 1010, so both runs must agree
            // exactly.
            var low = Profile.Run(pressure: 300);
            var standard = Profile.Run(pressure: 1010);
            Assert.Equal(standard.HorVisibility, low.HorVisibility);
            Assert.Equal(standard.AOD, low.AOD);
        }

        [Fact]
        public void OtherResolutionResamplesThe15mTables()
        {
            Profile.Build(out int[] chA, out int[] chB);
            var neutral = ProcessResult.Create(Profile.Length);
            var corrected = ProcessResult.Create(Profile.Length);
            var param = Profile.Params();
            DataProcesser.C0(ExtMethod.Fernald, PMMethod.ParamEstimation, chA, chB, 7.5f, 1000, 1, 0, 90, 20, 1013, 50,
                param, ref neutral);
            // Overlap entry k is k + 1, so the overlap at range r is r / 15.
            param.OverlapA = Enumerable.Range(1, 2000).Select(k => (float)k).ToArray();
            DataProcesser.C0(ExtMethod.Fernald, PMMethod.ParamEstimation, chA, chB, 7.5f, 1000, 1, 0, 90, 20, 1013, 50,
                param, ref corrected);

            // At 7.5 m, bin i lies at (i + 1)·7.5 m, so the overlap there is (i + 1)·7.5 / 15 = (i
            // + 1) / 2. For example, bin 3 at 30 m has overlap 2, and the corrected value must be
            // half the neutral one.
            for (int i = 1; i < 400; i++)
                Assert.Equal(neutral.CHAPR2[i] / ((i + 1) / 2f), corrected.CHAPR2[i], Math.Abs(neutral.CHAPR2[i]) * 1e-5f);
        }

        [Fact]
        public void ConfigurationIsWrittenWhenAbsentAndReadWhenPresent()
        {
            // The finally block restores the working directory and removes the temporary folder
            // even when an assertion fails.
            string previous = Environment.CurrentDirectory;
            string dir = Directory.CreateTempSubdirectory().FullName;
            try
            {
                Environment.CurrentDirectory = dir;
                string file = Path.Combine(dir, "DataComputingConfig.xml");
                // With no file in the folder, a fresh load must use 25000 and write that value
                // into DataComputingConfig.xml.
                Assert.Equal(25000f, RangeOfNoiseInFreshLoad());
                Assert.Contains("<RangeOfNoise>25000</RangeOfNoise>", File.ReadAllText(file));

                // After the edit, the next fresh load must take 18000 from the file instead of the
                // default.
                File.WriteAllText(file, File.ReadAllText(file).Replace("25000", "18000"));
                Assert.Equal(18000f, RangeOfNoiseInFreshLoad());
            }
            finally
            {
                Environment.CurrentDirectory = previous;
                Directory.Delete(dir, true);
            }
        }

        // Loads the library anew, so its static constructor runs again in the current directory.
        static float RangeOfNoiseInFreshLoad()
        {
            // A collectible context loads a separate copy of the assembly with its own statics.
            // Its types differ from the test's, so the private field _cfg and its property are
            // read through reflection.
            var context = new AssemblyLoadContext(null, true);
            var type = context.LoadFromAssemblyPath(typeof(DataProcesser).Assembly.Location).GetType("DSP.DataProcesser");
            object cfg = type.GetField("_cfg", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            float range = (float)cfg.GetType().GetProperty("RangeOfNoise").GetValue(cfg);
            context.Unload();
            return range;
        }

        [Fact]
        public void CreateAllocatesProfilesAndDiagnosticsOnRequest()
        {
            // Expected sizes: profile arrays get the length n, PBL 2, Cloudbase 4 and
            // HorVisibilityParams 5; diagnostic arrays stay null unless they are requested.
            var plain = ProcessResult.Create(7);
            var diagnostic = ProcessResult.Create(7, true);

            Assert.Equal(7, plain.ExtAerosol.Length);
            Assert.Equal(new[] { 2, 4, 5 }, new[] { plain.PBL.Length, plain.Cloudbase.Length, plain.HorVisibilityParams.Length });
            Assert.Null(plain.CHASNR);
            Assert.Equal(7, diagnostic.TotalPRDerivative.Length);
        }
    }
}
