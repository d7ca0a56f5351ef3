/*
 * Turns a real signal into complex values with zero imaginary parts and transforms them in place
 * with Math.NET's forward FFT under MATLAB-compatible conventions.
 */
using MathNet.Numerics.IntegralTransforms;
using System.Numerics;

namespace Telsavik.MAS.Numerics
{
    public class MASMathWrapperLibrary
    {
        public static Complex[] FFT(double[] signal)
        {
            Complex[] signalC = new Complex[signal.Length];
            for (int i = 0; i < signal.Length; i++) signalC[i] = new Complex(signal[i], 0);
            Fourier.Forward(signalC, FourierOptions.Matlab);
            return signalC;
        }
    }
}
