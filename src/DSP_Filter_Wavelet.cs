/*
 * Wavelet denoising of one profile: a Haar transform of decFactor levels, soft thresholding of
 * the detail coefficients with the universal threshold, and the inverse transform.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DSP
{
    public class DSP_Filter_Wavelet
    {
        private static readonly double Sqrt2 = Math.Sqrt(2);

        /// <summary>
        /// Denoises src into dst, which gets src's length; src and dst may be the same array. At
        /// each level an odd last sample is carried to the next level unchanged, so any length
        /// works.
        /// </summary>
        public static void C2_wavelet(float[] src, ref float[] dst, int decFactor)
        {
            int n = src.Length;
            double[] approx = src.Select(v => (double)v).ToArray();
            var details = new List<double[]>();

            for (int level = 0; level < decFactor && approx.Length >= 2; level++)
            {
                int half = approx.Length / 2;
                var next = new double[approx.Length - half];
                var detail = new double[half];
                for (int k = 0; k < half; k++)
                {
                    next[k] = (approx[2 * k] + approx[2 * k + 1]) / Sqrt2;
                    detail[k] = (approx[2 * k] - approx[2 * k + 1]) / Sqrt2;
                }
                if (approx.Length % 2 == 1)
                    next[half] = approx[approx.Length - 1];
                details.Add(detail);
                approx = next;
            }

            if (details.Count > 0)
            {
                // Noise level from the median absolute deviation of the finest details.
                double[] abs = details[0].Select(Math.Abs).OrderBy(v => v).ToArray();
                double median = abs.Length % 2 == 1 ? abs[abs.Length / 2]
                    : (abs[abs.Length / 2 - 1] + abs[abs.Length / 2]) / 2;
                double threshold = median / 0.6745 * Math.Sqrt(2 * Math.Log(n));
                foreach (double[] detail in details)
                    for (int k = 0; k < detail.Length; k++)
                        detail[k] = Math.Sign(detail[k]) * Math.Max(Math.Abs(detail[k]) - threshold, 0);
            }

            for (int level = details.Count - 1; level >= 0; level--)
            {
                double[] detail = details[level];
                var previous = new double[detail.Length + approx.Length];
                for (int k = 0; k < detail.Length; k++)
                {
                    previous[2 * k] = (approx[k] + detail[k]) / Sqrt2;
                    previous[2 * k + 1] = (approx[k] - detail[k]) / Sqrt2;
                }
                if (approx.Length > detail.Length)
                    previous[previous.Length - 1] = approx[detail.Length];
                approx = previous;
            }

            if (dst == null || dst.Length != n)
                dst = new float[n];
            for (int i = 0; i < n; i++)
                dst[i] = (float)approx[i];
        }
    }
}
