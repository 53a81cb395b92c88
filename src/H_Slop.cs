/*
 * Straight-line least-squares fit used by the slope method (C_slop) and F_Const.
 */
namespace DSP
{
    public class H_Slop
    {
        /// <summary>
        /// Fits y = slope·x + intercept over all points.
        /// </summary>
        public static void polyfit(float[] x, float[] y, ref float intercept, ref float slope)
        {
            int n = x.Length;
            double meanX = 0, meanY = 0;
            for (int i = 0; i < n; i++)
            {
                meanX += x[i];
                meanY += y[i];
            }
            meanX /= n;
            meanY /= n;
            // Sums about the means, so ranges in metres do not cost precision.
            double sxx = 0, sxy = 0;
            for (int i = 0; i < n; i++)
            {
                sxx += (x[i] - meanX) * (x[i] - meanX);
                sxy += (x[i] - meanX) * (y[i] - meanY);
            }
            slope = (float)(sxy / sxx);
            intercept = (float)(meanY - sxy / sxx * meanX);
        }
    }
}
