/*
 * Turns two channels of accumulated lidar photon counts into atmospheric profiles and scalar
 * results through static methods driven by C0. C0 builds overlap and afterpulse tables at the
 * working resolution, subtracts the far-range noise (C1), finds the usable range rMax (C2), then
 * denoises and range-corrects the signals (C3). From those it derives slope-method extinction,
 * boundary-layer and cloud-base heights, the corrected sum signal, a Fernald inversion, dust and
 * spherical shares, particulate estimates and visibility, writing each into the caller's
 * ProcessResult. The steps share the configuration loaded once by the static constructor and the
 * molecular model C61. Their order matters: rMax bounds the later fits and inversions, C4's cloud
 * base and C5's sum signal feed C6, and C6's total extinction feeds C7 to C9.
 */
using LidarWare.Tools;
using System;
using System.Linq;
using Altaxo.Calc.Regression;
using System.IO;

namespace DSP
{
    /// <summary>
    /// Holds no instance state; every method is static and shares the configuration and constants
    /// set up by the static constructor.
    /// </summary>
    public class DataProcesser
    {
        #region 计数器
        private static int count = 0;
        private static int count1 = 0;
        private static int count2 = 0;
        private static int count3 = 0;
        private static int count4 = 0;
        #endregion

        // 数据处理常数
        private static DataComputingConfig _cfg = null; //配置文件
        /// <summary>
        /// Scale factor applied by C3 to both range-corrected channels, so APr, BPr and every
        /// product derived from them carry this factor of 10000.
        /// </summary>
        private static float _prScale = 10000;//C2,C3用
        /// <summary>
        /// Set once in the static constructor: C61 uses C61_Const0 and C61_Const1 for the molecular
        /// model, r_const converts degrees to radians throughout, and F_Const1 enters every Fernald
        /// step in FV and FH.
        /// </summary>
        private static float C61_Const0;
        private static float C61_Const1;
        private static float r_const;
        private static float F_Const1;

        #region StaticConstructorUI
        /// <summary>
        /// 静态构造函数，计算常量。
        /// </summary>
        static DataProcesser()
        {
            // By the formula in C61, C61_Const0 is the molecular extinction C61 returns when the
            // level temperature is 0 °C and the pressure is 1013; C61 scales it from there.
            C61_Const0 = (float)(9.800999641418457 * Math.Pow(10, -23) * Math.Pow(Math.Pow(10, 7) / 532, 4.017));
            C61_Const1 = 0.1193662059461896f;
            r_const = (float)(Math.PI / 180);
            F_Const1 = 8.377581f;
            // The configuration is read from DataComputingConfig.xml in the current working
            // directory. If the file is absent, a default instance is used and written there, so
            // later runs load the same values. This happens once, before any member is first used.
            if (File.Exists("DataComputingConfig.xml"))
            {
                _cfg = Serializer.FromXMLFile<DataComputingConfig>("DataComputingConfig.xml");
            }
            else
            {
                _cfg = new DataComputingConfig();
                Serializer.ToXMLFile(_cfg, "DataComputingConfig.xml");
            }
        }
        #endregion

        #region C0

        /// <summary>
        /// 滞后校正
        /// </summary>
        /// <param name="ChA"></param>
        /// <param name="ChB"></param>
        /// <param name="freqNo"></param>
        public static void C0_0(int[] ChA, int[] ChB, int freqNo,float resolution)
        {
            float a = 20.0f;
            for (int i = 0; i < ChA.Length; i++)
            {
                // Corrects each count in place as n / (1 − 3·n / freqNo / resolution), where 3 =
                // 0.15·a. For example, n = 100, freqNo = 1000 and resolution = 15 give 100 / 0.98
                // = 102.04, stored as 102 after truncation. The correction only holds while 3·n /
                // freqNo / resolution stays below 1.
                ChA[i] = (int)((ChA[i]) / (1 - 0.15f * a * ChA[i] / freqNo / resolution));
            }

            for (int i = 0; i < ChB.Length; i++)
            {
                // Same in-place correction for channel B; callers see both arrays changed after
                // the call.
                ChB[i] = (int)((ChB[i]) / (1 - 0.15f * a * ChB[i] / freqNo / resolution));//减去消除量以后重新赋值
            }
       }

        public static void C0_1(int[] ChA, int[] ChB, ref float[] ChA_1, ref float[] ChB_1)
        {
            // Copies counts into the float arrays. The loop runs over ChA.Length, so ChB, ChA_1
            // and ChB_1 must each hold at least that many entries.
            for (int i = 0; i < ChA.Length; i++)
            {
                ChA_1[i] = ChA[i];
                ChB_1[i] = ChB[i];
            }

        }
        /// <summary>
        /// Runs the whole chain for one profile and writes into processResult's fields and arrays.
        /// Those arrays (DPR, PBL with two entries, Cloudbase with four, ExtAerosol and the rest)
        /// are written by index, so the caller must allocate them beforehand at least as long as
        /// ChA.
        /// </summary>
        public static void C0(ExtMethod extMethod, PMMethod pmMethod,
            int[] ChA, int[] ChB, float resolution, int freqNo,
            float laserEnergy, float altitude, float anglePitch,
            float temperature, float pressure, float humidity, AlgrithmParams param,
            ref ProcessResult processResult,
            bool dignostic = false)
        {
            #region 参数检查

            // Null, empty or unequal-length channels end the call silently, leaving processResult
            // as it was.
            if (ChA == null || ChB == null ||
                ChA.Length == 0 || ChB.Length == 0 ||
                ChA.Length != ChB.Length)
                return;
            // Out-of-range pressure is replaced by 1010 before any molecular step in C_slop or C6
            // reads it.
            if (pressure < 500 || pressure > 2000)
                pressure = 1010;
            #endregion

            int len_ChA = ChA.Length;
            float[] APr = new float[len_ChA];
            float[] BPr = new float[len_ChA];
            float[] totalABPr = new float[len_ChA];
            float[] ExtTotal = new float[len_ChA];

            float[] APr2 = new float[len_ChA];
            float[] BPr2 = new float[len_ChA];

            #region 得到订正后的overlap和afterpulse

            float[] interpolatedOverlapA;
            float[] interpolatedOverlapB;
            float[] interpolatedAfterPulseA;
            float[] interpolatedAfterPulseB;

            // At a 15 m resolution the parameter tables are used as they are; at any other
            // resolution they are resampled to one entry per bin out to 30000 m.
            BuildInterpolatedOverlapAndAfterPulse(
                param.OverlapA,
                param.OverlapB,
                param.AfterPulseA,
                param.AfterPulseB,
                resolution,
                out interpolatedOverlapA,
                out interpolatedOverlapB,
                out interpolatedAfterPulseA,
                out interpolatedAfterPulseB
                );

            #endregion

            #region C1 信噪比计算

            float ANoise;  //A通道的平均噪声
            float BNoise;  //B通道的平均噪声
            float ANoise2;
            float BNoise2;
            // RangeOfNoise is a distance, so dividing by resolution gives Mn, the 1-based bin
            // where the noise tail starts; for example, 22500 / 15 gives 1500. APr2 and BPr2
            // receive the noise-subtracted counts.
            C1(ChA, ChB, (int)(_cfg.RangeOfNoise / resolution), freqNo, laserEnergy, resolution,
                APr2, BPr2,
                out ANoise, out BNoise,
                out ANoise2, out BNoise2);
            #endregion

            #region C2  派高判断 rmax

            // Diagnostic mode also stores raw counts and per-bin SNR. It judges rMax on a 20·log10
            // scale of the signed ratio instead of C2's log10 of the absolute ratio, so the same
            // CNRHoldline cuts at a different signal level.
            if (dignostic)
            {
                processResult.CHARAW = ChA.ToFloatArray();
                processResult.CHBRAW = ChB.ToFloatArray();


                C2WithSNROut(
                    APr2, BPr2, freqNo, resolution,
                    ANoise2, BNoise2, param.CNRHoldline, param.CNRHoldline1,
                    out processResult.rMax,
                    processResult.CHASNR,
                    processResult.CHBSNR
                    );
            }
            else
            {
                C2(
                    APr2, BPr2, freqNo, resolution,
                    param.CNRHoldline, param.CNRHoldline1,
                    out processResult.rMax,
                    ANoise2, BNoise2
                    );
            }
            #endregion

            #region C2 降噪

            // Denoising comes after rMax is chosen, so rMax rests on the noise-subtracted but
            // unfiltered signal, while every later step uses the filtered one.
            DSP_Filter_Wavelet.C2_wavelet(APr2, ref APr2, param.Dec_factor);
            DSP_Filter_Wavelet.C2_wavelet(BPr2, ref BPr2, param.Dec_factor);
            #endregion

            #region C3  计算 APr BPr DPR

            // Turns the filtered counts into range-corrected, energy-normalised signals APr and
            // BPr and their ratio DPR.
            C3(APr2, BPr2, resolution, param.ChannelRatio, freqNo, laserEnergy, APr, BPr, processResult.DPR);

            #endregion

            #region  边界层，对流层计算和消光系数
            // C_slop applies the overlap and afterpulse correction to its own copies, so it can
            // use APr and BPr before C5 runs.
            C_slop(param.ChannelRatio,
                interpolatedOverlapA, interpolatedOverlapB,
                interpolatedAfterPulseA, interpolatedAfterPulseB,
                APr, BPr, resolution, processResult.rMax,                 
                temperature, anglePitch, pressure, altitude, 
                out processResult.HorVisibility, processResult.HorVisibilityParams);
            #endregion

            #region C4  边界层判断和云判断

            // Boundary layer and cloud base are found from APr and BPr without any overlap or
            // afterpulse correction.
            C4(APr, BPr, resolution, anglePitch,
                param.CLholdline,
                param.PBLholdline, param.ChannelRatio,
                processResult.PBL, processResult.Cloudbase, processResult.TotalPRDerivative, dignostic);

            #endregion

            #region C5  C51 C52 C53  得到最终的信号 APrFinal ，BPrFinal

            // Writes the corrected channels, scaled down by 10^6, to CHAPR2 and CHBPR2, their
            // unscaled weighted sum to totalABPr, and its logarithm to LnPr2.
            C5(param.ChannelRatio, interpolatedOverlapA, interpolatedOverlapB,
                interpolatedAfterPulseA, interpolatedAfterPulseB,
                APr, BPr, processResult.CHAPR2, processResult.CHBPR2, totalABPr, processResult.LnPr2);


            processResult.LnPr2Reverse = processResult.LnPr2;//反演查找斜率用

            #endregion

            #region C6   FV  get AOD  ExtAerosol    FV C6_wavelet

            // Must follow C2, C4 and C5, since it takes rMax, the cloud base and totalABPr.
            // ExtTotal is filled for ExtMethod.Fernald and ExtMethod.SaturationTest; for other
            // methods it stays all zero, and C7 to C9 then work on zeros.
            C6(extMethod, totalABPr, processResult.rMax, resolution, temperature, pressure,
                altitude, anglePitch, param.S1,
                out processResult.AOD, processResult.Cloudbase,
                processResult.ExtAerosol, ExtTotal, processResult.BackScattering);

            #endregion

            #region C7   get ExtDust  ExtSpherical

            // Splits ExtTotal into dust and spherical parts using the DPR from C3.
            C7(param.Theta1, param.Theta2, ExtTotal, processResult.DPR, processResult.ExtDust, processResult.ExtSpherical);
 
            #endregion

            #region C8  计算浓度  get PM10  PM2Dot5

            // Particulate estimates come from ExtTotal only, by the formula pmMethod selects.
            C8(pmMethod,param.A, param.B, humidity, ExtTotal, processResult.PM10, processResult.PM2Dot5);
            #endregion

            #region C9 计算水平能见度  GetVisibility

            // Visibility per bin from ExtTotal; bins with zero extinction give positive infinity.
            C9(ExtTotal, processResult.Visibility);
            
            #endregion
        }


        #endregion

        #region C1
        /// <summary>
        /// 计算信噪比
        /// </summary>
        /// <param name="ChA"></param>
        /// <param name="ChB"></param>
        /// <param name="Mn">取噪声位置</param>
        /// <param name="freq">累计次数</param>
        /// <param name="energy">单发能量</param>
        /// <param name="resolution">水平分辨率</param>
        /// <param name="A1">A通道减噪声</param>
        /// <param name="B1">B通道减噪声</param>
        /// <param name="ANoise"></param>
        /// <param name="BNoise"></param>
        /// <param name="ANoise2"></param>
        /// <param name="BNoise2"></param>
        public static void C1(int[] ChA, int[] ChB, int Mn, int freq,
                                            float energy, float resolution,
                                            float[] A1, float[] B1,
                                            out float ANoise, out float BNoise, out float ANoise2, out float BNoise2)
        {

            // The noise tail runs from 0-based index Mn − 1 to the end and holds len − Mn + 1
            // samples. Mn must lie between 1 and ChA.Length for that count to be positive.
            ANoise = 0;
            BNoise = 0;
            float ANoise1 = 0;
            float BNoise1 = 0;
            float Art = 0;
            float Brt = 0;

            int len_ChA = ChA.Length;

            //求噪声
            for (int i = Mn - 1; i < len_ChA; i++)
            {
                ANoise1 += ChA[i];
                BNoise1 += ChB[i];
            }

            // Mean background per channel. For example, len 2000 and Mn 1500 average the 501
            // samples at indices 1499 to 1999.
            ANoise = ANoise1 / (len_ChA - Mn + 1);
            BNoise = BNoise1 / (len_ChA - Mn + 1);

            //扣除噪声
            for (int i = 0; i < len_ChA; i++)
            {
                // The mean is subtracted from every bin, not only the tail, so A1 and B1 hold
                // signal above background and may go negative.
                A1[i] = ChA[i] - ANoise;
                B1[i] = ChB[i] - BNoise;
            }

            //求噪声均方根
            for (int i = Mn - 1; i < len_ChA; i++)
            {
                // Sum of squared residuals over the same tail; with the mean removed, this
                // measures the tail's spread.
                Art = Art + A1[i] * A1[i];
                Brt = Brt + B1[i] * B1[i];
            }

            // Root-mean-square noise, divided by the sample count plus one (502 in the example
            // above). C2 uses these values as the noise level.
            ANoise2 = (float)Math.Sqrt(Art / (len_ChA - Mn + 1 + 1));
            BNoise2 = (float)Math.Sqrt(Brt / (len_ChA - Mn + 1 + 1));

        }

        #endregion

        #region C2 求最大点 派高判断

        /// <summary> 派高判断
        /// 求最大点
        /// </summary>
        /// <param name="A1"></param>
        /// <param name="B1"></param>
        /// <param name="freqNo">累计次数</param>
        /// <param name="resolution"></param>
        /// <param name="CNRHoldline"></param>
        /// <param name="CNRHoldline1"></param>
        /// <param name="rMax">派高</param>
        public static void C2(float[] A1, float[] B1, int freqNo, float resolution, float CNRHoldline, float CNRHoldline1, out float rMax,
            float ANoise2, float BNoise2)
        {
            // rMax stays NaN unless some bin at or beyond 100 m falls to the threshold; only the
            // first such bin sets it.
            rMax = float.NaN;
            // Starts at bin (int)(100 / resolution), for example bin 6 at 15 m, skipping the near
            // range.
            for (int i = (int)(100 / resolution); i < A1.Length; i++)
            {
                // log10 of channel A's signal-to-noise ratio; a ratio of 3 gives 0.477. Channel B
                // is not checked.
                float CNRCHA = (float)(Math.Log10(Math.Abs(A1[i] / ANoise2)));//计算脉冲信噪比

                // A NaN ratio, as from 0 / 0, also ends the usable range. rMax is then (i +
                // 1)·resolution, the far edge of bin i.
                if (CNRCHA <= CNRHoldline || float.IsNaN(CNRCHA))
                {
                    if (float.IsNaN(rMax))
                        rMax = (i + 1) * resolution; // 判断点的高度
                }
            }
        }

        /// <summary>
        /// 派高判断
        /// 求最大点，并将信噪比也返回
        /// </summary>
        /// <param name="A1"></param>
        /// <param name="B1"></param>
        /// <param name="freqNo">累计次数</param>
        /// <param name="resolution"></param>
        /// <param name="CNRHoldline"></param>
        /// <param name="CNRHoldline1"></param>
        /// <param name="rMax"></param>
        /// <param name="SNRCHA">信噪比</param>
        /// <param name="SNRCHB">信噪比</param>
        public static void C2WithSNROut(float[] A1, float[] B1, int freqNo, float resolution,
            float ANoise2, float BNoise2, float CNRHoldline, float CNRHoldline1, out float rMax, float[] SNRCHA, float[] SNRCHB)
        {
            // Same rule as C2, but it also writes the per-bin SNR into SNRCHA and SNRCHB from the
            // start bin on; entries before it are left unchanged.
            rMax = float.NaN;
            for (int i = (int)(100 / resolution); i < A1.Length; i++)
            {
                // SNR in decibels, 20·log10 of the signed ratio. A negative residual yields NaN,
                // which the test below treats as the end of the usable range.
                SNRCHA[i] = (float)Math.Log10(A1[i] / ANoise2) * 20;
                SNRCHB[i] = (float)Math.Log10(B1[i] / BNoise2) * 20;//计算脉冲信噪比

                if (SNRCHA[i] <= CNRHoldline || float.IsNaN(SNRCHA[i]))
                {
                    if (float.IsNaN(rMax))
                        rMax = (i + 1) * resolution; // 判断点的高度
                }
            }
        }
        #endregion

        #region C3 计算APr，Bpr，DPR

        /// <summary>
        /// 计算APr，Bpr，DPR
        /// </summary>
        /// <param name="A1"></param> //A通道减噪声
        /// <param name="B1"></param> //B通道减噪声
        /// <param name="resolution"></param>//水平分辨率
        /// <param name="cr"></param> //通道比
        /// <param name="freqNo"></param>//累计次数
        /// <param name="laserEnergy"></param>//单发能量
        /// <param name="APr"></param>//结果存放
        /// <param name="BPr"></param>//结果存放
        /// <param name="DPR"></param> //结果存放
        public static void C3(float[] A1, float[] B1, float resolution,
                                            float cr, int freqNo,
                                            float laserEnergy, float[] APr, float[] BPr, float[] DPR)
        {
            float range = 0;
            // Normalisation for shot count, pulse energy and resolution; at 15 m it reduces to
            // freqNo·laserEnergy·100.
            float Cp = freqNo * laserEnergy * 100 * resolution / 15;
            for (int i = 0; i < A1.Length; i++)
            {
                range = (i + 1) * resolution;//距离
                // Range-squared correction. For A1 = 50 at bin 9 with 15 m bins, R = 150; with
                // freqNo 1000 and energy 1 this gives 50·22500 / 100000 · 10000 = 112500.
                APr[i] = A1[i] * range * range / Cp * _prScale;
                BPr[i] = B1[i] * range * range * cr / Cp * _prScale;
                // BPr already includes the channel ratio cr, so DPR compares the weighted
                // channels. A zero APr gives 0 instead of a division by zero.
                DPR[i] = APr[i] == 0 ? 0 : BPr[i] / APr[i];
            }
        }
        #endregion


        #region C_slop

        /// <summary>
        /// 计算斜率法
        /// </summary>
        /// <param name="ChanalRatio"></param>
        /// <param name="rMax"></param> // 派高
        /// <param name="temperature"></param>
        /// <param name="pitch"></param>
        /// <param name="pressure"></param>
        /// <param name="altitude"></param>
        /// <param name="ext_slope"></param> //水平能见度
        /// <param name="extSlopeParams">返回要存数据库的中间值数组，包括：截距，斜率，结束高度，相关性判断值，是否可用获得雾霾 </param>
        public static void C_slop(float ChanalRatio,
                                         float[] Overlap0,
                                         float[] Overlap1,
                                         float[] APLS0,
                                         float[] APLS1,
                                         float[] APr,
                                         float[] BPr,
                                         float resolution,
                                         float rMax,
                                         float temperature,
                                         float pitch,
                                         float pressure,
                                         float altitude,
                                         out float ext_slope,
                                         Single[] extSlopeParams)
        {
            // All five output slots are cleared first, so the short-range exit leaves them at
            // zero.
            extSlopeParams.ZeroMe();
            // The fit spans bins 99 to len_lin − 1, that is, from 100·resolution out to rMax.
            int len_lin = (int)(rMax / resolution);
            int len_start = 99;

            // Fewer than 100 usable bins (1500 m at 15 m resolution) gives ext_slope 0 with no
            // fit.
            if (len_lin < 100)  //先判断派高，600m
            {
                ext_slope = 0f;
            }
            else
            {
                float[] ext = new float[len_lin - len_start];     //新信号
                float[] lnPr = new float[len_lin - len_start];    //ln（新信号）
                float[] dist = new float[len_lin - len_start];    //距离

                float[] apr = new float[APr.Length];
                float[] bpr = new float[APr.Length];

                // Subtracts the afterpulse and divides by the overlap over the whole profile, so
                // Overlap0, Overlap1, APLS0 and APLS1 must be at least as long as APr.
                for (int i = 0; i < APr.Length; i++)
                {
                    apr[i] = (APr[i] - APLS0[i]) / Overlap0[i];
                    bpr[i] = (BPr[i] - APLS1[i]) / Overlap1[i];
                }
                // Slot 2 holds the end range of the fit and slot 0 its start range.
                extSlopeParams[2] = len_lin * resolution;
                extSlopeParams[0] = (len_start + 1) * resolution;
                for (int i = 0; i < len_lin - len_start; i++)
                {
                    // Weighted sum of both channels. The absolute value keeps the logarithm
                    // defined for negative residuals, but a zero sum gives negative infinity.
                    ext[i] = apr[i + len_start] + bpr[i + len_start] * ChanalRatio;
                    ext[i] = Math.Abs(ext[i]);
                    lnPr[i] = (float)Math.Log(ext[i]);
                    dist[i] = (i + len_start + 1) * resolution;
                }
                float interc = 0;
                float incline = 0;
                // Straight-line fit of ln(signal) against distance; incline is the slope per unit
                // distance and interc the value at zero distance.
                H_Slop.polyfit(dist, lnPr, ref interc, ref incline);
                ////执行斜率法计算所有结果值
                extSlopeParams[3] = (incline * dist[len_lin - len_start - 1] + interc);
                // Slots 1 and 3 hold the fitted ln(signal) at the first and last distance.
                extSlopeParams[1] = incline * dist[0] + interc;

                // Midpoint of the fitted span. rMax 3000 at 15 m gives 101 points from 1500 to
                // 3000 m and an rCom of 2250.
                float rCom = (dist[0] + dist[len_lin - len_start - 1]) / (2);
                float sigma1 = 0;
                float sigma3 = 0;
                float nextSigma1 = 0f;
                float nextSigma3 = 0f;
                // Molecular extinction at rCom and one bin further, for the correction term below.
                C61(temperature, pitch, pressure, altitude, rCom, out sigma1, out sigma3);
                C61(temperature, pitch, pressure, altitude, rCom + resolution, out nextSigma1, out nextSigma3);
                // Half the relative change of molecular extinction across one bin, added back to
                // the slope-method result.
                float K_correct = 1 / sigma1 * (nextSigma1 - sigma1) / resolution / 2;
                // In a range-corrected return the log slope is about minus twice the extinction,
                // so −incline/2 minus the molecular part estimates the aerosol extinction. The
                // factor 1000 rescales it to per kilometre when distances are in metres.
                ext_slope = (-incline / 2 - sigma1 + K_correct) * 1000;			//返回值即为斜率法能见度，单位km

                // The rest computes a correlation between ln(signal) and the fitted line, as a
                // quality measure for the fit.
                float mean_lnPr = 0;    //求均值
                float mean_lnPr_reg = 0;    //幅度相同的相关性
                for (int i = 0; i < len_lin - len_start; i++)
                {
                    mean_lnPr += lnPr[i];
                    mean_lnPr_reg += (incline * dist[i] + interc);
                }
                mean_lnPr /= (len_lin - len_start);
                mean_lnPr_reg /= (len_lin - len_start);

                float D_lnPr = 0;
                float D_lnPr_Reg = 0;
                float CoVar = 0;
                for (int i = 0; i < len_lin - len_start; i++)
                {
                    D_lnPr += (lnPr[i] - mean_lnPr) * (lnPr[i] - mean_lnPr);
                    D_lnPr_Reg += (incline * dist[i] + interc - mean_lnPr_reg) * (incline * dist[i] + interc - mean_lnPr_reg);
                    CoVar += (lnPr[i] - mean_lnPr) * (incline * dist[i] + interc - mean_lnPr_reg);
                }
                D_lnPr /= (len_lin - len_start);
                D_lnPr_Reg /= (len_lin - len_start);
                CoVar /= (len_lin - len_start);
                // Slot 4 is the covariance over the root of both variances; the shared division by
                // the point count cancels. Values near 1 mean the log signal lies close to a
                // straight line.
                extSlopeParams[4] = CoVar / (float)(Math.Sqrt(D_lnPr * D_lnPr_Reg));
            }
        }
        #endregion

        #region C4 求云和边界层  C41   C42

        /// <summary>
        /// 计算边界层和云高 
        /// </summary>
        /// <param name="APr"></param>
        /// <param name="BPr"></param>
        /// <param name="resolution"></param>
        /// <param name="AnglePitch"></param>
        /// <param name="CLholdline"></param> // 云微分阈值
        /// <param name="PBLholdline"></param> // 边界层微分阈值
        /// <param name="ChanalRatio"></param> // 通道比
        /// <param name="PBL"></param>  // 边界层结果数组
        /// <param name="CloudBase"></param> // 云高结果数组
        public static void C4(float[] APr, float[] BPr, float resolution, float AnglePitch,
                                float CLholdline, float PBLholdline, float ChanalRatio, float[] PBL,
                                float[] CloudBase, float[] totalPRDerivative, bool dignostic)
        {
            double[] Total_pr = new double[APr.Length];

            for (int i = 0; i < Total_pr.Length; i++)
            {
                // Total signal per bin: channel A plus ratio-weighted channel B, in double
                // precision for the Savitzky–Golay filters.
                Total_pr[i] = APr[i] + BPr[i] * ChanalRatio;
            }
            // C41 and C42 read the same Total_pr and write separate outputs.
            C41(Total_pr, resolution, AnglePitch, PBLholdline, PBL,
                totalPRDerivative, dignostic);

            C42(Total_pr, resolution, AnglePitch, CLholdline, CloudBase);
        }

        #region       边界层求解
        /// <summary>
        /// 求边界层高度
        /// </summary>
        /// <param name="ABPR"></param>        //A+B*CA
        /// <param name="resolution"></param>        //距离分辨率
        /// <param name="AnglePitch"></param>         //激光角度
        /// <param name="PBL"></param>              //返回的结果
        public static void C41(double[] ABPR, float resolution, float AnglePitch,
                                float PBLholdline, float[] PBL, float[] totalPRDerivative, bool dignostic)
        {
            // Both heights start as NaN; a pass that finds no accepted minimum leaves its slot
            // NaN.
            PBL[0] = float.NaN;
            PBL[1] = float.NaN;

            double[] smoothed = new double[ABPR.Length];
            double[] Derivative_Pr = new double[ABPR.Length];
            double[] output = new double[ABPR.Length];

            float sin_pitch = (float)Math.Sin(r_const * AnglePitch);//角度转化

            // 51-point quartic smoothing (derivative order 0) of the total signal.
            SavitzkyGolay smoother = new SavitzkyGolay(51, 0, 4);
            smoother.Apply(ABPR, smoothed);

            // 21-point quadratic first derivative of the smoothed signal, per bin.
            SavitzkyGolay differentiator = new SavitzkyGolay(21, 1, 2);
            differentiator.Apply(smoothed, Derivative_Pr);

            for (int j = 0; j < Derivative_Pr.Length; j++)
            {
                // Converts per bin to per unit distance.
                Derivative_Pr[j] = Derivative_Pr[j] / resolution;
            }

            // Search window in bins. At 15 m and 90° it covers bins 5 to 120, from just past 60 m
            // out to 1800 m. A smaller pitch stretches the slant limit so the height limit stays
            // at 1800.
            float Left = 60.0f / resolution;
            float Right = 1800.0f / sin_pitch / resolution;
            for (int k = 0; k < Derivative_Pr.Length; k++)
            {
                // A value is kept only inside the window and only where the derivative is below
                // PBLholdline; elsewhere output stays 0. Boundary-layer candidates are therefore
                // strong signal drops.
                if (k > Left && k <= Right &&
                    Derivative_Pr[k] < PBLholdline)
                    output[k] = Derivative_Pr[k];
            }
            // 求边界层第二个点   
            int pick = -1;
            // Two passes, each finding the most negative derivative; from the second pass on, the
            // ±12 bins around the previous pick are zeroed first. A pick counts only if the
            // minimum is non-zero and it and the 3 bins either side are all negative; its height
            // is bin·resolution·sin(pitch). A rejected pick is still kept in pick, so the next pass
            // skips its neighbourhood.
            for (int k = 0; k < 2; k++)
            {
                if (pick != -1)
                    ZeroFromCenterPoint(output, pick, 12, 12);
                double smallest = Double.MaxValue;
                for (int i = 0; i < output.Length; i++)
                {
                    if (output[i] < smallest)
                    {
                        pick = i;
                        smallest = output[i];
                    }
                }
                //判断临界点一致性
                if (smallest != 0 && GetArrayConsistent(output, pick, 3, 3, 0.0, false))
                    PBL[k] = (float)(pick * resolution * sin_pitch);

            }
            //排序，第一个值不大于第二个值
            if (PBL[0] != float.NaN && !(PBL[1] == float.NaN))
            {
                // Comparisons with NaN are always false, so the guard above always passes. A NaN
                // in either slot also makes this test false, so the pair is swapped only when both
                // heights exist and the first is larger.
                if (PBL[0] > PBL[1])
                {
                    float tmp1 = PBL[0];
                    PBL[0] = PBL[1];
                    PBL[1] = tmp1;
                }
            }
            // Copies the derivative for diagnostics; totalPRDerivative must be no longer than the
            // profile.
            if (dignostic && totalPRDerivative != null)
            {
                for (int i = 0; i < totalPRDerivative.Length; i++)
                    totalPRDerivative[i] = (float)Derivative_Pr[i];
            }


        }
        #endregion
        #region       云底高求解
        /// <summary>
        /// 求云底高
        /// </summary>
        /// <param name="ABPR"></param>
        /// <param name="resolution"></param>
        /// <param name="AnglePitch"></param>
        /// <param name="CloudBase"></param>
        public static void C42(double[] ABPR, float resolution, float AnglePitch,
                                                 float CLholdline, float[] CloudBase)
        {
            // All four heights default to 0, and rejected passes keep 0.
            CloudBase[0] = 0;
            CloudBase[1] = 0;
            CloudBase[2] = 0;
            CloudBase[3] = 0;

            double[] smoothed = new double[ABPR.Length];
            double[] FilterResult_diff = new double[ABPR.Length];
            double[] Derivative = new double[ABPR.Length];

            float sin_pitch = (float)Math.Sin(r_const * AnglePitch); //角度转化

            // 21-point quartic smoothing, then a 21-point quadratic first derivative, divided by
            // resolution below.
            SavitzkyGolay smoother = new SavitzkyGolay(21, 0, 4);
            smoother.Apply(ABPR, smoothed);

            SavitzkyGolay differentiator = new SavitzkyGolay(21, 1, 2);
            differentiator.Apply(smoothed, FilterResult_diff);


            for (int i = 0; i < FilterResult_diff.Length; i++)
            {
                FilterResult_diff[i] = FilterResult_diff[i] / resolution;
            }
            float Left = 60.0f / resolution;
            // Search window from past 60 m out to a slant range reaching 12000 m height; at 15 m
            // and 90° it covers bins 5 to 800.
            float Right = 12000.0f / sin_pitch / resolution;

            for (int i = 0; i < FilterResult_diff.Length; i++)
            {
                // Keeps only derivatives at or above CLholdline, so cloud candidates are strong
                // signal rises.
                if (i > Left && i <= Right && FilterResult_diff[i] >= CLholdline)
                    Derivative[i] = FilterResult_diff[i];
            }

            #region

            int pick = -1;
            // Four passes, each taking the largest remaining derivative from index 30 on, after
            // zeroing ±4 bins around the previous pick.
            for (int k = 0; k < 4; k++)
            {
                if (pick != -1)
                    ZeroFromCenterPoint(Derivative, pick, 4, 4);
                // Starting at MinValue means some index is always picked. When every entry is 0,
                // index 30 wins and the consistency test rejects it.
                double largest = double.MinValue;
                for (int i = 30; i < Derivative.Length; i++)
                {
                    if (Derivative[i] > largest)
                    {
                        pick = i;
                        largest = Derivative[i];
                    }
                }
                // A pick is accepted only if the signal is positive from the pick to 7 bins beyond
                // and the derivative is positive within 4 bins either side.
                if (GetArrayConsistent(ABPR, pick, 0, 7, 0.0, true) && GetArrayConsistent(Derivative, pick, 4, 4, 0.0, true))
                    CloudBase[k] = (float)(pick * resolution * sin_pitch);

            }

            #region 排序
            // Ascending sort, so zeros from rejected passes come first; for example, {0, 2400, 0,
            // 900} becomes {0, 0, 900, 2400}.
            CloudBase.OrderBy(a => a).ToArray().CopyTo(CloudBase, 0);//排序
            #endregion
            #endregion
        }

        /// <summary>
        /// 判断array[middle]的左右left，right长度的值是否全部大于(大于时)小于(小于时)
        /// </summary>
        /// <param name="array"></param>
        /// <param name="middle"></param>
        /// <param name="left"></param>
        /// <param name="right"></param>
        /// <param name="value"></param>
        /// <param name="greater"></param>
        /// <returns></returns>
        private static bool GetArrayConsistent(double[] array, int middle, int left, int right, double value, bool greater)
        {
            bool isTrue = true;
            // A window that runs past either end counts as inconsistent. For example, middle 5
            // with left 3 and right 3 checks indices 2 to 8.
            if (middle - left < 0 || middle + right >= array.Length)
                return false;
            int LeftPoint = middle - left;
            int RightPoint = middle + right;
            for (int i = LeftPoint; i <= RightPoint; i++)
            {
                // The comparison is strict, so a single element equal to value fails the test.
                if (greater)
                {
                    if (!(array[i] > value))
                    {
                        isTrue = false;
                        break;
                    }
                }
                else
                {
                    if (!(array[i] < value))
                    {
                        isTrue = false;
                        break;
                    }
                }
            }
            return isTrue;
        }
        /// <summary>
        ///将array下标middle为中心，左右长度分别为left和right区域赋值为0；
        /// </summary>
        /// <param name="array"></param>
        /// <param name="middle"></param>
        /// <param name="left"></param>
        /// <param name="right"></param>
        private static void ZeroFromCenterPoint(double[] array, int middle, int left, int right)
        {
            // The window is clamped to the array, so picks near either end zero only the elements
            // that exist.
            int startPoint = middle - left < 0 ? 0 : (middle - left);
            int endPoint = middle + right >= array.Length ? (array.Length - 1) : middle + right;
            for (int i = startPoint; i <= endPoint; i++)
                array[i] = 0;
        }
        #endregion
        #endregion

        #region C5


        /// <summary>
        /// C51 C52 C53  得到最终的信号 APrFinal ，BPrFinal
        /// </summary>
        /// <param name="ChanalRatio"></param>///通道比
        /// <param name="Overlap0"></param>///输入参数 重叠因子
        /// <param name="Overlap1"></param>///输入参数 重叠因子
        /// <param name="APLS0"></param>///输入参数 辅脉冲因子
        /// <param name="APLS1"></param>///输入参数 辅脉冲因子
        /// <param name="APr"></param>///去噪声后的APR通道  C3得到
        /// <param name="BPr"></param>///去噪声后的BPR通道  C3得到
        /// <param name="APrFinal"></param>///求出的最后值
        /// <param name="BPrFinal"></param>///求出的最后值
        /// <param name="totalABPr"></param>///结果A+B通道的和（公式里的SN值）
        /// <param name="lnPr2"></param>///求的最后值
        public static void C5(float ChanalRatio,
                                 float[] Overlap0, float[] Overlap1,
                                 float[] APLS0, float[] APLS1,
                                 float[] APr, float[] BPr,
                                 float[] APrFinal, float[] BPrFinal, float[] totalABPr, float[] lnPr2)
        {
            // Removes the afterpulse, then divides by the overlap; all four table arrays must be
            // at least as long as APr.
            for (int i = 0; i < APr.Length; i++)
            {
                APrFinal[i] = (APr[i] - APLS0[i]) / Overlap0[i];//C51
                BPrFinal[i] = (BPr[i] - APLS1[i]) / Overlap1[i];//C51
            }

            for (int i = 0; i < APr.Length; i++)
            {
                // The weighted sum is taken before the 10^6 scaling below, so totalABPr and lnPr2
                // stay unscaled. In the log, a negative sum gives NaN and a zero sum gives
                // negative infinity.
                totalABPr[i] = APrFinal[i] + BPrFinal[i] * ChanalRatio;//C52
                lnPr2[i] = (float)Math.Log(totalABPr[i]);//C53

                // Only the per-channel outputs are scaled down.
                APrFinal[i] /= 1000000;//C53
                BPrFinal[i] /= 1000000;//C53
            }
        }
        #endregion

        #region C6
        /// <summary>
        /// Fv方法求消光系数AOD
        /// </summary>
        /// <param name="totalABPr"></param> //total值，用于前项后项反演
        /// <param name="rMax"></param> //判断派高
        /// <param name="resolution"></param>
        /// <param name="temperature"></param>
        /// <param name="pressure"></param>
        /// <param name="altitude"></param>
        /// <param name="pitch"></param>
        /// <param name="S1"></param> //万能常数  大致为25
        /// <param name="cloudbase"></param> //云高
        /// <param name="AOD"></param> //结果值  AOD-消光系数值
        /// <param name="extAerosol"></param> //求出的反演结果数组
        /// <param name="extTotal">返回的数组一个是是消光系数含气溶胶 + 分子</param>  
        /// <param name="backscattering">返回的数组含雾霾</param>  
        public static void C6(ExtMethod extMethod,
            float[] totalABPr, float rMax, float resolution,
            float temperature, float pressure, float altitude,
            float pitch, float S1,
            out float AOD, float [] cloudbase,
            float[] extAerosol, float[] extTotal, float[] backscattering)
        {
            //统一求消光系数
            
            AOD = float.NaN;
            // Fernald (F) and SaturationTest (FH) fill extAerosol, extTotal and AOD; any other
            // value leaves them unchanged, with AOD NaN.
            switch (extMethod)
            {
                case ExtMethod.Fernald:
                    {
                        F(totalABPr, resolution, rMax, temperature, pressure, altitude, pitch, S1,
                            cloudbase, out AOD,
                            extAerosol, extTotal);//此方法求AOD
                        break;
                    }
                case ExtMethod.SaturationTest:
                    {
                        FH(totalABPr, resolution, rMax, temperature, pressure, altitude, pitch, S1,
                            out AOD, extAerosol, extTotal);
                        break;
                    }
                default:
                    {
                        break;
                    }
            }
            //串行计算雾霾消光系数

            if (backscattering != null)
            {
                // Aerosol backscatter as extinction divided by the ratio S1, in the units
                // extAerosol has after the inversion.
                for (int i = 0; i < extAerosol.Length; i++)
                    backscattering[i] = extAerosol[i] / S1;//计算雾霾后向散射 
            }
        }
        #endregion

        #region C61  得到分子层数据  
        /// <summary>
        /// 求大气分子数据
        /// </summary>
        /// <param name="temperature"></param>
        /// <param name="pitch"></param>
        /// <param name="pressure"></param>
        /// <param name="altitude"></param>
        /// <param name="r"></param>
        /// <param name="ext"></param>
        /// <param name="bs"></param>
        private static void C61(float temperature, float pitch, float pressure, float altitude, float r,
                                                out float ext, out float bs)
        {
            // Height of the point: slant range times sin(pitch), plus the site altitude.
            float alt = r * (float)Math.Sin(pitch * r_const) + altitude;
            float a = 0.0f;
            float pre = 0.0f;

            // Barometric scaling of the surface pressure; at 1000 m the factor is about 0.887.
            pre = pressure * (float)Math.Pow(1 - alt / 44331d, 5.26317);//在当前压强和温度下，得到真实压强
            // Level temperature falls by 0.65 per 100 m below 11000 m and stays fixed at 71.5
            // below the surface value up to 20000 m. It then rises by 1 per 1000 m, and above
            // 30000 m a stays 0.
            if (alt < 11000)
                a = temperature - 0.65f * alt / 100.0f;
            else if (alt < 20000)
                a = temperature - 71.5f;
            else if (alt < 30000)
                a = temperature - 71.5f + (alt - 20000) / 1000;
            //C61_Const0和C61_Const1是预先计算常数
            ext = C61_Const0 * (273 / (273 + a)) * (pre / 1013);//实际的环境温度和压强
            // ext grows with pressure and falls with temperature (taken in °C through 273 + a); bs
            // is a fixed fraction of ext.
            bs = ext * C61_Const1;
        }
        #endregion

        #region C7
        /// <summary>
        /// 计算沙尘和气溶胶比值
        /// </summary>
        /// <param name="theta1"></param>
        /// <param name="theta2"></param>
        /// <param name="extTotal"></param>
        /// <param name="dpr"></param>
        /// <param name="extDust"></param>
        /// <param name="extSpherical"></param>
        public static void C7(float theta1, float theta2, float[] extTotal, float[] dpr, float[] extDust
            , float[] extSpherical)
        {
            float dustShare = 0;
            for (int i = 0; i < extTotal.Length; i++)
            {
                // dustShare is 0 when dpr equals theta2 and 1 when it equals theta1. For example,
                // theta1 0.3, theta2 0.05 and dpr 0.2 give 0.15·1.3 / 1.2 / 0.25 = 0.65.
                // It is not clamped, so dpr outside that range gives shares below 0 or above 1,
                // and equal thetas divide by zero.
                dustShare = (dpr[i] - theta2) * (1 + theta1) / (1 + dpr[i]) / (theta1 - theta2);
                extSpherical[i] = (1 - dustShare) * extTotal[i];//球面粒子
                extDust[i] = dustShare * extTotal[i];//非球沙尘
            }
        }
        #endregion

        #region C8
        /// <summary>
        /// 计算所有的浓度估计
        /// </summary>
        /// <param name="A"></param>
        /// <param name="B"></param>
        /// <param name="humidity"></param>
        /// <param name="extTotal"></param>
        /// <param name="pm10"></param>
        /// <param name="pm2dot5"></param>
        public static void C8(PMMethod pmMethod,float A, float B, float humidity, float[] extTotal, float[] pm10, float[] pm2dot5)
        {
            // PM2.5 uses a third of A, with the same exponent or offset B.
            float pm2_5factor = A / 3;
        
            switch (pmMethod)
            {
                case PMMethod.ParamEstimation:
                    {
                        for (int i = 0; i < extTotal.Length; i++)
                        {
                            // Power law in extinction: PM10 = A·ext^B.
                            pm10[i] = A * (float)Math.Pow(extTotal[i], B);
                            pm2dot5[i] = pm2_5factor * (float)Math.Pow(extTotal[i], B);
                        }
                        break;
                    }
                case PMMethod.RelativeHumidity:
                    {
                        for (int i = 0; i < extTotal.Length; i++)
                        {
                            // Raising (1 − h/100) to −1 and dividing by it multiplies by (1 −
                            // h/100). Humidity 60 gives A·ext·0.4 + B, and humidity 100 gives just
                            // B. Any other pmMethod leaves both arrays unchanged.
                            pm10[i] = A * extTotal[i] / (float)Math.Pow(1d - humidity / 100d, -1) + B;
                            pm2dot5[i] = pm2_5factor * extTotal[i] / (float)Math.Pow(1d - humidity / 100d, -1) + B;
                        }
                        break;
                    }
            }
           
        }
        #endregion

        #region C9
        /// <summary>
        /// 计算水平能见度
        /// </summary>
        /// <param name="extTotal"></param>
        /// <param name="visibility"></param>
        public static void C9(float[] extTotal, float[] visibility)
        {
            for (int i = 0; i < extTotal.Length; i++)
            {
                // Visibility is inversely proportional to total extinction: 0.5 gives 7.824, and 0
                // gives positive infinity.
                visibility[i] = 3.912f / extTotal[i];
            }
        }
        #endregion

        #region FV
        public static void F_Const(float[] totalABPr,
            float temperature, float pitch, float pressure, float altitude,
            float rMax, float resolution, float[] cloudbase, out float F_Const0)
        {
            // The argument is replaced, so the fit always spans a fixed range out to 15000; at 15
            // m that is bins 299 to 998.
            rMax = 15000;
            int len_lin = (int)(rMax / resolution) - 1;//派高
            int len_start = 299; //帘低
            float[] lnPr = new float[len_lin - len_start];
            float[] dist = new float[len_lin - len_start];
            for (int i = len_start; i < len_lin; i++)
            {
                // The absolute value is written back into the caller's array, so FV and C0 see
                // these bins as non-negative afterwards.
                totalABPr[i] = Math.Abs(totalABPr[i]);//取绝对值
                lnPr[i - len_start] = (float)Math.Log(totalABPr[i]);
                dist[i - len_start] = (i + 1) * resolution;
            }

            float sigma1, sigma3, rCom, rNext;
            float intercept = 0f, incline = 0f;
            // Fit of ln(signal) against range.
            H_Slop.polyfit(dist, lnPr, ref intercept, ref incline);//3.3.1

            // Integer division picks the midpoint bin: (299 + 999 + 1) / 2 = 649, so at 15 m rCom =
            // 9735 and rNext = 9750.
            rCom = (len_start + len_lin + 1) / 2 * resolution;
            rNext = ((len_start + len_lin + 1) / 2 + 1) * resolution;

            sigma1 = 0f;
            sigma3 = 0f;
            float nextSigma1 = 0f;
            float nextSigma3 = 0f;
            C61(temperature, pitch, pressure, altitude, rCom, out sigma1, out sigma3);
            C61(temperature, pitch, pressure, altitude, rNext, out nextSigma1, out nextSigma3);
            // Same slope-method estimate as C_slop but without the factor 1000. It gives the
            // far-range aerosol extinction that starts FV.
            float k_correct = 1 / sigma1 * (nextSigma1 - sigma1) / resolution / 2;
            F_Const0 = (-incline / 2 - sigma1 + k_correct);
        }

        /// <summary>
        /// 求消光系数AOD
        /// </summary>
        /// <param name="totalABPr"></param>//反演参数
        /// <param name="rMax"></param>//判断派高
        /// <param name="resolution"></param>
        /// <param name="temperature"></param>
        /// <param name="pressure"></param>
        /// <param name="altitude"></param>
        /// <param name="pitch"></param>
        /// <param name="S1"></param>//万能常数  大致为25
        /// <param name="cloudbase"></param>//云高
        /// <param name="AOD"></param>//结果值  AOD-消光系数值
        /// <param name="ExtAerosol"></param>//求出的反演结果数组
        /// <param name="extTotal">返回的数组一个是是消光系数含气溶胶 + 分子</param>  
        public static void F(float[] totalABPr, float resolution, float rMax,
                             float temperature,
                                               float pressure, float altitude, float pitch,
                                               float S1, float[] cloudbase, out float AOD,
                                               float[] ExtAerosol, float[] extTotal)
        {

            // Fernald inversion; all the work is done in FV.
            FV(totalABPr, resolution, rMax, temperature, pressure, altitude, pitch, S1,
                            cloudbase, out AOD,
                            ExtAerosol, extTotal);
        }

        //FV前项后项都能做
        public static void FV(float[] totalABPr, float resolution, float rMax,
                             float temperature,
                                               float pressure, float altitude, float pitch,
                                               float S1, float[] cloudbase, out float AOD,
                                               float[] ExtAerosol, float[] extTotal)
        {

            // Ct tracks the smallest signal-to-molecular ratio found, and refBin is the reference
            // bin where the inversion starts.
            float Ct = float.MaxValue;
            AOD = 0.0f;
            float[] sigma1 = new float[totalABPr.Length];
            float[] sigma3 = new float[totalABPr.Length];
            float re;
            int refBin = -1;

            // A NaN rMax returns AOD 0 and leaves both arrays unchanged.
            if (float.IsNaN(rMax))
                return;

            #region 调用反演底层查找斜率法

            //调用反演底层查找斜率法，将返回值，写入ExtAerosol[refBin]，作为反演起始点
            float extAerosolSlope0 = 0;
            // Reference extinction for the starting bin, from a far-range slope fit. This call
            // also makes totalABPr non-negative over its fit range.
            F_Const(totalABPr, temperature, pitch, pressure, altitude, rMax, resolution, cloudbase, out extAerosolSlope0);//斜率法
            #endregion

            int len_lin = (int)(rMax / resolution);
            double exponent = 0.0;

            float[] ratio = new float[totalABPr.Length];

            // Molecular extinction and backscatter per bin from bin 20 on. The ratio of signal to
            // molecular backscatter is lowest where the return looks most molecular.
            for (int i = 20; i < totalABPr.Length; i++)
            {
                re = (i + 1) * resolution;
                C61(temperature, pitch, pressure, altitude, re, out sigma1[i], out sigma3[i]);
                ratio[i] = totalABPr[i] / sigma3[i];
            }

            if (len_lin > 50)
            {
                // refBin is one bin before the smallest ratio among bins 50 to len_lin − 1; for
                // example, rMax 3000 at 15 m searches bins 50 to 199.
                for (int i = 50; i < len_lin; i++)//count是为了排除刚发射激光的区域能量误差对计算结果造成的影响
                {
                    if (ratio[i] < Ct)
                    {
                        Ct = ratio[i];
                        refBin = i - 1;
                    }
                }
            }
            else
            {
                // With 50 usable bins or fewer, the inversion starts at len_lin and only the
                // inward pass runs.
                refBin = len_lin;
            }

            // The reference value at refBin seeds both passes below.
            ExtAerosol[refBin] = extAerosolSlope0;

            /********前向反演******/
            for (int i = refBin; i > 0; i--)
            {
                // Inward step, with X the signal, Sm = F_Const1 and T = exp((S1 − Sm)(βm[i−1] +
                // βm[i])·Δr): σa[i−1] = X[i−1]·T / (X[i] / (σa[i] + S1·σm[i]/Sm) + (X[i] +
                // X[i−1]·T)·Δr) − S1·σm[i−1]/Sm. Each result depends on the one before it.
                re = (i + 1) * resolution;
                C61(temperature, pitch, pressure, altitude, re, out sigma1[i], out sigma3[i]);
                re = i * resolution;
                C61(temperature, pitch, pressure, altitude, re, out sigma1[i - 1], out sigma3[i - 1]);
                exponent = (S1 - F_Const1) * (sigma3[i - 1] + sigma3[i]) * resolution;
                ExtAerosol[i - 1] = totalABPr[i - 1] * (float)Math.Exp(exponent) / (totalABPr[i] / (ExtAerosol[i] + sigma1[i] * S1 / F_Const1) +
                    (totalABPr[i] + totalABPr[i - 1] * (float)Math.Exp(exponent)) * resolution) - S1 * sigma1[i - 1] / F_Const1;

                // Inward values are kept non-negative.
                ExtAerosol[i - 1] = Math.Abs(ExtAerosol[i - 1]);
            }
            /********后向反演******/

            for (int i = refBin; i < len_lin; i++)
            {
                // Outward step from refBin to len_lin with the matching formula, signs reversed.
                // These values are not made non-negative, and bins past len_lin are not computed
                // here.
                exponent = (S1 - F_Const1) * (sigma3[i + 1] + sigma3[i]) * resolution;
                re = (i + 1) * resolution;
                C61(temperature, pitch, pressure, altitude, re, out sigma1[i], out sigma3[i]);
                re = (i + 2) * resolution;
                C61(temperature, pitch, pressure, altitude, re, out sigma1[i + 1], out sigma3[i + 1]);
                ExtAerosol[i + 1] = totalABPr[i + 1] * (float)Math.Exp(-1d * exponent) / (totalABPr[i] / (ExtAerosol[i] + sigma1[i] * S1 / F_Const1) -
                    (totalABPr[i] + totalABPr[i + 1] * (float)Math.Exp(-1d * exponent)) * resolution) - S1 * sigma1[i + 1] / F_Const1;
            }

            // Scales the whole aerosol profile by 1000 and adds the molecular part, also scaled,
            // to give total extinction per bin.
            for (int i = 0; i < ExtAerosol.Length; i++)
            {
                ExtAerosol[i] = ExtAerosol[i] * 1000;//消光系数含气溶胶部分，单位km-1
                extTotal[i] = ExtAerosol[i]
                    + sigma1[i] * 1000;//消光系数含分子+气溶胶，单位km-1
            }
            //计算AOD值
            if (pitch > Math.Asin(0.25) / r_const)
            {
                // AOD is computed only above asin(0.25) in degrees, about 14.5°. It sums the
                // trapezoid rule over bins 1 to maxrlin − 1, reaching 2500 m height, with
                // resolution in km and NaN pairs skipped.
                int maxrlin = (int)(2500 / Math.Sin(r_const * pitch) / resolution);
                for (int i = 2; i < maxrlin; i++)
                {
                    if (!(float.IsNaN(ExtAerosol[i])) && !(float.IsNaN(ExtAerosol[i - 1])))
                        AOD = AOD + (ExtAerosol[i] + ExtAerosol[i - 1]) * resolution / 1000 / 2;
                }
            }
            // A zero sum, including the low-pitch case, is reported as NaN.
            if (AOD == 0) AOD = float.NaN;
        }

        #endregion

        #region Cal
        public static void Cal(float temperature, float pitch, float pressure,
                                             float altitude, float rMax, float resolution,
                                             int I, out float[] cal)
        {
            int len_lin = (int)(rMax / resolution);
            float x = 0.0f;
            float[] sigma1 = new float[I];
            float[] sigma3 = new float[I];
            cal = new float[I];
            for (int i = 0; i < len_lin - 1; i++)  //Cal变反演常数
            {
                cal[i] = 0f;
                for (int j = i; j < len_lin - 1; j++)
                {
                    x = (j + 1) * resolution;
                    C61(temperature, pitch, pressure, altitude, x, out sigma1[j], out sigma3[j]);
                    C61(temperature, pitch, pressure, altitude, x + resolution, out sigma1[j + 1], out sigma3[j + 1]);//变成重叠分辨率
                    cal[i] = cal[i] + (sigma1[j] + sigma1[j + 1]) / 2 * resolution;
                }
            }

            //和A＋BCA相结合
            C61(temperature, pitch, pressure, altitude, len_lin * resolution, out sigma1[len_lin - 1], out sigma3[len_lin - 1]);
            // cal[len_lin − 1] extends cal[len_lin − 2] by one more trapezoid.
            cal[len_lin - 1] = cal[len_lin - 2] + (sigma1[len_lin - 1] + sigma1[len_lin - 2]) / 2 * resolution;

            // Past len_lin, cal[i] integrates forward from len_lin to i; cal[I − 1] stays 0.
            for (int i = len_lin; i < I - 1; i++)
            {
                cal[i] = 0;
                for (int j = len_lin; j < i; j++)
                {
                    x = (j + 1) * resolution;
                    C61(temperature, pitch, pressure, altitude, x, out sigma1[j], out sigma3[j]);
                    C61(temperature, pitch, pressure, altitude, x + resolution, out sigma1[j + 1], out sigma3[j + 1]);
                    cal[i] = cal[i] + (sigma1[j] + sigma1[j + 1]) / 2 * resolution;
                }
            }

        }
        #endregion

        #region FH
        /// <summary>
        /// FH饱和度测试
        /// </summary>
        /// <param name="totalABPr"></param>
        /// <param name="resolution"></param>
        /// <param name="rMax"></param>
        /// <param name="temperature"></param>
        /// <param name="pressure"></param>
        /// <param name="altitude"></param>
        /// <param name="pitch"></param>
        /// <param name="S1"></param>
        /// <param name="AOD"></param>
        /// <param name="ExtAerosol"></param>
        /// <param name="extTotal"></param>
        public static void FH(float[] totalABPr, float resolution, float rMax,
            float temperature, float pressure, float altitude, float pitch, float S1,
            out float AOD, float[] ExtAerosol, float[] extTotal)
        {
            AOD = 0.0f;
            float[] sigma1 = new float[totalABPr.Length];
            float[] sigma3 = new float[totalABPr.Length];
            float x;

            int len_str = (int)(rMax / resolution);//派高
            int len_reg = (int)(500 / resolution);//帘低
            // The reference bin is rMax / resolution and the averaging region starts at 500 m. If
            // that region is empty, the call returns with AOD 0 and the arrays unchanged.
            if (len_reg >= len_str)
                return;
            for (int i = 0; i < totalABPr.Length; i++)
            {
                x = (i + 1) * resolution;
                // Molecular extinction and backscatter for every bin.
                C61(temperature, pitch, pressure, altitude, x, out sigma1[i], out sigma3[i]);//计算大气分子的消光系数
            }

            double exponent = 0;
            ExtAerosol[len_str] = 0;
            float extStep = (float)Math.Pow(10, -5);
            float D_sigmaP = 0, sigmaP = 0, sigmaP_reg = 0;
            int passCount = 0;

            while (true)
            {
                // Each pass raises the far-end aerosol extinction by 10^-5 and reruns the inward
                // Fernald inversion from it.
                ExtAerosol[len_str] += extStep;
                passCount++;
                for (int i = len_str; i > 0; i--)
                {
                    exponent = (S1 - F_Const1) * (sigma3[i - 1] + sigma3[i]) * resolution;
                    ExtAerosol[i - 1] = totalABPr[i - 1] * (float)Math.Exp(exponent) / (totalABPr[i] / (ExtAerosol[i] + sigma1[i] * S1 / F_Const1) +
                        (totalABPr[i] + totalABPr[i - 1] * (float)Math.Exp(exponent)) * resolution) - S1 * sigma1[i - 1] / F_Const1;

                    // Same inward step and non-negative rule as FV.
                    ExtAerosol[i - 1] = Math.Abs(ExtAerosol[i - 1]);

                    // Bins from 500 m to just before the reference bin are added into sigmaP.
                    if (i - 1 >= len_reg)
                        sigmaP += ExtAerosol[i - 1];
                }
                sigmaP_reg = sigmaP / (len_str - len_reg);
                // Relative difference of the far-end value from sigmaP_reg.
                D_sigmaP = (ExtAerosol[len_str] - sigmaP_reg) / (sigmaP_reg);

                // Passes continue while that difference is at least −0.1 and no more than 1000
                // passes have run, so the loop ends after at most 1001 passes.
                if (D_sigmaP >= -0.1 && passCount <= 1000)   //误差范围
                {

                }
                else
                {
                    break;
                }
            }

            // Scaling and AOD then follow FV exactly.
            for (int i = 0; i < ExtAerosol.Length; i++)
            {
                ExtAerosol[i] = ExtAerosol[i] * 1000;//消光系数含气溶胶部分，单位km-1
                extTotal[i] = ExtAerosol[i] + sigma1[i] * 1000;//消光系数含分子+气溶胶，单位km-1
            }

            //计算AOD值
            if (pitch > Math.Asin(0.25) / r_const)
            {
                int maxrlin = (int)(2500 / Math.Sin(r_const * pitch) / resolution);
                for (int i = 2; i < maxrlin; i++)
                {
                    if (!(float.IsNaN(ExtAerosol[i])) && !(float.IsNaN(ExtAerosol[i - 1])))
                        AOD = AOD + (ExtAerosol[i] + ExtAerosol[i - 1]) * resolution / 1000 / 2;
                }
            }
            if (AOD == 0) AOD = float.NaN;

        }
        #endregion

        // 求重叠因子和辅脉冲被减数
        private static void BuildInterpolatedOverlapAndAfterPulse(
            float[] overlapA,
            float[] overlapB,
            float[] afterPulseA,
            float[] afterPulseB,
            float resolution,
            out float[] interpolatedOverlapA,
            out float[] interpolatedOverlapB,
            out float[] interpolatedAfterPulseA,
            out float[] interpolatedAfterPulseB)
        {
            // Parameter tables hold one entry per 15 m, with entry k for range (k + 1)·15. At 15 m
            // resolution the same arrays are returned, so changes to the outputs reach the
            // parameters.
            if (resolution == 15.0f)
            {
                interpolatedOverlapA = overlapA;
                interpolatedOverlapB = overlapB;
                interpolatedAfterPulseA = afterPulseA;
                interpolatedAfterPulseB = afterPulseB;
            }
            else
            {
                // New tables cover 30000 m in bins of the working resolution; for example, 7.5 m
                // gives 4000 entries.
                int allLen = (int)(30000 / resolution);
                interpolatedOverlapA = new float[allLen];
                interpolatedOverlapB = new float[allLen];
                interpolatedAfterPulseA = new float[allLen];
                interpolatedAfterPulseB = new float[allLen];

                // Every index is filled, from bin 0 to the last bin at 30000 m.
                for (int i = 0; i < allLen; i++)
                {
                    interpolatedOverlapA[i] = 1.0f;
                    interpolatedOverlapB[i] = 1.0f;
                    interpolatedAfterPulseA[i] = 0.0f;
                    interpolatedAfterPulseB[i] = 0.0f;

                    float km = (i + 1) * resolution;    //当前距离
                    // Below 15 m the neutral values set above stay: overlap 1, afterpulse 0.
                    if (km < 15.0)
                    {
                        continue; //距离小于15，按照全1来处理
                    }
                    else if (km % 15.0 == 0)
                    {
                        // Ranges on the 15 m grid copy the table entry directly; for example, bin
                        // 1 at 7.5 m is 15 m and takes entry 0.
                        int start = (int)(km / 15) - 1;
                        interpolatedOverlapA[i] = overlapA[start];
                        interpolatedOverlapB[i] = overlapB[start];
                        interpolatedAfterPulseA[i] = afterPulseA[start];
                        interpolatedAfterPulseB[i] = afterPulseB[start];
                    }
                    else
                    {
                        // Between grid points, values are interpolated from the grid range below:
                        // 22.5 m uses x1 = 15 and entries 0 and 1. Input tables need about 2000
                        // entries to reach the last bin.
                        float x1 = km - (km % 15);
                        int x0 = (int)(x1 / 15) - 1;
                        interpolatedOverlapA[i] = GetInterpolationByResolution15(x1, overlapA[x0], overlapA[x0 + 1], km);
                        interpolatedOverlapB[i] = GetInterpolationByResolution15(x1, overlapB[x0], overlapB[x0 + 1], km);
                        interpolatedAfterPulseA[i] = GetInterpolationByResolution15(x1, afterPulseA[x0], afterPulseA[x0 + 1], km);
                        interpolatedAfterPulseB[i] = GetInterpolationByResolution15(x1, afterPulseB[x0], afterPulseB[x0 + 1], km);
                    }
                }
            }
        }

        private static float GetInterpolation(float x0, float x1, float value0, float value1, float pos)
        {
            // Straight-line interpolation between (x0, value0) and (x1, value1); an x1 equal to x0
            // divides by zero.
            return value0 + ((value1 - value0) / (x1 - x0)) * (pos - x0);
        }

        private static float GetInterpolationByResolution15(float x0, float value0, float value1, float pos)
        {
            // Same as GetInterpolation with a fixed spacing of 15. For example, value0 0.8 and
            // value1 0.9 at 7.5 past x0 give 0.85.
            return value0 + ((value1 - value0) / 15) * (pos - x0);
        }
    }
}
