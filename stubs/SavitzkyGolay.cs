/*
 * Replacement for the Altaxo library's Altaxo.Calc.Regression.SavitzkyGolay, which no package
 * registry here serves. Written from its callers in DataProcesser (C41, C42), with only the
 * members they use: a least-squares polynomial over a sliding window gives the smoothed value or
 * the first derivative per sample at every point.
 */
using MathNet.Numerics.LinearAlgebra;

namespace Altaxo.Calc.Regression
{
    public class SavitzkyGolay
    {
        private readonly int _numberOfPoints;
        // _weights[t][j]: weight of window sample j for the value at window position t.
        private readonly double[][] _weights;

        public SavitzkyGolay(int numberOfPoints, int derivativeOrder, int polynomialOrder)
        {
            _numberOfPoints = numberOfPoints;
            int half = numberOfPoints / 2;
            // Least-squares fit: coefficients = pinv(V)·y, with V[j, p] = (j − half)^p.
            var vandermonde = Matrix<double>.Build.Dense(numberOfPoints, polynomialOrder + 1,
                (j, p) => System.Math.Pow(j - half, p));
            var fit = vandermonde.PseudoInverse();

            _weights = new double[numberOfPoints][];
            for (int t = 0; t < numberOfPoints; t++)
            {
                _weights[t] = new double[numberOfPoints];
                double x = t - half;
                for (int p = derivativeOrder; p <= polynomialOrder; p++)
                {
                    // The derivativeOrder-th derivative of x^p at x.
                    double factor = System.Math.Pow(x, p - derivativeOrder);
                    for (int k = 0; k < derivativeOrder; k++)
                        factor *= p - k;
                    for (int j = 0; j < numberOfPoints; j++)
                        _weights[t][j] += factor * fit[p, j];
                }
            }
        }

        /// <summary>
        /// Writes the filtered array into result. Points closer to an end than half a window take
        /// the nearest full window's polynomial at their own position.
        /// </summary>
        public void Apply(double[] array, double[] result)
        {
            int half = _numberOfPoints / 2;
            for (int i = 0; i < array.Length; i++)
            {
                int start = System.Math.Min(System.Math.Max(i - half, 0), array.Length - _numberOfPoints);
                double[] weights = _weights[i - start];
                double sum = 0;
                for (int j = 0; j < _numberOfPoints; j++)
                    sum += weights[j] * array[start + j];
                result[i] = sum;
            }
        }
    }
}
