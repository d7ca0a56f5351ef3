/*
 * Implements streaming FIR and ARMA filters that keep history between calls, so a signal filtered
 * block by block gives the same result as one continuous pass. MASFilter puts its stored past
 * inputs in front of each block, convolves, and then keeps the newest inputs as the next history.
 * MASFilterARMA runs the same FIR stage with its numerator. It then feeds back earlier outputs
 * through a denominator normalized by its first coefficient, reading the outputs from before the
 * block out of a stored output history. Reset clears history, and IsInitialized reports whether
 * real samples have filled the input history.
 */
using System;
using System.Linq;

namespace Telsavik.MAS.Numerics
{
    /// <summary>
    /// FIR filter in which coefficient k weights the input k samples back; the history holds
    /// coefficient-count - 1 past inputs, oldest first.
    /// </summary>
    public class MASFilter
    {
        private double[] m_filterCoefs;
        private double[] m_inputICs;        // x[n - 1]
        private int m_ICBufferCount;        // number of valid samples in the IC buffer

        /// <summary>
        /// Equals coefficient-count - 1, or 0 when a one-coefficient filter from the first
        /// constructor has a null history.
        /// </summary>
        public int FilterOrder { get { if (m_inputICs == null) return 0; return m_inputICs.Length; } }
        public double[] FilterCoefs
        {
            get { return m_filterCoefs; }
            set
            {
                // A length change reallocates the input history to match, empty and not yet filled.
                if (m_filterCoefs.Length != value.Length)
                {
                    m_filterCoefs = new double[value.Length];
                    // One coefficient needs no history, so it becomes null and FilterData takes
                    // its plain scaling path.
                    m_inputICs = value.Length != 1 ? new double[value.Length - 1] : null;
                    m_ICBufferCount = 0;
                }
                for (int i = 0; i < value.Length; i++)
                    m_filterCoefs[i] = value[i];
            }
        }
        public double[] InitialConditions
        {
            get { return m_inputICs; }
            set
            {
                // Replaces the history and marks it as fully filled; the newest sample goes last,
                // the order FilterData expects.
                if (m_inputICs == null || m_inputICs.Length != value.Length)
                {
                    m_inputICs = new double[value.Length];
                }
                for (int i = 0; i < value.Length; i++)
                    m_inputICs[i] = value[i];
                m_ICBufferCount = m_inputICs.Length;
            }
        }
        /// <summary>
        /// True once history-length samples have arrived through FilterData or as initial
        /// conditions; a filter without history is always ready.
        /// </summary>
        public bool IsInitialized
        {
            get
            {
                if (m_inputICs == null)
                    return true;
                return (m_ICBufferCount == m_inputICs.Length);
            }
        }

        /// <summary>
        /// The history starts zeroed and counted as empty, so IsInitialized stays false until
        /// enough samples pass through.
        /// </summary>
        public MASFilter(double[] coefs)
        {
            m_filterCoefs = new double[coefs.Length];
            for (int i = 0; i < coefs.Length; i++)
                m_filterCoefs[i] = coefs[i];
            if (m_filterCoefs.Length != 1)
            {
                m_inputICs = new double[coefs.Length - 1];
                m_ICBufferCount = 0;
            }

        }
        public MASFilter(double[] coefs, double[] ics)
        {
            // A longer ics array is accepted; only its newest (last) coefficient-count - 1 entries are kept.
            if (ics.Length < coefs.Length - 1)
                throw new System.ArgumentException("Initial conditions array length must be at least one less than filter coefficients array.");
            m_filterCoefs = new double[coefs.Length];
            // With one coefficient this array is empty rather than null, so FilterData runs the
            // general convolution with no history.
            m_inputICs = new double[coefs.Length - 1];
            for (int i = 0; i < coefs.Length; i++)
            {
                m_filterCoefs[i] = coefs[i];
                if (i < m_inputICs.Length)
                    m_inputICs[i] = ics[ics.Length - m_inputICs.Length + i];
            }
            m_ICBufferCount = m_inputICs.Length;
        }

        public void Reset()
        {
            if (m_inputICs != null)
                Array.Clear(m_inputICs, 0, m_inputICs.Length);
            m_ICBufferCount = 0;
        }

        public double[] FilterData(double[] signal)
        {
            double[] result = new double[signal.Length];
            if (m_inputICs == null && m_filterCoefs.Length == 1)
            {
                // FIR w/o IC
                for (int n = 0; n < signal.Length; n++)
                {
                    result[n] = signal[n] * m_filterCoefs[0];
                }
                return result;
            }
            int N = signal.Length;
            int M = m_filterCoefs.Length;
            int ICL = m_inputICs.Length;
            // temp holds the history followed by the block, so the first outputs reach back into
            // samples from the previous call.
            double[] temp = new double[N + ICL];
            // set the ICs
            Array.Copy(m_inputICs, 0, temp, 0, ICL);
            // copy signal to temp from temp[ICL]
            Array.Copy(signal, 0, temp, ICL, N);
            // Convolve with signal
            for (int n = 0; n < N; n++)
            {
                double acc = 0.0;
                // convolve with FIR
                for (int m = 0; m < M; m++)
                {
                    // Coefficients are read in reverse, so coefficient 0 meets temp[n + M - 1],
                    // the current sample. Example: coefficients [a, b, c], history [p, q], signal
                    // [s0, s1] give temp [p, q, s0, s1], result[0] = c·p + b·q + a·s0, and
                    // result[1] = c·q + b·s0 + a·s1.
                    acc += temp[n + m] * m_filterCoefs[M - m - 1];
                }
                result[n] = acc;
            }
            // Update the ICs
            Array.Copy(temp, temp.Length - ICL, m_inputICs, 0, ICL);
            // When a block is shorter than the history, the saved tail still includes older
            // history samples. The count saturates: with history length 4, blocks of 3 take it
            // from 0 to 3, then to 4.
            m_ICBufferCount = (m_ICBufferCount + N) >= ICL ? ICL : m_ICBufferCount + N;
            return result;
        }
    }
    public class MASFilterARMA
    {
        private double[] num_filterCoefs;
        private double[] den_filterCoefs;
        private double[] m_inputICs;        // x[n - 1]
        private double[] m_outputICs;        // y[n - 1]
        private int m_ICBufferCount;        // number of valid samples in the IC buffer

        /// <summary>
        /// Counts only the numerator input history; the output history has no fill count.
        /// </summary>
        public bool IsInitialized
        {
            get
            {
                if (m_inputICs == null)
                    return true;
                return (m_ICBufferCount == m_inputICs.Length);
            }
        }

        public MASFilterARMA(double[] num_coefs, double[] den_coefs)
        {
            num_filterCoefs = new double[num_coefs.Length];
            for (int i = 0; i < num_coefs.Length; i++)
                num_filterCoefs[i] = num_coefs[i];
            // A single numerator coefficient gets an empty, not null, history, so the general path
            // still runs with zero input history.
            if (num_filterCoefs.Length != 1)
            {
                m_inputICs = new double[num_coefs.Length - 1];
                m_ICBufferCount = 0;
            }
            else
                m_inputICs = new double[0];
            den_filterCoefs = new double[den_coefs.Length];
            for (int i = 0; i < den_coefs.Length; i++)
                den_filterCoefs[i] = den_coefs[i] / den_coefs[0];
            if (den_filterCoefs.Length != 1)
            {
                m_outputICs = new double[den_coefs.Length - 1];
                // Ignore the first coef, because we figured out how to calculate it in the convolution
            }
            else
                m_outputICs = new double[0];

        }

        public void Reset()
        {
            if (m_inputICs != null)
                Array.Clear(m_inputICs, 0, m_inputICs.Length);
            if (m_outputICs != null)
                Array.Clear(m_outputICs, 0, m_outputICs.Length);
            m_ICBufferCount = 0;
        }
        public double[] FilterData(double[] signal)
        {
            double[] result = new double[signal.Length];
            double[] num_sig = new double[signal.Length];
            // With both lengths 1, the normalized denominator is just 1, so the output is the
            // input scaled by the numerator gain.
            if (num_filterCoefs.Length == 1 && den_filterCoefs.Length == 1)
            {
                // FIR w/o IC
                for (int n = 0; n < signal.Length; n++)
                {
                    result[n] = signal[n] * num_filterCoefs[0];
                }
                return result;
            }
            int N = signal.Length;
            int num_M = num_filterCoefs.Length;
            int den_M = den_filterCoefs.Length;
            int num_ICL = m_inputICs.Length;
            int den_ICL = m_outputICs.Length;
            double[] padded_signal = new double[N + num_ICL];
            // set the Numerator ICs
            Array.Copy(m_inputICs, 0, padded_signal, 0, num_ICL);
            // copy signal to padded_signal from padded_signal[num_ICL]
            Array.Copy(signal, 0, padded_signal, num_ICL, N);
            // Convolve with signal
            for (int n = 0; n < N; n++)
            {
                double acc = 0.0;
                // convolve with FIR
                for (int m = 0; m < num_M; m++)
                {
                    // Same FIR stage as MASFilter.FilterData, producing num_sig.
                    acc += padded_signal[n + m] * num_filterCoefs[num_M - m - 1];
                }
                num_sig[n] = acc;
            }
            // Update the ICs
            Array.Copy(padded_signal, padded_signal.Length - num_ICL, m_inputICs, 0, num_ICL);
            m_ICBufferCount = (m_ICBufferCount + N) >= num_ICL ? num_ICL : m_ICBufferCount + N;
            // Denominator convolution

            for (int n = 0; n < N; n++)
            {
                double acc = num_sig[n];
                // feedback from previous outputs
                for (int m = 1; m < den_M; m++)
                {
                    // y[n] = num_sig[n] minus the sum of den[m]·y[n-m] for m ≥ 1. For terms from
                    // before the block, the newest stored output sits at den_ICL - 1, so n=0, m=1
                    // reads that entry.
                    if (n < m)
                        acc += -m_outputICs[den_ICL + n - m] * den_filterCoefs[m];
                    else
                        acc += -result[n - m] * den_filterCoefs[m];
                }
                result[n] = acc;
            }
            // Update the ICs
            if (N >= den_ICL)
                Array.Copy(result, result.Length - den_ICL, m_outputICs, 0, den_ICL);
            else
            {
                // A short block shifts old outputs left by N and appends the new ones, keeping the
                // oldest first. Example: [y-3, y-2, y-1] with output y0 becomes [y-2, y-1, y0].
                Array.Copy(m_outputICs, N, m_outputICs, 0, den_ICL - N);
                Array.Copy(result, 0, m_outputICs, den_ICL - N, N);
            }
            return result;
        }
    }
}
