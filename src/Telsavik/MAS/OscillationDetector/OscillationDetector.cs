/*
 * Measures how much oscillation energy one derived signal carries in four frequency bands, and
 * reports a spectrum for each band. The constructor uses the signal's native rate to choose
 * decimation factors and filter sets, then sizes the spectral windows and the bad-data flag
 * windows. Load must run before ComputeResult. For each new block of samples it down-samples from
 * the native rate to a basis rate, then to 5 and to 1 sample per second. It band-filters each
 * stream, rolls the signed outputs into per-band spectral windows, and squares and low-passes them
 * into mean-square energy. It also shifts the block's bad-data flags into the flag windows.
 * ComputeResult reads that shared state to build the FFT bins, RMS values, percent of flagged
 * samples and primed state, then runs the embedded alarms; ResetBuffers returns the filters and
 * buffers to their starting state.
 */
using Telsavik.MAS.Configuration;
using Telsavik.MAS.EmbeddedAlarm;
using Telsavik.MAS.Numerics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Telsavik.MAS.OscillationDetector
{
    /// <summary>
    /// This is the main analytic class for the Oscillation Detector. This class inherits Analytic.
    /// </summary>
    public class OscillationDetector
        : Analytic
    {

        // --- member variables ---
        // > Result data buffers
        private MASFilterARMA m_Band1BandPassFilter = new MASFilterARMA(OscillationConstants.BAND1BPCOEFSARMA_MA, OscillationConstants.BAND1BPCOEFSARMA_AR);
        /// <summary>
        /// Smooths the squared band-1 samples into a running mean-square at 1 sample per second;
        /// ComputeResult takes the square root of its last output as the band-1 RMS.
        /// </summary>
        private MASFilter m_Band1LowPassFilter = new MASFilter(OscillationConstants.BAND1LPCOEFS);
        /// <summary>
        /// Band-2 filters run on the 5 samples-per-second stream, so they are fixed and do not
        /// depend on the native rate.
        /// </summary>
        private MASFilter m_Band2BandPassFilter = new MASFilter(OscillationConstants.BAND2BPCOEFS);        
        private MASFilter m_Band2LowPassFilter = new MASFilter(OscillationConstants.BAND2LPCOEFS);
        /// <summary>
        /// These rate-dependent filters are assigned in the constructor switch. At 30, 25 and 10
        /// sps m_DownSampleTo30Filter stays null, and at 10 sps m_Band3BandPassFilter stays null;
        /// the code reaches them only behind the m_DecfactorNtvTo30 &gt; 1 and m_sRateBasis &gt; 11
        /// tests.
        /// </summary>
        private MASFilter m_Band3BandPassFilter;
        private MASFilterARMA m_Band3HighPassFilterARMA;
        private MASFilter m_Band3LowPassFilter;
        private MASFilter m_Band4HighPassFilter;
        private MASFilter m_Band4LowPassFilter;
        private MASFilter m_DownSample30to5Filter;
        /// <summary>
        /// Its input is always the 5 samples-per-second stream, so one coefficient set serves every
        /// native rate.
        /// </summary>
        private MASFilter m_DownSample5to1Filter = new MASFilter(OscillationConstants.FILTERCOEFSSPS5TO1);
        private MASFilter m_DownSampleTo30Filter;
        /// <summary>
        /// Latest low-passed squared output for band 1, replaced on each Load; it is null until the
        /// first Load, which is why ResetBuffers checks it for null.
        /// </summary>
        private double[] m_Band1Data;
        /// <summary>
        /// Rolling window of IsBadData flags at the native rate, newest at the end; its length is
        /// the band's filter history counted in native samples, and a true entry counts toward the
        /// band's bad-data percentage.
        /// </summary>
        private bool[] m_Band1Flags;
        /// <summary>
        /// Rolling window of signed band-filtered samples, newest at the end, at the band's own
        /// stream rate; ComputeResult runs the FFT over the whole window.
        /// </summary>
        private double[] m_Band1SpectralData;        
        private double[] m_Band2Data;
        private bool[] m_Band2Flags;
        private double[] m_Band2SpectralData;
        private double[] m_Band3Data;
        private bool[] m_Band3Flags;
        private double[] m_Band3SpectralData;
        private double[] m_Band4Data;
        private bool[] m_Band4Flags;
        private double[] m_Band4SpectralData;
        /// <summary>
        /// Highest frequency kept for band-4 bins: half the native rate minus one bin width.
        /// </summary>
        private double m_Band4FrequencyUpper;
        /// <summary>
        /// Native rate of the derived signal; band 4 is filtered at this rate with no decimation.
        /// </summary>
        private int m_Band4SPS;
        /// <summary>
        /// Factor from the native rate down to the basis rate: 4 for 120 and 100 sps, 2 for 60 and
        /// 50 sps, 1 otherwise; for 100 and 50 sps the target is 25, not 30.
        /// </summary>
        private int m_DecfactorNtvTo30;
        /// <summary>
        /// Basis rate divided by 5: 6 for a 30 basis, 5 for 25, 2 for 10.
        /// </summary>
        private int m_Decfactor30To5;
        /// <summary>
        /// Intermediate rate after the first decimation, 30, 25 or 10 samples per second; band 3 is
        /// filtered at this rate.
        /// </summary>
        private int m_sRateBasis;
        /// <summary>
        /// Bin width in hertz for each band, keyed "band1" to "band4"; it sets each spectral
        /// window's length.
        /// </summary>
        private Dictionary<string, double> m_SpectralResolution;
        /// <summary>
        /// Set at the start of each Load and stamped on the result, so a result carries the time of
        /// the block it was computed from.
        /// </summary>
        private DateTime m_UpdateTime;

        
        private List<string> m_PseudoNamesList = new List<string>();
        /// <summary>
        /// Typed view of the definition passed to the base constructor.
        /// </summary>
        private OscillationDetectorParamDefinition m_ODDef;

        /// <summary>
        /// Built once from the definition; every alarm is run against every result, in definition
        /// order.
        /// </summary>
        private List<EmbeddedAlarm.EmbeddedAlarm> _alarms = new List<EmbeddedAlarm.EmbeddedAlarm>();
        //------------------------------------------------------
        // Constructor
        // OscillationDetector Constructor (Analytic, (string, DerivedSignal))
        // 
        /// <summary>
        /// Oscillation Detector constructor
        /// </summary>
        /// <param name="adef">(OscillationDetectorParamDefinition)adef</param>
        /// <param name="pseudos">(Dictionary(of (String,DerivedSignal)))</param>
        //------------------------------------------------------
        public OscillationDetector(AnalyticParamDefinition adef, Dictionary<string, DerivedSignal> pseudos)
            : base(adef, OscillationConstants.MINREPORTRATE)
        {
            // A plain cast, so a definition of any other type throws InvalidCastException here.
            this.m_ODDef = (OscillationDetectorParamDefinition)adef;
            //parse the spectral resolutions into a lookup dictionary
            m_SpectralResolution = new Dictionary<string, double>();
            // Tuple items map to bands in order; each value divides the band's stream rate when
            // the window lengths are computed below.
            m_SpectralResolution["band1"] = m_ODDef.SpectralResolution.Item1;
            m_SpectralResolution["band2"] = m_ODDef.SpectralResolution.Item2;
            m_SpectralResolution["band3"] = m_ODDef.SpectralResolution.Item3;
            m_SpectralResolution["band4"] = m_ODDef.SpectralResolution.Item4;

           
            // One alarm object per definition entry, with its order kept.
            foreach (EmbeddedAlarmParamDefinition item in m_ODDef.EmbeddedAlarms)
            {
                this._alarms.Add(new EmbeddedAlarm.EmbeddedAlarm(item));
            }

            // The dictionary indexer throws KeyNotFoundException when the configured signal name
            // is not among the pseudos.
            m_Band4SPS = pseudos[m_ODDef.DerivedSignalName].NativeRate;

            // Each native rate fixes a decimation path and the coefficient sets matching each
            // filter's input rate.
            switch (m_Band4SPS)
            {
                // 120 sps: decimate by 4 to a 30 sps basis, then by 6 to 5 sps.
                case 120:
                    m_DecfactorNtvTo30 = 4;
                    m_sRateBasis = 30;
                    m_DownSampleTo30Filter = new MASFilter(OscillationConstants.FILTERCOEFSSPS120TO30);
                    m_DownSample30to5Filter = new MASFilter(OscillationConstants.FILTERCOEFSSPS30TO5);
                    m_Band3BandPassFilter = new MASFilter(OscillationConstants.BAND3BPCOEFS30SPS);
                    m_Band3LowPassFilter = new MASFilter(OscillationConstants.BAND3LPCOEFS30SPS);
                    m_Band4HighPassFilter = new MASFilter(OscillationConstants.BAND4HPCOEFS120SPS);
                    m_Band4LowPassFilter = new MASFilter(OscillationConstants.BAND4LPCOEFS120SPS);
                    break;
                // 100 sps: decimate by 4 to a 25 sps basis, then by 5 to 5 sps.
                case 100:
                    m_DecfactorNtvTo30 = 4;
                    m_sRateBasis = 25;
                    m_DownSampleTo30Filter = new MASFilter(OscillationConstants.FILTERCOEFSSPS100TO25);
                    m_DownSample30to5Filter = new MASFilter(OscillationConstants.FILTERCOEFSSPS25TO5);
                    m_Band3BandPassFilter = new MASFilter(OscillationConstants.BAND3BPCOEFS25SPS);
                    m_Band3LowPassFilter = new MASFilter(OscillationConstants.BAND3LPCOEFS25SPS);
                    m_Band4HighPassFilter = new MASFilter(OscillationConstants.BAND4HPCOEFS100SPS);
                    m_Band4LowPassFilter = new MASFilter(OscillationConstants.BAND4LPCOEFS100SPS);
                    break;
                // 60 sps: decimate by 2 to a 30 sps basis.
                case 60:
                    m_DecfactorNtvTo30 = 2;
                    m_sRateBasis = 30;
                    m_DownSampleTo30Filter = new MASFilter(OscillationConstants.FILTERCOEFSSPS60TO30);
                    m_DownSample30to5Filter = new MASFilter(OscillationConstants.FILTERCOEFSSPS30TO5);
                    m_Band3BandPassFilter = new MASFilter(OscillationConstants.BAND3BPCOEFS30SPS);
                    m_Band3LowPassFilter = new MASFilter(OscillationConstants.BAND3LPCOEFS30SPS);
                    m_Band4HighPassFilter = new MASFilter(OscillationConstants.BAND4HPCOEFS60SPS);
                    m_Band4LowPassFilter = new MASFilter(OscillationConstants.BAND4LPCOEFS60SPS);
                    break;
                // 50 sps: decimate by 2 to a 25 sps basis.
                case 50:
                    m_DecfactorNtvTo30 = 2;
                    m_sRateBasis = 25;
                    m_DownSampleTo30Filter = new MASFilter(OscillationConstants.FILTERCOEFSSPS50TO25);
                    m_DownSample30to5Filter = new MASFilter(OscillationConstants.FILTERCOEFSSPS25TO5);
                    m_Band3BandPassFilter = new MASFilter(OscillationConstants.BAND3BPCOEFS25SPS);
                    m_Band3LowPassFilter = new MASFilter(OscillationConstants.BAND3LPCOEFS25SPS);
                    m_Band4HighPassFilter = new MASFilter(OscillationConstants.BAND4HPCOEFS50SPS);
                    m_Band4LowPassFilter = new MASFilter(OscillationConstants.BAND4LPCOEFS50SPS);
                    break;
                // Native rate already equals the basis rate, so there is no first decimation step
                // and no pre-decimation filter.
                case 30:
                    m_DecfactorNtvTo30 = 1;
                    m_sRateBasis = 30;
                    m_DownSample30to5Filter = new MASFilter(OscillationConstants.FILTERCOEFSSPS30TO5);
                    m_Band3BandPassFilter = new MASFilter(OscillationConstants.BAND3BPCOEFS30SPS);
                    m_Band3LowPassFilter = new MASFilter(OscillationConstants.BAND3LPCOEFS30SPS);
                    m_Band4HighPassFilter = new MASFilter(OscillationConstants.BAND4HPCOEFS30SPS);
                    m_Band4LowPassFilter = new MASFilter(OscillationConstants.BAND4LPCOEFS30SPS);
                    break;
                case 25:
                    m_DecfactorNtvTo30 = 1;
                    m_sRateBasis = 25;
                    m_DownSample30to5Filter = new MASFilter(OscillationConstants.FILTERCOEFSSPS25TO5);
                    m_Band3BandPassFilter = new MASFilter(OscillationConstants.BAND3BPCOEFS25SPS);
                    m_Band3LowPassFilter = new MASFilter(OscillationConstants.BAND3LPCOEFS25SPS);
                    m_Band4HighPassFilter = new MASFilter(OscillationConstants.BAND4HPCOEFS25SPS);
                    m_Band4LowPassFilter = new MASFilter(OscillationConstants.BAND4LPCOEFS25SPS);
                    break;
                // 10 sps: the basis is 10 and band 3 uses an ARMA high-pass in place of a
                // band-pass; every later band-3 branch tests m_sRateBasis against 11 to pick
                // between them.
                case 10:
                    m_DecfactorNtvTo30 = 1;
                    m_sRateBasis = 10;
                    m_DownSample30to5Filter = new MASFilter(OscillationConstants.FILTERCOEFSSPS10TO5);
                    m_Band3HighPassFilterARMA = new MASFilterARMA(OscillationConstants.BAND3HPCOEFS10SPS_MA,OscillationConstants.BAND3HPCOEFS10SPS_AR);
                    m_Band3LowPassFilter = new MASFilter(OscillationConstants.BAND3LPCOEFS10SPS);
                    m_Band4HighPassFilter = new MASFilter(OscillationConstants.BAND4HPCOEFS10SPS);
                    m_Band4LowPassFilter = new MASFilter(OscillationConstants.BAND4LPCOEFS10SPS);
                    break;
                default:
                    // Any other rate stops construction, so an instance never exists with its
                    // filters unassigned.
                    throw new ArgumentException("Invalid pseudosignal native rate. Native rate must be 120, 60, 30, 100, 50, 25, or 10 sps");
            }

            // Example: a 30 basis gives 6, 25 gives 5, 10 gives 2, so each basis divides down to
            // exactly 5 sps.
            m_Decfactor30To5 = m_sRateBasis / 5;

            //here we define the spectral buffer lengths and the loop buffer lengths as well as frequency values needed for data spin-up and exclusion
            int band1SpecBufferLength = (int)Math.Round(1 / m_SpectralResolution["band1"]);
            int band2SpecBufferLength = (int)Math.Round(5 / m_SpectralResolution["band2"]);
            // Example: a 25 sps basis with a 0.05 Hz resolution gives a 500-sample window.
            int band3SpecBufferLength = (int)Math.Round(m_sRateBasis / m_SpectralResolution["band3"]);
            // Band 4 uses the native rate; for example, 60 sps with a 0.1 Hz resolution gives 600
            // samples.
            int band4SpecBufferLength = (int)Math.Round(m_Band4SPS / m_SpectralResolution["band4"]);

            m_Band1SpectralData = new double[band1SpecBufferLength];
            m_Band2SpectralData = new double[band2SpecBufferLength];
            m_Band3SpectralData = new double[band3SpecBufferLength];
            m_Band4SpectralData = new double[band4SpecBufferLength];

            // Example: at 60 sps with a 0.1 Hz resolution the upper limit is 29.9 Hz, leaving out
            // the Nyquist bin at 30 Hz.
            m_Band4FrequencyUpper = m_Band4SPS / 2d - m_SpectralResolution["band4"];

            // Flag history in native samples: each filter's tap count times the number of native
            // samples per sample at that filter's input. For 60 sps (factors 2 and 6, basis 30):
            // 30-to-5 taps × 2, 5-to-1 taps × 12, and the band-1 band-pass and low-pass taps × 60
            // each.
            int band1LoopBufferLength = m_DecfactorNtvTo30 * m_DownSample30to5Filter.FilterCoefs.Length + 
                                        m_DecfactorNtvTo30 * m_Decfactor30To5 * OscillationConstants.FILTERCOEFSSPS5TO1.Length + 
                                        m_DecfactorNtvTo30 * m_sRateBasis * OscillationConstants.BAND1BPCOEFSARMA_MA.Length + 
                                        m_DecfactorNtvTo30 * m_sRateBasis * OscillationConstants.BAND1LPCOEFS.Length;

            // Band 2 stops at the 5 sps stream, so its band-pass and low-pass taps are scaled by
            // the native-to-5 factor.
            int band2LoopBufferLength = m_DecfactorNtvTo30 * m_DownSample30to5Filter.FilterCoefs.Length + 
                                        m_DecfactorNtvTo30 * m_Decfactor30To5 * OscillationConstants.BAND2BPCOEFS.Length + 
                                        m_DecfactorNtvTo30 * m_Decfactor30To5 * OscillationConstants.BAND2LPCOEFS.Length;

            // Band 3 filters run at the basis rate, so each tap spans m_DecfactorNtvTo30 native
            // samples.
            int band3LoopBufferLength = 0;
            if(m_sRateBasis < 11)
            {
                // At 10 sps the factor is 1, so this is simply the high-pass MA tap count plus the
                // low-pass tap count.
                band3LoopBufferLength = m_DecfactorNtvTo30 * OscillationConstants.BAND3HPCOEFS10SPS_MA.Length + m_DecfactorNtvTo30 * m_Band3LowPassFilter.FilterCoefs.Length;
            }
            else
            {
                band3LoopBufferLength = m_DecfactorNtvTo30 * m_Band3BandPassFilter.FilterCoefs.Length + m_DecfactorNtvTo30 * m_Band3LowPassFilter.FilterCoefs.Length;
            }

            // Band 4 filters run at the native rate, so their tap counts are already in native
            // samples.
            int band4LoopBufferLength = m_Band4HighPassFilter.FilterCoefs.Length + m_Band4LowPassFilter.FilterCoefs.Length;

            // The pre-decimation filter runs at the native rate ahead of bands 1 to 3; band 4
            // reads the raw signal, so its length is left alone.
            if (m_DecfactorNtvTo30 > 1)
            {
                band1LoopBufferLength = band1LoopBufferLength + m_DownSampleTo30Filter.FilterCoefs.Length;
                band2LoopBufferLength = band2LoopBufferLength + m_DownSampleTo30Filter.FilterCoefs.Length;
                band3LoopBufferLength = band3LoopBufferLength + m_DownSampleTo30Filter.FilterCoefs.Length;
               
            }

            // Flag windows are indexed in native samples because Load shifts them by the raw block
            // length.
            m_Band1Flags = new bool[band1LoopBufferLength];
            m_Band2Flags = new bool[band2LoopBufferLength];
            m_Band3Flags = new bool[band3LoopBufferLength];
            m_Band4Flags = new bool[band4LoopBufferLength];

            // All flag windows start true, so each band reports 100 percent flagged data until
            // real flags fill it. The nested tests set a band's entry i only while i is inside
            // that band and every earlier one.
            for (int i = 0; i < band1LoopBufferLength; i++)
            {
                m_Band1Flags[i] = true;
                if (i < band2LoopBufferLength)
                {
                    m_Band2Flags[i] = true;
                    if (i < band3LoopBufferLength)
                    {
                        m_Band3Flags[i] = true;
                        if (i < band4LoopBufferLength)
                        {
                            m_Band4Flags[i] = true;
                        }
                    }
                }
            }
        }
        // End New

        //------------------------------------------------------
        // Load
        // void Load(DateTime, IReadOnlyDictionary(of (String,DerivedSignal)))
        // 
        /// <summary>
        /// Load frequency data and filter it into the band buffers.
        /// </summary>
        /// <param name="currentTime">Current analytic update time</param>
        /// <param name="pseudos">The derived signal adapters corresponding to the analytic inputs</param>
        //------------------------------------------------------
        protected override void Load(DateTime currentTime, IReadOnlyDictionary<string, DerivedSignal> pseudos)
        {
            //update the analytic time at the beginning of data load
            m_UpdateTime = currentTime;

            // create and populate things
            double[] signalData = pseudos[this.m_ODDef.DerivedSignalName].Data;
            // Read alongside Data; the flag shifts below copy newDataLength entries from this
            // array.
            bool[] signalFlags = pseudos[this.m_ODDef.DerivedSignalName].IsBadData;
            // Raw block length in native samples, used to shift the flag windows.
            int newDataLength = signalData.Length;

            // Holds each stage's filtered output before it is decimated.
            double[] filtered = null;

            // Integer division sizes each stage; for example, 120 samples at 120 sps give 30, then
            // 5, then 1. Samples past an exact multiple are not placed in the decimated arrays.
            double[] downSampledTo30 = new double[signalData.Length / m_DecfactorNtvTo30];
            double[] downSampledTo5 = new double[downSampledTo30.Length / m_Decfactor30To5];
            double[] downSampledTo1 = new double[downSampledTo5.Length / 5];

            double[] Band1Buffer;
            double[] Band2Buffer;
            double[] Band3Buffer;
            double[] Band4Buffer;

            int pos;

            // With no pre-decimation step, filtered is the raw signal array itself and is only
            // read from.
            filtered = signalData;
            //down sample to 30 sps or 25 sps if we are dealing with a pseudo sample rate of 120, 100, 60, or 50
            if (m_DecfactorNtvTo30 > 1)
            {
                // Filters at the native rate before samples are picked, so content above the basis
                // rate's Nyquist frequency is reduced before it can alias.
                filtered = m_DownSampleTo30Filter.FilterData(signalData);
            }
            //Down-sample to 30 pps or 25 pps
            for (int i = 0; i < downSampledTo30.Length; i++)
            {
                // Keeps every m_DecfactorNtvTo30-th filtered sample, starting with the first.
                downSampledTo30[i] = filtered[i * m_DecfactorNtvTo30];
            }
            //Down-sample to 5 pps
            filtered = m_DownSample30to5Filter.FilterData(downSampledTo30);
            // Picks every 6th, 5th or 2nd sample for a 30, 25 or 10 basis, giving 5 sps.
            for (int i = 0; i < downSampledTo5.Length; i++)
            {
                downSampledTo5[i] = filtered[i * m_Decfactor30To5];
            }
            //Down-sample to 1 pps
            filtered = m_DownSample5to1Filter.FilterData(downSampledTo5);
            for (int i = 0; i < downSampledTo1.Length; i++)
            {
                // Every 5th sample of the filtered 5 sps stream gives 1 sps.
                downSampledTo1[i] = filtered[i * 5];
            }

            //Collect band 1 data from the 1 pps stream and band 2 data from the 5 pps stream
            Band1Buffer = this.m_Band1BandPassFilter.FilterData(downSampledTo1);
            Band2Buffer = m_Band2BandPassFilter.FilterData(downSampledTo5);

            // The > 11 test selects the band-pass for 30 and 25 sps bases and the ARMA high-pass
            // for a 10 sps basis, the same split as the constructor's < 11 test.
            if(m_sRateBasis > 11)
            {
                // Band 3 works on the basis-rate stream.
                Band3Buffer = m_Band3BandPassFilter.FilterData(downSampledTo30);
            }
            else
            {
                //if the sampling rate is 10 pps then we can only get a high pass filter
                Band3Buffer = m_Band3HighPassFilterARMA.FilterData(downSampledTo30);
            }

            // Band 4 reads the raw native-rate signal, not the pre-decimation output.
            Band4Buffer = m_Band4HighPassFilter.FilterData(signalData);

            //Shift the buffer backwards. Remove oldest data and shift the old data then populate the remainder of the spectral buffer with new data

            pos = m_Band1SpectralData.Length - Band1Buffer.Length;
            // Walking forward is correct because entry i reads entry i + length, which has not yet
            // been overwritten. If a block is longer than the window, pos is negative and the
            // window keeps only the last samples of the new block.
            for (int i = 0; i < m_Band1SpectralData.Length; i++)
            {
                if (i >= pos)
                {
                    m_Band1SpectralData[i] = Band1Buffer[i - pos];
                }
                else
                {
                    m_Band1SpectralData[i] = m_Band1SpectralData[i + Band1Buffer.Length];
                }
            }

            pos = m_Band2SpectralData.Length - Band2Buffer.Length;
            for (int i = 0; i < m_Band2SpectralData.Length; i++)
            {
                if (i >= pos)
                {
                    m_Band2SpectralData[i] = Band2Buffer[i - pos];
                }
                else
                {
                    m_Band2SpectralData[i] = m_Band2SpectralData[i + Band2Buffer.Length];
                }
            }

            pos = m_Band3SpectralData.Length - Band3Buffer.Length;
            for (int i = 0; i < m_Band3SpectralData.Length; i++)
            {
                if (i >= pos)
                {
                    m_Band3SpectralData[i] = Band3Buffer[i - pos];
                }
                else
                {
                    m_Band3SpectralData[i] = m_Band3SpectralData[i + Band3Buffer.Length];
                }
            }
            // The band-4 window is refreshed only for 30 and 25 sps bases; at 10 sps it keeps the
            // zeros set at construction or reset, so its FFT bins are all zero.
            if (m_sRateBasis > 11)
            {
                pos = m_Band4SpectralData.Length - Band4Buffer.Length;
                for (int i = 0; i < m_Band4SpectralData.Length; i++)
                {
                    if (i >= pos)
                    {
                        m_Band4SpectralData[i] = Band4Buffer[i - pos];
                    }
                    else
                    {
                        m_Band4SpectralData[i] = m_Band4SpectralData[i + Band4Buffer.Length];
                    }
                }
            }
            // Squaring comes after the spectral copies, so the windows hold signed samples while
            // the energy path gets squares. The nested bounds fit when each band buffer is no
            // longer than the one above it: native, then basis, then 5, then 1 sps.
            for (int i = 0; i < Band4Buffer.Length; i++)
            {
                Band4Buffer[i] = Band4Buffer[i] * Band4Buffer[i];
                if (i < Band3Buffer.Length)
                {
                    Band3Buffer[i] = Band3Buffer[i] * Band3Buffer[i];
                    if (i < Band2Buffer.Length)
                    {
                        Band2Buffer[i] = Band2Buffer[i] * Band2Buffer[i];
                        if (i < Band1Buffer.Length)
                        {
                            Band1Buffer[i] = Band1Buffer[i] * Band1Buffer[i];
                        }
                    }
                }
            }

            // Low-passing the squared samples gives a running mean-square per band.
            m_Band1Data = this.m_Band1LowPassFilter.FilterData(Band1Buffer);
            m_Band2Data = m_Band2LowPassFilter.FilterData(Band2Buffer);
            m_Band3Data = m_Band3LowPassFilter.FilterData(Band3Buffer);
            m_Band4Data = m_Band4LowPassFilter.FilterData(Band4Buffer);

            //flag updates for mask length
            int pos1 = 0, pos2 = 0, howMany = 0;

            // Example: a 300-entry window and 60 new flags shift entries 60 to 299 down to 0 to
            // 239, then write the new flags into 240 to 299. Array.Copy handles the overlap within
            // one array as if the source were copied first.
            if (m_Band1Flags.Length > newDataLength)
            {
                pos1 = newDataLength; //Starting position of flag buffer update in the original buffer
                pos2 = 0;
                howMany = m_Band1Flags.Length - newDataLength;
                Array.Copy(m_Band1Flags, pos1, m_Band1Flags, pos2, howMany); //shifting the flag buffer
                pos1 = 0;
                pos2 = m_Band1Flags.Length - newDataLength;
                howMany = newDataLength;
                Array.Copy(signalFlags, pos1, m_Band1Flags, pos2, howMany);
            }
            else
            {
                // A block at least as long as the window replaces it outright with the block's
                // last m_Band1Flags.Length flags.
                pos1 = newDataLength - m_Band1Flags.Length;
                pos2 = 0;
                howMany = m_Band1Flags.Length;
                Array.Copy(signalFlags, pos1, m_Band1Flags, pos2, howMany);
            }

            // Same shift-and-append as band 1, applied to the band-2 window length.
            if (m_Band2Flags.Length > newDataLength)
            {
                pos1 = newDataLength; //Starting position of flag buffer update in the original buffer
                pos2 = 0;
                howMany = m_Band2Flags.Length - newDataLength;
                Array.Copy(m_Band2Flags, pos1, m_Band2Flags, pos2, howMany); //shifting the flag buffer
                pos1 = 0;
                pos2 = m_Band2Flags.Length - newDataLength;
                howMany = newDataLength;
                Array.Copy(signalFlags, pos1, m_Band2Flags, pos2, howMany);
            }
            else
            {
                pos1 = newDataLength - m_Band2Flags.Length;
                pos2 = 0;
                howMany = m_Band2Flags.Length;
                Array.Copy(signalFlags, pos1, m_Band2Flags, pos2, howMany);
            }

            // Same shift-and-append, applied to the band-3 window length.
            if (m_Band3Flags.Length > newDataLength)
            {
                pos1 = newDataLength; //Starting position of flag buffer update in the original buffer
                pos2 = 0;
                howMany = m_Band3Flags.Length - newDataLength;
                Array.Copy(m_Band3Flags, pos1, m_Band3Flags, pos2, howMany); //shifting the flag buffer
                pos1 = 0;
                pos2 = m_Band3Flags.Length - newDataLength;
                howMany = newDataLength;
                Array.Copy(signalFlags, pos1, m_Band3Flags, pos2, howMany);
            }
            else
            {
                pos1 = newDataLength - m_Band3Flags.Length;
                pos2 = 0;
                howMany = m_Band3Flags.Length;
                Array.Copy(signalFlags, pos1, m_Band3Flags, pos2, howMany);
            }
            // Same shift-and-append, applied to the band-4 window length.
            if (m_Band4Flags.Length > newDataLength)
            {
                pos1 = newDataLength; //Starting position of flag buffer update in the original buffer
                pos2 = 0;
                howMany = m_Band4Flags.Length - newDataLength;
                Array.Copy(m_Band4Flags, pos1, m_Band4Flags, pos2, howMany); //shifting the flag buffer
                pos1 = 0;
                pos2 = m_Band4Flags.Length - newDataLength;
                howMany = newDataLength;
                Array.Copy(signalFlags, pos1, m_Band4Flags, pos2, howMany);
            }
            else
            {
                pos1 = newDataLength - m_Band4Flags.Length;
                pos2 = 0;
                howMany = m_Band4Flags.Length;
                Array.Copy(signalFlags, pos1, m_Band4Flags, pos2, howMany);
            }

        }
        // End Sub

       

        //------------------------------------------------------
        // ComputeResult
        // Result ComputeResult()
        // 
        /// <summary>
        /// Build an oscillation detector result from the band energy, spectral and flag buffers.
        /// </summary>
        /// <returns>ODResult</returns>
        //------------------------------------------------------
        protected override Result ComputeResult()
        {
            //create lists of the frequency spectral data
            List<ODResult.ODSpectralEnergyBin> band1Bins = new List<ODResult.ODSpectralEnergyBin>();
            List<ODResult.ODSpectralEnergyBin> band2Bins = new List<ODResult.ODSpectralEnergyBin>();
            List<ODResult.ODSpectralEnergyBin> band3Bins = new List<ODResult.ODSpectralEnergyBin>();
            List<ODResult.ODSpectralEnergyBin> band4Bins = new List<ODResult.ODSpectralEnergyBin>();

            //make an array for the frequency data corresponding to the buffers
            //create frequency arrays
            double[] band1Frequencies = new double[m_Band1SpectralData.Length];
            // Bin frequencies for each window, filled only when the window is non-empty.
            double[] band2Frequencies = new double[m_Band2SpectralData.Length];
            double[] band3Frequencies = new double[m_Band3SpectralData.Length];
            double[] band4Frequencies = new double[m_Band4SpectralData.Length];
            double bandPct1;
            double bandPct2;
            double bandPct3;
            double bandPct4;
            // Primed stays false unless every filter along the band's chain reports IsInitialized
            // below.
            bool band1Primed = false;
            bool band2Primed = false;
            bool band4Primed = false;
            bool band3Primed = false;
            ODResult.ODEnergyBand band1Result;
            ODResult.ODEnergyBand band2Result;
            ODResult.ODEnergyBand band3Result;
            ODResult.ODEnergyBand band4Result;

            // A zero-length window, which rounding gives when the resolution exceeds twice the
            // rate, skips the FFT and leaves the bin list empty.
            if (m_Band1SpectralData.Length != 0)
            {
                for (int i = 0; i < m_Band1SpectralData.Length; i++)
                {
                    // Bin i sits at i × rate / N; for example, a 100-sample window at 1 sps gives
                    // 0.01 Hz per bin.
                    band1Frequencies[i] = 1.0 / m_Band1SpectralData.Length * i;
                }
                // Only bins inside the band limits are kept. The loop indexes band1Frequencies by
                // fftComplex's index, so it relies on the FFT returning no more points than the
                // input.
                Complex[] fftComplex = MASMathWrapperLibrary.FFT(m_Band1SpectralData);
                for (int i = 0; i < fftComplex.Length; i++)
                {
                    if (band1Frequencies[i] >= OscillationConstants.BAND1FREQUENCYLOWER && band1Frequencies[i] <= OscillationConstants.BAND1FREQUENCYUPPER)
                    {
                        // For a real sinusoid the one-sided peak amplitude is 2|X|/N and its RMS
                        // is that divided by √2, so multiplying by √2/N yields the bin's RMS
                        // amplitude; phase is unchanged by the real scale factor.
                        fftComplex[i] = fftComplex[i] * Const.Sqrt2 / m_Band1SpectralData.Length;
                        band1Bins.Add(new ODResult.ODSpectralEnergyBin(band1Frequencies[i], fftComplex[i].Magnitude, fftComplex[i].Phase));
                    }
                }
            }
            if (m_Band2SpectralData.Length != 0)
            {
                for (int i = 0; i < m_Band2SpectralData.Length; i++)
                {
                    // The band-2 window runs at 5 sps, so bins are 5/N Hz apart.
                    band2Frequencies[i] = 5.0 / m_Band2SpectralData.Length * i;
                }


                Complex[] fftComplex = MASMathWrapperLibrary.FFT(m_Band2SpectralData);
                for (int i = 0; i < fftComplex.Length; i++)
                {
                    if (band2Frequencies[i] >= OscillationConstants.BAND2FREQUENCYLOWER && band2Frequencies[i] <= OscillationConstants.BAND2FREQUENCYUPPER)
                    {
                        fftComplex[i] = fftComplex[i] * Const.Sqrt2 / m_Band2SpectralData.Length;
                        band2Bins.Add(new ODResult.ODSpectralEnergyBin(band2Frequencies[i], fftComplex[i].Magnitude, fftComplex[i].Phase));
                    }
                }

            }

            if (m_Band3SpectralData.Length != 0)
            {
                for (int i = 0; i < m_Band3SpectralData.Length; i++)
                {
                    // The cast makes the division floating-point; int over int would truncate, for
                    // example 25 / 500 to 0.
                    band3Frequencies[i] = (double)m_sRateBasis / m_Band3SpectralData.Length * i;
                }

                Complex[] fftComplex = MASMathWrapperLibrary.FFT(m_Band3SpectralData);
                for (int i = 0; i < fftComplex.Length; i++)
                {
                    if (band3Frequencies[i] >= OscillationConstants.BAND3FREQUENCYLOWER && band3Frequencies[i] <= OscillationConstants.BAND3FREQUENCYUPPER)
                    {
                        fftComplex[i] = fftComplex[i] * Const.Sqrt2 / m_Band3SpectralData.Length;
                        band3Bins.Add(new ODResult.ODSpectralEnergyBin(band3Frequencies[i], fftComplex[i].Magnitude, fftComplex[i].Phase));
                    }
                }

            }
            if (m_Band4SpectralData.Length != 0)
            {
                for (int i = 0; i < m_Band4SpectralData.Length; i++)
                {
                    band4Frequencies[i] = (double)m_Band4SPS / m_Band4SpectralData.Length * i;
                }

                Complex[] fftComplex = MASMathWrapperLibrary.FFT(m_Band4SpectralData);
                for (int i = 0; i < fftComplex.Length; i++)
                {
                    // Unlike bands 1 to 3, the upper limit comes from the native rate, computed
                    // per instance in the constructor.
                    if (band4Frequencies[i] >= OscillationConstants.BAND4FREQUENCYLOWER && band4Frequencies[i] <= m_Band4FrequencyUpper)
                    {
                        fftComplex[i] = fftComplex[i] * Const.Sqrt2 / m_Band4SpectralData.Length;
                        band4Bins.Add(new ODResult.ODSpectralEnergyBin(band4Frequencies[i], fftComplex[i].Magnitude, fftComplex[i].Phase));
                    }
                }

            }

            // The last mean-square value gives the current RMS. m_Band1Data is null until the
            // first Load, so calling this earlier throws, and an empty last block also fails to
            // index.
            double band1RMS = Math.Sqrt(m_Band1Data[m_Band1Data.Length - 1]);
            double band2RMS = Math.Sqrt(m_Band2Data[m_Band2Data.Length - 1]);
            double band3RMS = Math.Sqrt(m_Band3Data[m_Band3Data.Length - 1]);
            double band4RMS = Math.Sqrt(m_Band4Data[m_Band4Data.Length - 1]);
            
            int bandCount;

            bandCount = 0;
            // Counts entries flagged as bad in the band's history window.
            for (int i = 0; i < m_Band1Flags.Length; i++)
            {
                if (m_Band1Flags[i])
                {
                    bandCount = bandCount + 1;
                }
            }
            // 100.0 forces floating division; for example, 30 flagged out of 300 gives 10.0.
            bandPct1 = 100.0 * bandCount / m_Band1Flags.Length;

            bandCount = 0;
            for (int i = 0; i < m_Band2Flags.Length; i++)
            {
                if (m_Band2Flags[i])
                {
                    bandCount = bandCount + 1;
                }
            }
            bandPct2 = 100.0 * bandCount / m_Band2Flags.Length;
            
            bandCount = 0;
            for (int i = 0; i < m_Band3Flags.Length; i++)
            {
                if (m_Band3Flags[i])
                {
                    bandCount = bandCount + 1;
                }
            }
            bandPct3 = 100.0 * bandCount / m_Band3Flags.Length;

            bandCount = 0;
            for (int i = 0; i < m_Band4Flags.Length; i++)
            {
                if (m_Band4Flags[i])
                {
                    bandCount = bandCount + 1;
                }
            }
            bandPct4 = 100.0 * bandCount / m_Band4Flags.Length;
            
            //since bands are filtered this is how the primed flags are done. In other words, because we are providing the filter a time history that is needed, the
            //result data needs to be confined to the time of the data available to it, than the data in it. Put another way, there is a set amount of data needed for the filter
            //history before any data passes through it.
            band1Primed = m_Band1BandPassFilter.IsInitialized && m_Band1LowPassFilter.IsInitialized && m_DownSample30to5Filter.IsInitialized && m_DownSample5to1Filter.IsInitialized;
            // Band 2 does not need the 5-to-1 filter because it reads the 5 sps stream.
            band2Primed = m_Band2BandPassFilter.IsInitialized && m_Band2LowPassFilter.IsInitialized && m_DownSample30to5Filter.IsInitialized;
            if (m_sRateBasis > 11)
            {
                // Band 3 reads the basis-rate stream, so neither the 30-to-5 nor the 5-to-1 filter
                // takes part.
                band3Primed = m_Band3BandPassFilter.IsInitialized && m_Band3LowPassFilter.IsInitialized;
            }
            else
            {
                band3Primed = m_Band3HighPassFilterARMA.IsInitialized && m_Band3LowPassFilter.IsInitialized;
            }
            // Band 4 reads the raw signal, so only its own two filters count.
            band4Primed = m_Band4HighPassFilter.IsInitialized && m_Band4LowPassFilter.IsInitialized;

            // The pre-decimation filter feeds bands 1 to 3 only when the native rate is above the
            // basis rate.
            if (m_DecfactorNtvTo30 > 1)
            {
                band1Primed = band1Primed && m_DownSampleTo30Filter.IsInitialized;
                band2Primed = band2Primed && m_DownSampleTo30Filter.IsInitialized;
                band3Primed = band3Primed && m_DownSampleTo30Filter.IsInitialized;
            }

            // Each band bundles RMS, in-band bins, percent of flagged history and primed state.
            band1Result = new ODResult.ODEnergyBand(band1RMS, band1Bins.ToArray(), bandPct1, band1Primed);
            band2Result = new ODResult.ODEnergyBand(band2RMS, band2Bins.ToArray(), bandPct2, band2Primed);
            band3Result = new ODResult.ODEnergyBand(band3RMS, band3Bins.ToArray(), bandPct3, band3Primed);
            band4Result = new ODResult.ODEnergyBand(band4RMS, band4Bins.ToArray(), bandPct4, band4Primed);

            // Built with no result flags; the alarms below then write into its band objects.
            ODResult result = new ODResult(AnalyticName, m_UpdateTime, band1Result, band2Result, band3Result, band4Result, ResultFlags.None);

            // Alarms run after every band is built, so each alarm sees the finished values.
            foreach (EmbeddedAlarm.EmbeddedAlarm item in _alarms)
            {
                RunEmbeddedAlarm(item, result);
            }

            return result;
        }
        // End Function

        
        //------------------------------------------------------
        // ResetAnalytic
        // void ResetAnalytic()
        // 
        /// <summary>
        /// Nothing is reset here; the buffers and filters are reset in ResetBuffers.
        /// </summary>
        //------------------------------------------------------
        public override void ResetAnalytic()
        {
        }
        // End Sub

        public override void ResetBuffers()
        {
            // Logged before m_UpdateTime is cleared, so the message shows the last Load time.
            _logger.LogFormat("Buffers for OD '{0}' were reset at {1}.", base.AnalyticName, this.m_UpdateTime.ToString());

            // Returns each filter to its starting state; the primed flags in ComputeResult then
            // stay false until the histories refill.
            m_Band1BandPassFilter.Reset();
            m_Band1LowPassFilter.Reset();
            m_Band2BandPassFilter.Reset();
            m_Band2LowPassFilter.Reset();
            // Only the band-3 first-stage filter that exists for this rate is reset.
            if(m_sRateBasis > 11)
            {
                m_Band3BandPassFilter.Reset();
            }
            else
            {
                m_Band3HighPassFilterARMA.Reset();
            }
            m_Band3LowPassFilter.Reset();
            m_Band4HighPassFilter.Reset();
            m_Band4LowPassFilter.Reset();
            m_DownSample30to5Filter.Reset();
            m_DownSample5to1Filter.Reset();

            // Data arrays are null until the first Load, hence the checks.
            if (m_Band1Data != null)
            {
                Array.Clear(m_Band1Data, 0, m_Band1Data.Length);
            }

            if (m_Band1Flags != null)
            {
                // Flags go back to true, matching construction, so the bad-data percentage reads
                // 100 until new flags shift in.
                for (int i = 0; i < m_Band1Flags.Length; i++)
                {
                    m_Band1Flags[i] = true;
                }
            }

            // Spectral windows are zeroed, so FFTs after a reset include zeros until new samples
            // fill the windows.
            if (m_Band1SpectralData != null)
            {
                Array.Clear(m_Band1SpectralData, 0, m_Band1SpectralData.Length);
            }

            if (m_Band2Data != null)
            {
                Array.Clear(m_Band2Data, 0, m_Band2Data.Length);
            }

            if (m_Band2Flags != null)
            {
                for (int i = 0; i < m_Band2Flags.Length; i++)
                {
                    m_Band2Flags[i] = true;
                }
            }

            if (m_Band2SpectralData != null)
            {
                Array.Clear(m_Band2SpectralData, 0, m_Band2SpectralData.Length);
            }

            if (m_Band3Data != null)
            {
                Array.Clear(m_Band3Data, 0, m_Band3Data.Length);
            }

            if (m_Band3Flags != null)
            {
                for (int i = 0; i < m_Band3Flags.Length; i++)
                {
                    m_Band3Flags[i] = true;
                }
            }

            if (m_Band3SpectralData != null)
            {
                Array.Clear(m_Band3SpectralData, 0, m_Band3SpectralData.Length);
            }

            if (m_Band4Data != null)
            {
                Array.Clear(m_Band4Data, 0, m_Band4Data.Length);
            }

            if (m_Band4Flags != null)
            {
                for (int i = 0; i < m_Band4Flags.Length; i++)
                {
                    m_Band4Flags[i] = true;
                }
            }

            if (m_Band4SpectralData != null)
            {
                Array.Clear(m_Band4SpectralData, 0, m_Band4SpectralData.Length);
            }

            // Clearing the time makes a result built before the next Load carry the default
            // DateTime.
            m_UpdateTime = default(DateTime);
        }
        /// <summary>
        /// Puts one alarm's outcome into the band that its target names, using that band's RMS,
        /// bad-data percentage and ICFlag.
        /// </summary>
        private void RunEmbeddedAlarm(EmbeddedAlarm.EmbeddedAlarm al, ODResult result)
        {
            ODResult.ODEnergyBand target = null;
            // Each of the four band-energy targets maps to the matching band of the result.
            if (al.Target == EmbeddedAlarmTarget.ODBand1RMSEnergy)
            {
                target = result.Band1Energy;
            }
            else if (al.Target == EmbeddedAlarmTarget.ODBand2RMSEnergy)
            {
                target = result.Band2Energy;
            }
            else if (al.Target == EmbeddedAlarmTarget.ODBand3RMSEnergy)
            {
                target = result.Band3Energy;
            }
            else if (al.Target == EmbeddedAlarmTarget.ODBand4RMSEnergy)
            {
                target = result.Band4Energy;
            }
            else
            {
                // Alarms with any other target are skipped without writing anything.
                return;
            }

            // The outcome is stored in the band's Alarms under the alarm's name, stamped with the
            // result's time.
            target.Alarms[al.Name] = al.GetResult(result.TimeStamp, target.RMSEnergy, target.PercentInvalidData, target.ICFlag);
        }
    }
}
