/*
 * Turns one second of raw input channels into the derived signals that analytics read.
 * FormDerivedSignals handles the derived definitions in parallel. Each needed input is checked (or
 * replaced by a fully flagged zero block), made complex, has out-of-range samples flagged and
 * filled by linear interpolation, and is cached so that shared inputs are built once per call. The
 * cached inputs are then downsampled to each derived signal's length and combined into power,
 * magnitude, angle or angle-derivative values with per-sample bad flags. Last good values persist
 * between calls, here per input and on each derived signal, so calls should follow time order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Common.Logging;
using Telsavik.MAS.Configuration;

namespace Telsavik.MAS.Engine
{
    /// <summary>
    /// Computes the values of the derived signals from the input signals and 
    /// provides this data to the analytics.
    /// </summary>
    internal class DerivedSignalFormer
    {
        private ILog _log = LogManager.GetLogger("MASEngine");
        /// <summary>
        /// Last good complex value of each input, keyed by input name, kept across calls so a bad
        /// run at the start of a second can begin from the previous second's last good sample; a
        /// new input starts at Complex.Zero.
        /// </summary>
        private ConcurrentDictionary<string, Complex> _insigIC = new ConcurrentDictionary<string, Complex>();

        internal DerivedSignalFormer()
        {
            _log.Debug(m => m("Entered DerivedSignalFormer constructor..."));
        }

        /// <summary>
        /// Writes Data and IsBadData on every derived signal that an analytic uses; the output
        /// length is taken from each signal's existing Data, so Data must already be sized before
        /// the call. Derived signals of a type not handled by the switch below are left unchanged.
        /// </summary>
        internal void FormDerivedSignals(Dictionary<string, InputSignalDefinition> insigdefs, 
            double anglejumpthreshold, Dictionary<string,DerivedSignalDefinition> derivedsigdefs, 
            IEnumerable<IMASInput> inputs, Dictionary<string, DerivedSignal> dsigs)
        {
            _log.Debug(m => m("Forming derived signals with {0} input channels.", inputs.Count()));
            // Per-call cache of prepared inputs: the interpolated complex samples with their bad
            // flags, plus the input's units, which the power formula needs for scaling.
            ConcurrentDictionary<string, Tuple<Tuple<Complex, bool>[], InputSignalUnits>> interpolatedInputs =
                new ConcurrentDictionary<string, Tuple<Tuple<Complex, bool>[], InputSignalUnits>>();

            Parallel.ForEach(derivedsigdefs, kvp =>
            {
                string sigName = kvp.Key;
                DerivedSignalDefinition dsigdef = kvp.Value;
                DerivedSignal dsig = dsigs[sigName];
                // Unused derived signals are skipped entirely, so their inputs are not prepared
                // either and their carried last good values are not advanced.
                if (!dsig.IsUsedByAnyAnalytic) return;

                foreach (string insigname in dsig.InputSignalNames)
                {
                    // The lock keeps parallel tasks from building the same input twice, which would
                    // move its carried last good value on twice.
                    lock (interpolatedInputs)
                    if (!interpolatedInputs.ContainsKey(insigname))
                    {
                        // The indexer throws if a derived signal names an input that has no
                        // definition.
                        InputSignalDefinition insigdef = insigdefs[insigname];
                        // The first non-null input with an exactly matching name is used; later
                        // duplicates are ignored.
                        IMASInput insig = inputs.FirstOrDefault(i => i != null && i.Name.Equals(insigname));
                        insig = CheckInputSignalValidity(insigdef, insig, _log);
                        if (insig == null)
                        {
                            _log.Warn(m => m("The input signal {0} was missing or corrupt. The derived signal {1} " +
                                "was formed with a block of flagged data.", insigdef.Name, dsigdef.Name));
                            // The substitute is one second of zeros with every sample flagged, so
                            // it flows through the same pipeline and marks every dependent output
                            // sample bad.
                            bool[] flags = Enumerable.Repeat(true, insigdef.SampleRate).ToArray();
                            insig = new InputSignal
                            {
                                Name = insigdef.Name,
                                Part1 = new double[insigdef.SampleRate],
                                Part2 = new double[insigdef.SampleRate],
                                IsInvalidData = flags
                            };
                        }

                        var csig = FormComplexInput(insig, insigdef);
                        var badblocks = new List<Tuple<int, int, Complex, Complex>>();
                        // DetectOutliers must run before Interpolate: it fills badblocks, marks
                        // extra samples as bad, and advances this input's carried last good value.
                        DetectOutliers(csig, badblocks, insigdef);
                        Interpolate(csig, badblocks);
                        interpolatedInputs.TryAdd(insigname, Tuple.Create(csig, insigdef.Units));
                    }
                }

                Tuple<double[], bool[]> derived;
                switch (dsigdef.Type)
                {
                    case DerivedSignalType.MW:
                    case DerivedSignalType.MVar:
                        derived = FormMWOrMvarSignal(dsig, dsigdef, interpolatedInputs);
                        dsig.Data = derived.Item1;
                        dsig.IsBadData = derived.Item2;
                        break;

                    case DerivedSignalType.Magnitude:
                    case DerivedSignalType.Angle:
                        derived = FormMagOrAngleSignal(dsig, dsigdef, interpolatedInputs);
                        dsig.Data = derived.Item1;
                        dsig.IsBadData = derived.Item2;
                        break;

                    case DerivedSignalType.AngleDerivative:
                        derived = FormAngleDerivativeSignal(dsig, dsigdef, interpolatedInputs, 
                            anglejumpthreshold);
                        dsig.Data = derived.Item1;
                        dsig.IsBadData = derived.Item2;
                        break;
                }
            });
        }

        /// <summary>
        /// Returns the input unchanged when it fits the definition, null when it is missing or its
        /// lengths are wrong, or a rebuilt InputSignal for a generic signal whose imaginary part
        /// needs to be zeroed.
        /// </summary>
        private static IMASInput CheckInputSignalValidity(InputSignalDefinition sigdef, IMASInput insig, ILog log)
        {
            if (insig == null) return null;

            // Part1 and the flag array must each hold exactly SampleRate samples; any other length
            // rejects the whole entry instead of trimming or padding it.
            if (insig.Part1.Count() != sigdef.SampleRate)
            {
                log.WarnFormat("Part1 of input signal {0} is {1} but must be {2} samples, i.e. one second. The entry was ignored.",
                    insig.Name, insig.Part1.Count(), sigdef.SampleRate);
                return null;
            }

            if (insig.IsInvalidData.Count() != sigdef.SampleRate)
            {
                log.WarnFormat("Invalid data flag for input signal {0} is {1} but must be {2} samples, i.e. one second. The entry was ignored.",
                    insig.Name, insig.IsInvalidData.Count(), sigdef.SampleRate);
                return null;
            }

            if (sigdef.Units != InputSignalUnits.Generic && insig.Part2.Count() != sigdef.SampleRate)
            {
                log.WarnFormat("Part2 of input signal {0} is {1} but must be {2} samples, i.e. one second. The entry was ignored.",
                    insig.Name, insig.Part2.Count(), sigdef.SampleRate);
                return null;
            }

            // This check comes before the length check below, so a generic signal with any nonzero
            // imaginary value has every sample flagged bad, not just zero-filled.
            if (sigdef.Units == InputSignalUnits.Generic && insig.Part2.Any(x => x != 0))
            {
                log.WarnFormat("Part2 of generic input signal {0} should be empty. The imaginary part was emptied.",
                    insig.Name);
                var flags = new bool[insig.IsInvalidData.Length];
                for (int i = 0; i < flags.Length; i++) { flags[i] = true; }
                return new InputSignal
                {
                    Name = insig.Name,
                    Part1 = insig.Part1,
                    Part2 = new double[insig.Part1.Length],
                    IsInvalidData = flags
                };
            }

            // A generic signal's empty or shorter (all-zero) imaginary part is taken as zeros.
            if (sigdef.Units == InputSignalUnits.Generic && insig.Part2.Length != insig.Part1.Length)
            {
                return new InputSignal { Name = insig.Name, Part1 = insig.Part1, Part2 = new double[insig.Part1.Length], IsInvalidData = insig.IsInvalidData };
            }

            return insig;
        }

        /// <summary>
        /// Builds one complex sample per Part1 entry, paired with its invalid flag. Polar inputs
        /// take Part1 as magnitude and Part2 as angle; for example, 2 and 90 in degrees become
        /// about 0+2i. An unrecognised coordinate system flags every sample.
        /// </summary>
        private static Tuple<Complex, bool>[] FormComplexInput(IMASInput input, InputSignalDefinition sigdef)
        {
            var csig = new Tuple<Complex, bool>[input.Part1.Length];
            for (int i = 0; i < input.Part1.Length; i++)
            {
                switch (sigdef.CoordinateSystem)
                {
                    case InputSignalCoordinateSystem.PolarDegrees:
                        csig[i] = Tuple.Create(Complex.FromPolarCoordinates(input.Part1[i], input.Part2[i] * Math.PI / 180.0), input.IsInvalidData[i]);
                        break;
                    case InputSignalCoordinateSystem.PolarRadians:
                        csig[i] = Tuple.Create(Complex.FromPolarCoordinates(input.Part1[i], input.Part2[i]), input.IsInvalidData[i]);
                        break;
                    case InputSignalCoordinateSystem.Rectangular:
                        csig[i] = Tuple.Create(new Complex(input.Part1[i], input.Part2[i]), input.IsInvalidData[i]);
                        break;
                    default:
                        csig[i] = Tuple.Create(new Complex(input.Part1[i], input.Part2[i]), true);
                        break;
                }
            }
            return csig;
        }

        /// <summary>
        /// Each block is (index of last good sample before the run, index of first good sample
        /// after it or 0, value at the start, value at the end). For the block (3, 6, 10, 16), the
        /// gap is 6/3 = 2, so samples 4 and 5 become 12 and 14. Filled samples keep their bad
        /// flags.
        /// </summary>
        private static void Interpolate(Tuple<Complex, bool>[] csig, List<Tuple<int, int, Complex, Complex>> badblocks)
        {
            foreach (var blk in badblocks)
            {
                // A block whose end index is 0 never met a good sample again, so the fill runs to
                // the end of the array and the gap is zero (over a step of at least 1, so a block
                // open from index 0 is no 0/0). This holds the last known value flat.
                int lastindex = blk.Item2 == 0 ? csig.Length : blk.Item2;
                Complex gap = Complex.Divide(blk.Item2 > 0 ? blk.Item4 - blk.Item3 : blk.Item3 - blk.Item3,
                    new Complex(Math.Max(1, blk.Item2 - blk.Item1), 0.0));
                for (int i = blk.Item1 + 1; i < lastindex; i++)
                {
                    csig[i] = Tuple.Create(blk.Item3 + gap * (Complex)(i - blk.Item1), csig[i].Item2);
                }
            }
        }

        /// <summary>
        /// Keeps the last sample of each group of csig.Length / newSampleRate samples and
        /// multiplies it by scaleFactor. For example, 30 samples taken down to 10 gives a factor of
        /// 3 and keeps indices 2, 5, …, 29. Flags are taken from the kept sample only.
        /// </summary>
        private static Tuple<Complex, bool>[] ResampleAndScale(Tuple<Complex, bool>[] csig, int newSampleRate, double scaleFactor)
        {
            int factor = csig.Length / newSampleRate;
            var newcsig = new Tuple<Complex, bool>[csig.Length / factor];
            for (int i = 0; i < newcsig.Length; i++)
            {
                int oldi = i * factor + factor - 1;
                Complex newval = Complex.Multiply(csig[oldi].Item1, new Complex(scaleFactor, 0.0));
                newcsig[i] = Tuple.Create(newval, csig[oldi].Item2);
            }
            return newcsig;
        }

        /// <summary>
        /// Each formula term is (voltage input, current input, scale). Per sample it adds
        /// 3·V·conj(I), with the scale applied to the voltage. The real part is summed for MW and
        /// the imaginary part for MVar, and a sample is bad if any voltage or current feeding it is
        /// bad.
        /// </summary>
        private static Tuple<double[], bool[]> FormMWOrMvarSignal(DerivedSignal dsig,
            DerivedSignalDefinition dsigdef,
            ConcurrentDictionary<string, Tuple<Tuple<Complex, bool>[], InputSignalUnits>> inDict)
        {
            var pwr = new double[dsig.Data.Count()];
            var flags = new bool[dsig.Data.Count()];
            foreach (var term in dsigdef.Formula)
            {
                var vterm = ResampleAndScale(inDict[term.Item1].Item1, dsig.Data.Count(), term.Item3);
                var iterm = ResampleAndScale(inDict[term.Item2].Item1, dsig.Data.Count(), 1.0);
                // Units not listed leave the voltage unscaled. Worked number: 100 kV L-N with 1000
                // A gives 3 × 100 × 1e-3 × 1000 = 300; 100000 V L-N with 1e-6 gives the same 300.
                double voltageScale = 1.0;
                switch (inDict[term.Item1].Item2)
                {
                    case InputSignalUnits.kVLN:
                        voltageScale = 1.0E-3; // kV L-N
                        break;
                    case InputSignalUnits.kVLL:
                        voltageScale = 1.0E-3 / Math.Sqrt(3.0);  // kV L-L to L-N
                        break;
                    case InputSignalUnits.VLL:
                        voltageScale = 1.0E-6 / Math.Sqrt(3.0);  // V L-L to L-N, W to MW
                        break;
                    case InputSignalUnits.VLN:
                        voltageScale = 1.0E-6;  // V L-N, W to MW
                        break;
                }
                double currentScale = (inDict[term.Item2].Item2 == InputSignalUnits.kA) ? 1.0E3 : 1.0;
                for (int i = 0; i < dsig.Data.Count(); i++)
                {
                    Complex val = 3.0 * vterm[i].Item1 * voltageScale * Complex.Conjugate(iterm[i].Item1) * currentScale;
                    bool bad = vterm[i].Item2 || iterm[i].Item2;
                    pwr[i] += dsigdef.Type == DerivedSignalType.MW ? val.Real : val.Imaginary;
                    flags[i] |= bad;
                }
            }
            return Tuple.Create(pwr, flags);
        }

        /// <summary>
        /// Sums one value per formula term. The scale in term.Item3 is applied during resampling,
        /// so a magnitude already includes its absolute value. For example, a scale of -0.5 applied
        /// to 4∠30° gives 2 × Math.Sign(-0.5) = -2. Angles are Complex.Phase in radians, within
        /// (-π, π].
        /// </summary>
        private static Tuple<double[], bool[]> FormMagOrAngleSignal(DerivedSignal dsig,
            DerivedSignalDefinition dsigdef,
            ConcurrentDictionary<string, Tuple<Tuple<Complex, bool>[], InputSignalUnits>> inDict)
        {
            var values = new double[dsig.Data.Count()];
            var flags = new bool[dsig.Data.Count()];
            double termValue = 0.0;
            foreach (var term in dsigdef.Formula)
            {
                var iterm = ResampleAndScale(inDict[term.Item1].Item1, dsig.Data.Count(), term.Item3);
                for (int i = 0; i < dsig.Data.Count(); i++)
                {
                    if (dsigdef.Type == DerivedSignalType.Magnitude)
                    {
                        // positive-sequence current, with magnitude and sign
                        termValue = inDict[term.Item1].Item2 == InputSignalUnits.Generic ?
                            iterm[i].Item1.Real :
                            iterm[i].Item1.Magnitude * Math.Sign(term.Item3);
                    }
                    else
                    {
                        // angle of current or voltage, depending on Item1
                        termValue = iterm[i].Item1.Phase;
                    }
                    values[i] += termValue;
                    flags[i] |= iterm[i].Item2;
                }
            }
            return Tuple.Create(values, flags);
        }

        /// <summary>
        /// The phase array is offset by one: slot 0 holds the previous call's last phase and flag
        /// from dsig.ICs, so the first output sample is a difference across the boundary between
        /// seconds. term.Item3 weights the phase, not the voltage.
        /// </summary>
        private static Tuple<double[], bool[]> FormAngleDerivativeSignal(DerivedSignal dsig,
            DerivedSignalDefinition dsigdef,
            ConcurrentDictionary<string, Tuple<Tuple<Complex, bool>[], InputSignalUnits>> inDict,
            double jumpThreshold)
        {
            var phase = new double[dsig.Data.Count()+1];
            var flags = new bool[dsig.Data.Count()+1];

            // compute voltage phase
            foreach (var term in dsigdef.Formula)
            {
                var voltage = ResampleAndScale(inDict[term.Item1].Item1, dsig.Data.Count(), 1.0);
                for (int i = 0; i < dsig.Data.Count(); i++)
                {
                    phase[i + 1] += voltage[i].Item1.Phase * term.Item3;
                    flags[i + 1] |= voltage[i].Item2;
                }
            }

            phase[0] = dsig.ICs.Item1;
            flags[0] = dsig.ICs.Item2;
            // The last summed phase and flag of this second become the starting point for the next
            // call.
            dsig.ICs = Tuple.Create(phase[dsig.Data.Count()], flags[dsig.Data.Count()]);

            // compute phase difference between previous sample and current sample
            // NOTE: This algo handles the special case when the phase difference
            // may jump from the range (-pi,pi] to the range (pi,3pi] or vice versa. 
            // Does NOT handle the general case.
            double windingNumber = 0.0;
            double lastPhase = phase[0] * 180.0 / Math.PI;
            var derivative = new double[dsig.Data.Count()];
            var outflags = new bool[dsig.Data.Count()];
            for (int i = 0; i < dsig.Data.Count(); i++)
            {
                // ignore winding number into previous circle since we wish to 
                // compute absolute difference in phase angle
                double windingDifference = (phase[i + 1] - phase[i]) / (2.0 * Math.PI);
                // The phase change is rounded to whole turns when its fractional part exceeds half
                // a turn, and otherwise truncated. For example, a move from 3.0 to -3.0 rad gives
                // -6.0/2π ≈ -0.955, which rounds to -1 and unwinds to a step of about +0.283 rad
                // (≈16.2°) instead of -6.0 rad.
                if (Math.Abs(windingDifference % 1.0) > 0.5)
                {
                    windingDifference = Math.Round(windingDifference, MidpointRounding.AwayFromZero);
                }
                else
                {
                    windingDifference = Math.Truncate(windingDifference);
                }
                windingNumber += windingDifference;

                double previousPhase = lastPhase;
                // windingNumber restarts at zero on every call, but lastPhase starts from
                // phase[0], so the unwrapped phase is measured from the previous call's carried
                // phase.
                lastPhase = (phase[i + 1] - 2.0 * Math.PI * windingNumber) * 180 / Math.PI;
                derivative[i] = lastPhase - previousPhase;

                // convert the phase difference in degrees per sample to a frequency value
                derivative[i] = derivative[i] * 10000.0 * dsig.Data.Count() / 360.0;

                outflags[i] = flags[i + 1] || flags[i];
                // A threshold of 0.1 or below turns off jump detection, so only the input flags
                // decide whether a sample is bad.
                if (jumpThreshold > 0.1 && Math.Abs(derivative[i]) > jumpThreshold)
                {
                    outflags[i] = true;
                }
                if (!outflags[i])
                {
                    // Each good output sample updates the held value; each bad one is replaced by
                    // the last good derivative, which may have been carried over from earlier
                    // calls.
                    dsig.AngleDerivativeIC = derivative[i];
                }
                else
                {
                    derivative[i] = dsig.AngleDerivativeIC;
                }
            }
            return Tuple.Create(derivative, outflags);
        }

        /// <summary>
        /// Flags any sample whose magnitude is NaN, infinite, or outside [LoBound, HiBound], and
        /// records each run of flagged samples as one block for Interpolate. A run still open at
        /// the end of the array keeps an end index of 0, which Interpolate treats as a hold of the
        /// last good value.
        /// </summary>
        private void DetectOutliers(Tuple<Complex, bool>[] csig, List<Tuple<int, int, Complex, Complex>> badblocks, InputSignalDefinition sigdef)
        {
            if (!_insigIC.ContainsKey(sigdef.Name))
            {
                _insigIC.TryAdd(sigdef.Name, Complex.Zero);
            }
            bool inbadblock = false;
            for (int i = 0; i < csig.Length; i++)
            {
                double mag = csig[i].Item1.Magnitude;
                bool flag = csig[i].Item2;
                flag |= double.IsNaN(mag) || double.IsInfinity(mag) || mag < sigdef.LoBound || mag > sigdef.HiBound;
                if (flag != csig[i].Item2)
                {
                    csig[i] = Tuple.Create(csig[i].Item1, flag);
                }

                if (flag)
                {
                    if (!inbadblock)
                    {
                        // A run that starts at index 0 gets start index -1 and starts from the
                        // value carried over from the previous call, so the fill begins from that
                        // value.
                        var icval = i == 0 ? _insigIC[sigdef.Name] : csig[i - 1].Item1;
                        badblocks.Add(Tuple.Create(i - 1, 0, icval, Complex.Zero));
                        inbadblock = true;
                    }
                }
                else
                {
                    // Every good sample updates the carried value, so after the loop it holds this
                    // second's last good sample.
                    _insigIC[sigdef.Name] = csig[i].Item1;
                    if (inbadblock)
                    {
                        // The open block is rebuilt instead of changed in place because Tuple is
                        // immutable; the new block records this sample as its end point.
                        var oldblk = badblocks[badblocks.Count - 1];
                        var newblk = Tuple.Create(oldblk.Item1, i, oldblk.Item3, _insigIC[sigdef.Name]);
                        badblocks.RemoveAt(badblocks.Count - 1);
                        badblocks.Add(newblk);
                        inbadblock = false;
                    }
                }
            }
        }
    }

    /// <summary>
    /// A mutable IMASInput used for the substitute and rebuilt inputs created in this file.
    /// </summary>
    internal sealed class InputSignal : IMASInput
    {
        public string Name { get; set; }
        public double[] Part1 { get; set; }
        public double[] Part2 { get; set; }
        public bool[] IsInvalidData { get; set; }
    }
}
