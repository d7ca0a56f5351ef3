using System;
using System.Linq;
using MathNet.Numerics.LinearAlgebra.Double;
using System.Numerics;

namespace Telsavik.MAS.ModeMeter
{
    public static class GeneralFuncs
    {
        /// <summary>
        /// Sample variance (divided by n - 1).
        /// </summary>
        public static double FunArrayVariance(double[] x)
        {
            double mean = x.Average();
            double s = 0.0;
            for (int i = 0; i < x.Length; i++) s = s + (x[i] - mean) * (x[i] - mean);
            return s / (x.Length - 1);
        }

        /// <summary>
        /// Least squares solution of A x = b by QR, written into x. False when A is rank deficient
        /// or the solution is not finite.
        /// </summary>
        public static bool FunQRfactorInPlace(DenseMatrix A, DenseVector b, double[] x)
        {
            var qr = A.QR(MathNet.Numerics.LinearAlgebra.Factorization.QRMethod.Thin);
            var R = qr.R;
            double rmax = 0.0;
            for (int i = 0; i < R.ColumnCount; i++) rmax = Math.Max(rmax, Math.Abs(R[i, i]));
            for (int i = 0; i < R.ColumnCount; i++)
            {
                if (!(Math.Abs(R[i, i]) > rmax * 1e-12)) return false;
            }
            var sol = qr.Solve(b);
            for (int i = 0; i < x.Length; i++) x[i] = sol[i];
            return x.All(v => !double.IsNaN(v) && !double.IsInfinity(v));
        }

        /// <summary>
        /// Roots of coeffs[0] z^n + ... + coeffs[n], from the eigenvalues of the companion matrix:
        /// (real parts, imaginary parts, ok).
        /// </summary>
        public static Tuple<double[], double[], bool> FunPolyRoots(double[] coeffs)
        {
            int n = coeffs.Length - 1;
            if (n < 1 || coeffs[0] == 0.0 || coeffs.Any(c => double.IsNaN(c) || double.IsInfinity(c)))
            {
                return new Tuple<double[], double[], bool>(Array.Empty<double>(), Array.Empty<double>(), false);
            }
            var companion = DenseMatrix.Create(n, n, 0.0);
            for (int i = 0; i < n; i++)
            {
                companion[0, i] = -coeffs[i + 1] / coeffs[0];
                if (i > 0) companion[i, i - 1] = 1.0;
            }
            Complex[] roots = companion.Evd().EigenValues.ToArray();
            return new Tuple<double[], double[], bool>(roots.Select(z => z.Real).ToArray(), roots.Select(z => z.Imaginary).ToArray(), true);
        }
    }
}
