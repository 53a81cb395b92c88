/*
 * Holds the noise setting and the output container for lidar processing. ProcessResult is a struct
 * of array references, so a copy shares its arrays with the original; Create allocates them.
 */
namespace DSP
{
    public class DataComputingConfig
    {
        public DataComputingConfig()
        {
            // Evaluates to 25000; callers may overwrite it through the setter.
            this.RangeOfNoise = 0.25f * 100.0f * 1000.0f;
        }

        public float RangeOfNoise { get; set; }

    }

    public struct ProcessResult
    {
        public float[] CHAPR2;
        public float[] CHBPR2;
        public float[] CHARAW;
        public float[] CHBRAW;
        public float[] Cloudbase;
        public float[] DPR;
        public float[] ExtAerosol;
        public float[] ExtDust;
        public float[] ExtSpherical;
        public float[] PBL;
        public float[] PM10;
        public float[] PM2Dot5;
        public float[] Visibility;
        public float[] CHASNR;
        public float[] CHBSNR;
        public float[] TotalPRDerivative;
        public float[] BackScattering;
        public float[] LnPr2;
        public float[] LnPr2Reverse;
        public float[] HorVisibilityParams;
        /// <summary>
        /// These three scalars are left at zero by Create.
        /// </summary>
        public float HorVisibility;
        public float AOD;
        public float rMax;

        /// <summary>
        /// Each per-sample array gets exactly length elements; with length 0 they are empty but not
        /// null.
        /// </summary>
        public static ProcessResult Create(int length, bool dignostic = false)
        {
            var r = new ProcessResult();
            r.CHAPR2 = new float[length];
            r.CHBPR2 = new float[length];
            r.DPR = new float[length];
            r.BackScattering = new float[length];
            r.ExtAerosol = new float[length];
            r.ExtDust = new float[length];
            r.ExtSpherical = new float[length];
            r.PM10 = new float[length];
            r.PM2Dot5 = new float[length];
            r.Visibility = new float[length];
            r.LnPr2 = new float[length];
            r.LnPr2Reverse = new float[length];
            // These three sizes are fixed at 2, 4 and 5 whatever length is.
            r.PBL = new float[2];
            r.Cloudbase = new float[4];
            r.HorVisibilityParams = new float[5];

            // When false, the five diagnostic arrays stay null, so readers must check them before
            // use.
            if (dignostic)
            {             
                r.CHARAW = new float[length];
                r.CHBRAW = new float[length];
                r.CHBSNR = new float[length];
                r.CHASNR = new float[length];
                r.TotalPRDerivative = new float[length];
            }
            return r;
        }
    }
}
