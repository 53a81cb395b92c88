/*
 * Holds the per-instrument algorithm parameters that C0 reads, and the two method choices that
 * select the extinction inversion (C6) and the particulate formula (C8).
 */
namespace DSP
{
    public enum ExtMethod
    {
        Fernald,
        SaturationTest
    }

    public enum PMMethod
    {
        ParamEstimation,
        RelativeHumidity
    }

    public class AlgrithmParams
    {
        /// <summary>
        /// Overlap and afterpulse tables, one entry per 15 m, entry k for range (k + 1)·15.
        /// </summary>
        public float[] OverlapA { get; set; }
        public float[] OverlapB { get; set; }
        public float[] AfterPulseA { get; set; }
        public float[] AfterPulseB { get; set; }

        public float CNRHoldline { get; set; }
        public float CNRHoldline1 { get; set; }
        public float ChannelRatio { get; set; }
        public float CLholdline { get; set; }
        public float PBLholdline { get; set; }
        public float S1 { get; set; }
        public float Theta1 { get; set; }
        public float Theta2 { get; set; }
        public float A { get; set; }
        public float B { get; set; }
        // Number of wavelet decomposition levels for DSP_Filter_Wavelet.C2_wavelet.
        public int Dec_factor { get; set; }
    }
}
