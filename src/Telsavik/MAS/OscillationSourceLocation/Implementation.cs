/*
 * Locates the source of low-frequency oscillations across the configured branch groups at one
 * evaluation time, for each of four frequency bands. oslAlgorithmCompute is the entry point. It
 * records each store's detector results and builds a group-to-branches map from the configuration.
 * Then, for every band, it asks funGetEnergyFlowBandGroup for each group's alarm state, dominant
 * source frequency and per-branch energy flows. Each distinct source frequency becomes one row
 * listing every group, and groups that did not alarm at that frequency are re-tested with
 * funEnergyFlowBandGroupParticipating. Both routines read the pair returned by ODStore.GetResults
 * as first and second energy spectra, pick bins with funArrayMin/funArrayMax, and the FSharpFunc
 * subclasses are SeqModule.Iterate callbacks that fill collections passed to their constructors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using OD = Telsavik.MAS.OscillationDetector;
using Cfg = Telsavik.MAS.Configuration;

namespace Telsavik.MAS.OscillationSourceLocation
{
    static class Implementation
    {
        // A group participates at a frequency when a branch's peak there is this many times its
        // spectrum's background mean.
        internal static readonly double partsAmp = 4.0;

        /// <summary>
        /// Builds the result for time t. The group map is built once before the band loop because
        /// every band reuses it. Within a band, all groups are evaluated first, so the set of
        /// source frequencies is known before any row is written.
        /// </summary>
        internal static OSLResult oslAlgorithmCompute(Cfg.OscillationSourceLocationParamDefinition paramOSL, Dictionary<string, ODStore> ods, DateTime t)
        {
            var result = new OSLResult(paramOSL.Name, t);
            // Adds one BranchOscillationDetector per store, keyed by the store's key and holding
            // both of its current results.
            SeqModule.Iterate(new BranchDetectorBuilder(result), ods);
            // group name -> its branches; every branch is also in "Default"
            var uniquegroups = new HashSet<string>();
            // Collects every group name that any configured branch lists; the HashSet drops
            // repeats.
            SeqModule.Iterate(new GroupMembershipCollector(uniquegroups), paramOSL.Branches);
            var groupdict = new Dictionary<string, Cfg.BranchInfo[]>();
            foreach (var gpname in uniquegroups)
            {
                // Each group is seeded with an empty array because GroupBranchAppender reads
                // groupdict[gpname] before appending, and it would otherwise throw
                // KeyNotFoundException.
                groupdict[gpname] = new Cfg.BranchInfo[0];
            }
            // Appends each branch to every group it lists, keeping the order of paramOSL.Branches.
            // A branch that lists the same group twice is appended twice, and
            // funGetEnergyFlowBandGroup then throws on its duplicate Dictionary.Add.
            SeqModule.Iterate(new GroupBranchMapper(groupdict), paramOSL.Branches);
            var groupBranchIds = new Dictionary<string, string[]>();
            foreach (var kvp in groupdict)
            {
                // Branch IDs in the same order as the groupdict arrays, so index i of a
                // participation result maps back to the same branch.
                groupBranchIds[kvp.Key] = kvp.Value.Select(b => b.BranchID).ToArray();
            }

            // These are the same list objects that result holds, so adding to bandresults[nBand -
            // 1] fills the result directly.
            var bandresults = new[] { result.Band1Results, result.Band2Results, result.Band3Results, result.Band4Results };
            for (var nBand = 1; nBand <= 4; nBand++)
            {
                var groupflows = new Dictionary<string, Tuple<bool, double, Dictionary<string, double>>>();
                foreach (var kvp in groupdict)
                {
                    // Each tuple is (group alarmed, source frequency, energy flow per branch ID).
                    // A group that does not alarm comes back as (false, 0.0, every flow 0).
                    groupflows[kvp.Key] = funGetEnergyFlowBandGroup(nBand, kvp.Value, ods, 0.0, t);
                }
                // one entry for each distinct source frequency of an alarming group
                var freqs = groupflows.Values.Where(g => g.Item1).Select(g => g.Item2)
                    .Where(f => SignificantEnergyFilter.Instance.Invoke(f)).Distinct().ToList();
                // For example, if groups A and B alarm at 0.5 and C alarms at 0.8, the band gets
                // rows 0.5 and 0.8, in first-seen order. Each row lists all groups.
                foreach (var freq in freqs)
                {
                    var groups = new List<GroupInfo>();
                    foreach (var kvp in groupflows)
                    {
                        // Exact double equality holds here because freq was taken from these same
                        // stored values. A group that alarmed at a different frequency falls to
                        // the else branch and is reported with isAlarm false in this row.
                        if (kvp.Value.Item1 && kvp.Value.Item2 == freq)
                        {
                            // Flows keep the dictionary's insertion order, which is the group's
                            // branch order.
                            var flows = kvp.Value.Item3.Select(f => new BranchFlow(f.Key, f.Value)).ToList();
                            groups.Add(new GroupInfo(kvp.Key, true, true, flows));
                        }
                        else
                        {
                            // Other groups are re-tested at this frequency. Their flows come back
                            // in groupBranchIds order and are paired with the IDs by index.
                            var part = funEnergyFlowBandGroupParticipating(nBand, ods, groupBranchIds[kvp.Key].Length, groupBranchIds, kvp.Key, freq, partsAmp);
                            var flows = groupBranchIds[kvp.Key].Select((b, i) => new BranchFlow(b, part.Item2[i])).ToList();
                            groups.Add(new GroupInfo(kvp.Key, part.Item1, false, flows));
                        }
                    }
                    bandresults[nBand - 1].Add(new Tuple<double, List<GroupInfo>>(freq, groups));
                }
            }
            return result;
        }

        /// <summary>
        /// Returns (index, value) of the smallest element in xv[mStart..mEnd]. Scanning down from
        /// mEnd with &lt;= lets an equal value further left take over, so ties go to the lowest
        /// index: for [3, 1, 1] over 0..2 the result is (1, 1). mEnd must be a valid index, and
        /// when mEnd &lt; mStart the loop is skipped and xv[mEnd] is returned.
        /// </summary>
        internal static Tuple<int, double> funArrayMin(double[] xv, int mStart, int mEnd)
        {
            var r = mEnd - mStart + 1;
            var c = mEnd;
            var v = xv[c];
            if (r > 1)
            {
                for (var i = mEnd - 1; i >= mStart; i--)
                {
                    if (xv[i] <= v)
                    {
                        v = xv[i];
                        c = i;
                    }
                }
            }
            return new Tuple<int, double>(c, v);
        }

        /// <summary>
        /// Mirror of funArrayMin using &gt;=. It returns the largest element of xv[mStart..mEnd]
        /// and, on ties, its lowest index: [2, 5, 5] gives (1, 5).
        /// </summary>
        internal static Tuple<int, double> funArrayMax(double[] xv, int mStart, int mEnd)
        {
            var r = mEnd - mStart + 1;
            var c = mEnd; // location of the maximum value within an array segment
            var v = xv[c]; // maximum value within an array segment
            if (r > 1)
            {
                for (var i = mEnd - 1; i >= mStart; i--)
                {
                    if (xv[i] >= v)
                    {
                        v = xv[i];
                        c = i;
                    }
                }
            }
            return new Tuple<int, double>(c, v);
        }

        /// <summary>
        /// Copies one band of a store's spectra into five parallel arrays. Frequency, magnitude and
        /// angle come from the first result, and magnitude and angle from the second result at the
        /// same bin. The length comes from the first result, so the second spectrum must be at
        /// least as long. Any nBand other than 1, 2 or 3 reads band 4.
        /// </summary>
        internal static Tuple<double[], double[], double[], double[], double[]> funSpectrumFetch(Dictionary<string, ODStore> ods, string odsIndex, int nBand)
        {
            var results = ods[odsIndex].GetResults();
            OD.ODResult res = results.Item1, nres = results.Item2;
            var num = nBand == 1 ? res.Band1Energy.Spectrum.Length :
                      nBand == 2 ? res.Band2Energy.Spectrum.Length :
                      nBand == 3 ? res.Band3Energy.Spectrum.Length : res.Band4Energy.Spectrum.Length;
            double[] aFreq = ArrayModule.ZeroCreate<double>(num);
            double[] mEnergy = ArrayModule.ZeroCreate<double>(num);
            double[] aEnergy = ArrayModule.ZeroCreate<double>(num);
            double[] mNormalizedEnergy = ArrayModule.ZeroCreate<double>(num);
            double[] aNormalizedEnergy = ArrayModule.ZeroCreate<double>(num);
            
            // Frequencies are read only from the first result, so bin m of both spectra is treated
            // as the same frequency.
            for (var m = 0; m <= num - 1; m++)
            {
                var v = 0.0;
                var u = 0.0;
                var t = 0.0;

                switch (nBand)
                {
                    case 1:
                        v = res.Band1Energy.Spectrum[m].Frequency;
                        u = res.Band1Energy.Spectrum[m].MagnitudeOfOscillationEnergy;
                        t = res.Band1Energy.Spectrum[m].AngleOfOscillationEnergy;
                        break;
                    case 2:
                        v = res.Band2Energy.Spectrum[m].Frequency;
                        u = res.Band2Energy.Spectrum[m].MagnitudeOfOscillationEnergy;
                        t = res.Band2Energy.Spectrum[m].AngleOfOscillationEnergy;
                        break;
                    case 3:
                        v = res.Band3Energy.Spectrum[m].Frequency;
                        u = res.Band3Energy.Spectrum[m].MagnitudeOfOscillationEnergy;
                        t = res.Band3Energy.Spectrum[m].AngleOfOscillationEnergy;
                        break;
                    default:
                        v = res.Band4Energy.Spectrum[m].Frequency;
                        u = res.Band4Energy.Spectrum[m].MagnitudeOfOscillationEnergy;
                        t = res.Band4Energy.Spectrum[m].AngleOfOscillationEnergy;
                        break;
                }

                var nu = 0.0;
                var nt = 0.0;

                switch (nBand)
                {
                    case 1:
                        nu = nres.Band1Energy.Spectrum[m].MagnitudeOfOscillationEnergy;
                        nt = nres.Band1Energy.Spectrum[m].AngleOfOscillationEnergy;
                        break;
                    case 2:
                        nu = nres.Band2Energy.Spectrum[m].MagnitudeOfOscillationEnergy;
                        nt = nres.Band2Energy.Spectrum[m].AngleOfOscillationEnergy;
                        break;
                    case 3:
                        nu = nres.Band3Energy.Spectrum[m].MagnitudeOfOscillationEnergy;
                        nt = nres.Band3Energy.Spectrum[m].AngleOfOscillationEnergy;
                        break;
                    default:
                        nu = nres.Band4Energy.Spectrum[m].MagnitudeOfOscillationEnergy;
                        nt = nres.Band4Energy.Spectrum[m].AngleOfOscillationEnergy;
                        break;
                }

                aFreq[m] = v;
                mEnergy[m] = u;
                aEnergy[m] = t;
                mNormalizedEnergy[m] = nu;
                aNormalizedEnergy[m] = nt;
            }
            return new Tuple<double[],double[],double[],double[],double[]>(aFreq, mEnergy, aEnergy, mNormalizedEnergy, aNormalizedEnergy);
        }

        /// <summary>
        /// Evaluates one group in one band at time t and returns (alarm, source frequency, flow per
        /// branch ID). The group alarms if any branch whose results are stamped exactly t alarms.
        /// The source is the alarming branch with the largest merit, the dominant bin of its
        /// spectrum becomes the source bin, and every branch's flow is computed at that bin. Branch
        /// IDs must be distinct and present in ods, because the dictionaries use Add and the
        /// indexer.
        /// </summary>
        internal static Tuple<bool, double, Dictionary<string, double>> funGetEnergyFlowBandGroup(int nBand, Cfg.BranchInfo[] branches, Dictionary<string, ODStore> ods, double fMin, DateTime t)
        {
            var EnergyFlow = new Dictionary<string, double>();

            var branchAlarm = new Dictionary<string, bool>();
            var oscTypes = new Dictionary<string, char>();
            var RMSs = new Dictionary<string, double>();
            var nRMSs = new Dictionary<string, double>();
            var rms = new Dictionary<string, double>();
            var InvalidPercent = new Dictionary<string, double>();
            var nInvalidPercent = new Dictionary<string, double>();
            //Step 2: To locate the source of low-frequency oscillation
            //Step 2.1: evaluate analysis result for each branch consisting of this branch group
            var groupAlarm = false;
            for (var j = 0; j < branches.Length; j++)
            {
                var branchid = branches[j].BranchID;
                var results = ods[branchid].GetResults();
                OD.ODResult res = results.Item1, nres = results.Item2;
                // A branch counts only when both of its results carry timestamp t, so stale
                // results can never raise the group alarm.
                if (res.TimeStamp.Equals(t) && nres.TimeStamp.Equals(t))
                {
                    branchAlarm.Add(branchid, ods[branchid].GetAlarm(nBand));
                }
                else
                {
                    branchAlarm.Add(branchid, false);
                }
                // Once any branch alarms, groupAlarm stays true for the rest of the loop.
                groupAlarm = groupAlarm || branchAlarm[branchid];
                // The alarm logic chooses the merit used below. MWOnly uses the raw RMS energy (M),
                // AND uses the normalized RMS energy (F), and anything else uses their product
                // (B).
                if (ods[branchid].LogicOperator == Cfg.AlarmLogicOperators.MWOnly)
                {
                    oscTypes.Add(branchid, 'M');
                }
                else if (ods[branchid].LogicOperator == Cfg.AlarmLogicOperators.AND)
                {
                    oscTypes.Add(branchid, 'F');
                }
                else
                {
                    oscTypes.Add(branchid, 'B');
                }

                // InvalidPercent is recorded for every branch, stale or not. The RMS values are
                // NaN for stale branches.
                switch (nBand)
                {
                    case 1:
                        InvalidPercent.Add(branchid, res.Band1Energy.PercentInvalidData);
                        nInvalidPercent.Add(branchid, nres.Band1Energy.PercentInvalidData);
                        if (res.TimeStamp.Equals(t) && nres.TimeStamp.Equals(t))
                        {
                            RMSs.Add(branchid, res.Band1Energy.RMSEnergy);
                            nRMSs.Add(branchid, nres.Band1Energy.RMSEnergy);
                        }
                        else
                        {
                            RMSs.Add(branchid, double.NaN);
                            nRMSs.Add(branchid, double.NaN);
                        }
                        break;
                    case 2:
                        InvalidPercent.Add(branchid, res.Band2Energy.PercentInvalidData);
                        nInvalidPercent.Add(branchid, nres.Band2Energy.PercentInvalidData);
                        if (res.TimeStamp.Equals(t) && nres.TimeStamp.Equals(t))
                        {
                            RMSs.Add(branchid, res.Band2Energy.RMSEnergy);
                            nRMSs.Add(branchid, nres.Band2Energy.RMSEnergy);
                        }
                        else
                        {
                            RMSs.Add(branchid, double.NaN);
                            nRMSs.Add(branchid, double.NaN);
                        }
                        break;
                    case 3:
                        InvalidPercent.Add(branchid, res.Band3Energy.PercentInvalidData);
                        nInvalidPercent.Add(branchid, nres.Band3Energy.PercentInvalidData);
                        if (res.TimeStamp.Equals(t) && nres.TimeStamp.Equals(t))
                        {
                            RMSs.Add(branchid, res.Band3Energy.RMSEnergy);
                            nRMSs.Add(branchid, nres.Band3Energy.RMSEnergy);
                        }
                        else
                        {
                            RMSs.Add(branchid, double.NaN);
                            nRMSs.Add(branchid, double.NaN);
                        }
                        break;
                    default:
                        InvalidPercent.Add(branchid, res.Band4Energy.PercentInvalidData);
                        nInvalidPercent.Add(branchid, nres.Band4Energy.PercentInvalidData);
                        if (res.TimeStamp.Equals(t) && nres.TimeStamp.Equals(t))
                        {
                            RMSs.Add(branchid, res.Band4Energy.RMSEnergy);
                            nRMSs.Add(branchid, nres.Band4Energy.RMSEnergy);
                        }
                        else
                        {
                            RMSs.Add(branchid, double.NaN);
                            nRMSs.Add(branchid, double.NaN);
                        }
                        break;
                }
                // Merit examples: type M with RMS 3 gives 3, and type B with RMS 3 and normalized
                // RMS 2 gives 6. Stale branches get NaN, which can never win the > comparison in
                // step 2.2.
                if (oscTypes[branchid] == 'M' && res.TimeStamp.Equals(t) && nres.TimeStamp.Equals(t))
                {
                    rms.Add(branchid, RMSs[branchid]);
                }
                else if (oscTypes[branchid] == 'F' && res.TimeStamp.Equals(t) && nres.TimeStamp.Equals(t))
                {
                    rms.Add(branchid, nRMSs[branchid]);
                }
                else if (oscTypes[branchid] == 'B' && res.TimeStamp.Equals(t) && nres.TimeStamp.Equals(t))
                {
                    rms.Add(branchid, RMSs[branchid] * nRMSs[branchid]);
                }
                else
                {
                    rms.Add(branchid, double.NaN);
                }
            }
            //Step 2.2: locate the source of low-frequency oscillation
            string sourceBranch = " ";
            // rmsMax stays 0 when nothing alarms. In the alarm case it restarts at -1, so any
            // non-negative merit of an alarming branch wins.
            var rmsMax = 0.0;
            if (groupAlarm) //To locate the source of low-frequency oscillation, construct a merit B; the source is the branch where the oscillation origins
            {
                rmsMax = -1.0;
                for (var i = 0; i < branches.Length; i++)
                {
                    var branchid = branches[i].BranchID;
                    if (branchAlarm[branchid])
                    {
                        // Strict > keeps the first branch, in group order, among equal merits.
                        if (rms[branchid] > rmsMax)
                        {
                            sourceBranch = branchid;
                            rmsMax = rms[branchid];
                        }
                    }
                }
            }

            var sourceFreq = 0.0;
            var sourceBin = -1;
            if (groupAlarm)
            {
                // The source branch's spectrum chooses the bin. All five arrays share its length,
                // so magspec.Length bounds every scan.
                var spectrum = funSpectrumFetch(ods, sourceBranch, nBand);
                var freqspec = spectrum.Item1;
                var magspec = spectrum.Item2;
                double[] productspec;
                int freqat;
                // The dominant bin follows the merit type: B uses the bin-wise product of both
                // magnitude spectra, F the second spectrum, and M the first. For example,
                // magnitudes [1, 4, 2] and [3, 1, 2] give products [3, 4, 4], and funArrayMax
                // picks bin 1 on the tie.
                switch (oscTypes[sourceBranch]) //evaluate dominant frequency in the source branch from selected energy type
                {
                    case 'B':
                        productspec = ArrayModule.ZeroCreate<double>(magspec.Length);
                        for (var mb = 0; mb < magspec.Length; mb++)
                        {
                            productspec[mb] = magspec[mb] * spectrum.Item4[mb];
                        }
                        var tupleValuePair = funArrayMax(productspec, 0, magspec.Length - 1);
                        freqat = tupleValuePair.Item1;
                        sourceBin = freqat;
                        sourceFreq = freqspec[freqat];
                        break;
                    case 'F':
                        tupleValuePair = funArrayMax(spectrum.Item4, 0, magspec.Length - 1);
                        freqat = tupleValuePair.Item1;
                        sourceBin = freqat;
                        sourceFreq = freqspec[freqat];
                        break;

                    default:
                        tupleValuePair = funArrayMax(magspec, 0, magspec.Length - 1);
                        freqat = tupleValuePair.Item1;
                        sourceBin = freqat;
                        sourceFreq = freqspec[freqat];
                        break;
                }
            }
            // When the group has not alarmed, this holds frequency 0 and bin -1. The bin is never
            // used in that case, because step 2.3 is skipped.
            //Step 2.3: To calculate energy flow through each branch consisting of this branch group
            for (var i = 0; i < branches.Length; i++)
            {
                // sourceBranch is reused here as the loop's branch ID. The source has already been
                // reduced to sourceBin and sourceFreq.
                sourceBranch = branches[i].BranchID;
                if (groupAlarm)
                {
                    // The source bin is indexed in every branch's spectra, so each branch needs at
                    // least sourceBin + 1 bins at the same frequencies as the source branch.
                    var results_pf = ods[sourceBranch].GetResults();
                    OD.ODResult res1 = results_pf.Item1, nres1 = results_pf.Item2;
                    double magnAmp;
                    switch (nBand)
                    {
                        case 1:
                            magnAmp = res1.Band1Energy.Spectrum[sourceBin].MagnitudeOfOscillationEnergy * nres1.Band1Energy.Spectrum[sourceBin].MagnitudeOfOscillationEnergy;
                            break;
                        case 2:
                            magnAmp = res1.Band2Energy.Spectrum[sourceBin].MagnitudeOfOscillationEnergy * nres1.Band2Energy.Spectrum[sourceBin].MagnitudeOfOscillationEnergy;
                            break;
                        case 3:
                            magnAmp = res1.Band3Energy.Spectrum[sourceBin].MagnitudeOfOscillationEnergy * nres1.Band3Energy.Spectrum[sourceBin].MagnitudeOfOscillationEnergy;
                            break;
                        default:
                            magnAmp = res1.Band4Energy.Spectrum[sourceBin].MagnitudeOfOscillationEnergy * nres1.Band4Energy.Spectrum[sourceBin].MagnitudeOfOscillationEnergy;
                            break;
                    }
                    double cosAng;
                    switch (nBand)
                    {
                        case 1:
                            cosAng = Math.Cos(nres1.Band1Energy.Spectrum[sourceBin].AngleOfOscillationEnergy - res1.Band1Energy.Spectrum[sourceBin].AngleOfOscillationEnergy);
                            break;
                        case 2:
                            cosAng = Math.Cos(nres1.Band2Energy.Spectrum[sourceBin].AngleOfOscillationEnergy - res1.Band2Energy.Spectrum[sourceBin].AngleOfOscillationEnergy);
                            break;
                        case 3:
                            cosAng = Math.Cos(nres1.Band3Energy.Spectrum[sourceBin].AngleOfOscillationEnergy - res1.Band3Energy.Spectrum[sourceBin].AngleOfOscillationEnergy);
                            break;
                        default:
                            cosAng = Math.Cos(nres1.Band4Energy.Spectrum[sourceBin].AngleOfOscillationEnergy - res1.Band4Energy.Spectrum[sourceBin].AngleOfOscillationEnergy);
                            break;
                    }
                    // Flow = 0.1 × first magnitude × second magnitude × cos(second angle − first
                    // angle) at the source bin. With magnitudes 2 and 3 and an angle difference of
                    // 0 the flow is 0.6; with a difference of π it is −0.6, so the sign follows
                    // the relative phase.
                    EnergyFlow.Add(sourceBranch, 0.1 * magnAmp * cosAng);
                }
                else
                {
                    // Without a group alarm every branch still gets an entry, set to 0.
                    EnergyFlow.Add(sourceBranch, 0.0);
                }
            }
            return new Tuple<bool, double, Dictionary<string, double>>(groupAlarm, sourceFreq, EnergyFlow);
        }

        /// <summary>
        /// Finds each branch's bin nearest to alarmFreq and decides whether the group participates
        /// at that frequency. It returns the participation flag and one energy-flow value per
        /// branch, in groupBranchIds[groupName] order. groupBranchIds[groupName] must hold at least nBranches IDs.
        /// </summary>
        internal static Tuple<bool, double[]> funEnergyFlowBandGroupParticipating(int nBand, Dictionary<string, ODStore> ods, int nBranches,
            Dictionary<string, string[]> groupBranchIds, string groupName, double alarmFreq, double partsAmp)
        {
            // participating latches to true at the first branch that passes the test. Later
            // branches skip the test but still compute their flows.
            var participating = false;
            var flows = ArrayModule.ZeroCreate<double>(nBranches);
            for (var i = 0; i < nBranches; i++)
            {
                var spectrum = funSpectrumFetch(ods, groupBranchIds[groupName][i], nBand);
                //Step 1: To find the freq with lowest frequency variation; index is the index of the freq in its spectrum.
                var aFreq = spectrum.Item1;
                var aEnergy = spectrum.Item3;
                var mEnergy = spectrum.Item2;
                var plnaEnergy = spectrum.Item5;
                var plnmEnergy = spectrum.Item4;
                var spectrumLength = aFreq.Length;
                var df = ArrayModule.ZeroCreate<double>(spectrumLength);
                for (var k = 0; k < spectrumLength; k++)
                {
                    df[k] = Math.Abs(aFreq[k] - alarmFreq);
                }
                // Index of the bin nearest alarmFreq, with ties going to the lowest bin. For bins
                // [1, 2, 3] and alarmFreq 2.5, bins 1 and 2 tie at distance 0.5 and bin 1 is
                // chosen.
                var index = funArrayMin(df, 0, spectrumLength - 1).Item1;
                //Step 2: To identify participating branches. 
                if (!participating)
                {
                    // The background mean excludes the peak bin and its neighbours. At either end
                    // two bins are removed (divisor length − 2); inside, three are removed
                    // (divisor length − 3). For example, 10 bins sum to 30 and index is 4, with
                    // bins 3–5 summing to 18. The mean is then 12 / 7 ≈ 1.71, so a peak of 10
                    // gives a ratio of about 5.8, above partsAmp 4.
                    var mMean = 0.0;
                    if (index == 0)
                    {
                        mMean = (mEnergy.Sum() - mEnergy[0] - mEnergy[1]) / (spectrumLength - 2);
                    }
                    else if (index == spectrumLength - 1)
                    {
                        //freq at the end of aFreq
                        mMean = (mEnergy.Sum() - mEnergy[spectrumLength - 2] - mEnergy[spectrumLength - 1]) / (spectrumLength - 2);
                    }
                    else
                    {
                        //freq inside aFreq
                        mMean = (mEnergy.Sum() - mEnergy[index - 1] - mEnergy[index] - mEnergy[index + 1]) / (spectrumLength - 3);
                    }

                    // The same background mean is computed for the second magnitude spectrum. Both
                    // divisors need the spectrum to have more bins than are excluded; with exactly
                    // that many the divisor is zero.
                    var plnmMean = 0.0;
                    if (index == 0)
                    {
                        plnmMean = (plnmEnergy.Sum() - plnmEnergy[0] - plnmEnergy[1]) / (spectrumLength - 2);
                    }
                    else if (index == spectrumLength - 1)
                    {
                        plnmMean = (plnmEnergy.Sum() - plnmEnergy[spectrumLength - 2] - plnmEnergy[spectrumLength - 1]) / (spectrumLength - 2);
                    }
                    else
                    {
                        plnmMean = (plnmEnergy.Sum() - plnmEnergy[index - 1] - plnmEnergy[index] - plnmEnergy[index + 1]) / (spectrumLength - 3);
                    }

                    // Either spectrum is enough. The branch, and so the group, participates when
                    // its peak exceeds partsAmp times that spectrum's own background mean.
                    if ((mEnergy[index] / mMean > partsAmp || plnmEnergy[index] / plnmMean > partsAmp)) //determine the branch is participating or not
                    {
                        participating = true;
                    }
                }
                //Step 3: to calculate spectrum of energy flow out of branches
                flows[i] = 0.1 *
                mEnergy[index] * plnmEnergy[index]
                    * Math.Cos(plnaEnergy[index] -
                    aEnergy[index]);
            }
            // A group that does not participate reports zero flow on every branch, like a
            // non-alarming group in funGetEnergyFlowBandGroup.
            if (!participating)
            {
                for (var i = 0; i < nBranches; i++)
                {
                    flows[i] = 0.0;
                }
            }

            return new Tuple<bool, double[]>(participating, flows);
        }

        /// <summary>
        /// Calls GetResults on every store and discards the values, so only its effect inside
        /// ODStore matters here.
        /// </summary>
        internal static void oslAlgorithmLoad(Dictionary<string, ODStore> ods)
        {
            SeqModule.Iterate(ResultPrefetcher.Instance, ods);
        }

        /// <summary>
        /// Callback for oslAlgorithmLoad. It holds no state, so one shared instance serves every
        /// call, and returning null gives F#'s unit value.
        /// </summary>
        [Serializable]
        internal sealed class ResultPrefetcher : FSharpFunc<KeyValuePair<string, ODStore>, Unit>
        {
            internal static readonly ResultPrefetcher Instance = new ResultPrefetcher();

            internal ResultPrefetcher()
            {
            }

            public override Unit Invoke(KeyValuePair<string, ODStore> kvp)
            {
                kvp.Value.GetResults();
                return null;
            }
        }

        /// <summary>
        /// Callback for oslAlgorithmCompute that fills result.OscillationDetectors. Keys come from
        /// the ods dictionary, so Add never meets a duplicate within one pass.
        /// </summary>
        [Serializable]
        internal sealed class BranchDetectorBuilder : FSharpFunc<KeyValuePair<string, ODStore>, Unit>
        {
            public OSLResult result;

            internal BranchDetectorBuilder(OSLResult result)
            {
                this.result = result;
            }

            public override Unit Invoke(KeyValuePair<string, ODStore> kvp)
            {
                var results = kvp.Value.GetResults();
                var detector = new BranchOscillationDetector(kvp.Key, results.Item1, results.Item2);
                result.OscillationDetectors.Add(kvp.Key, detector);
                return null;
            }
        }

        /// <summary>
        /// Inner callback of GroupMembershipCollector. It adds one group name to the shared set,
        /// where repeats are ignored.
        /// </summary>
        [Serializable]
        internal sealed class GroupNameCollector : FSharpFunc<string, Unit>
        {
            public HashSet<string> uniquegroups;

            internal GroupNameCollector(HashSet<string> uniquegroups)
            {
                this.uniquegroups = uniquegroups;
            }

            public override Unit Invoke(string gpname)
            {
                uniquegroups.Add(gpname);
                return null;
            }
        }

        /// <summary>
        /// Outer callback over the configured branches. It runs a GroupNameCollector over each
        /// group name the branch lists.
        /// </summary>
        [Serializable]
        internal sealed class GroupMembershipCollector : FSharpFunc<Cfg.BranchInfo, Unit>
        {
            public HashSet<string> uniquegroups;

            internal GroupMembershipCollector(HashSet<string> uniquegroups)
            {
                this.uniquegroups = uniquegroups;
            }

            public override Unit Invoke(Cfg.BranchInfo b)
            {
                SeqModule.Iterate(new GroupNameCollector(uniquegroups), b.GroupMembership);
                return null;
            }
        }

        /// <summary>
        /// Inner callback of GroupBranchMapper. It replaces groupdict[gpname] with a new array that
        /// has Branch appended, so the key must already exist.
        /// </summary>
        [Serializable]
        internal sealed class GroupBranchAppender : FSharpFunc<string, Unit>
        {
            public Dictionary<string, Cfg.BranchInfo[]> groupdict;
            public Cfg.BranchInfo Branch;

            internal GroupBranchAppender(Dictionary<string, Cfg.BranchInfo[]> groupdict, Cfg.BranchInfo branch)
            {
                this.groupdict = groupdict;
                this.Branch = branch;
            }

            public override Unit Invoke(string gpname)
            {
                groupdict[gpname] = ArrayModule.Append(groupdict[gpname], new Cfg.BranchInfo[] { Branch });
                return null;
            }
        }

        /// <summary>
        /// Outer callback that runs a GroupBranchAppender over each group the branch lists, sharing
        /// one groupdict.
        /// </summary>
        [Serializable]
        internal sealed class GroupBranchMapper : FSharpFunc<Cfg.BranchInfo, Unit>
        {
            public Dictionary<string, Cfg.BranchInfo[]> groupdict;

            internal GroupBranchMapper(Dictionary<string, Cfg.BranchInfo[]> groupdict)
            {
                this.groupdict = groupdict;
            }

            public override Unit Invoke(Cfg.BranchInfo b)
            {
                SeqModule.Iterate(new GroupBranchAppender(groupdict, b), b.GroupMembership);
                return null;
            }
        }

        /// <summary>
        /// Predicate on source frequencies: only values above 9.9e-6 become band rows. An alarming
        /// group whose source frequency is at or below that produces no row of its own.
        /// </summary>
        [Serializable]
        internal sealed class SignificantEnergyFilter : FSharpFunc<double, bool>
        {
            internal static readonly SignificantEnergyFilter Instance = new SignificantEnergyFilter();

            internal SignificantEnergyFilter()
            {
            }

            public override bool Invoke(double el)
            {
                return el > 0.99 * 1e-05;
            }
        }
    }

    /// <summary>
    /// Represents the result of evaluating an "oscillation source location" data model at a given point in time.
    /// </summary>
    [Serializable]
    public class OSLResult : Result
    {
        /// <summary>
        /// For each band there is one entry per distinct source frequency, holding that frequency
        /// and one GroupInfo for every configured group.
        /// </summary>
        internal List<Tuple<double, List<GroupInfo>>> Band1Results;
        internal List<Tuple<double, List<GroupInfo>>> Band2Results;
        internal List<Tuple<double, List<GroupInfo>>> Band3Results;
        internal List<Tuple<double, List<GroupInfo>>> Band4Results;
        /// <summary>
        /// Keyed by ODStore key. It holds both detector results of each branch at evaluation time.
        /// </summary>
        internal Dictionary<string, BranchOscillationDetector> OscillationDetectors;

        public OSLResult(string name, DateTime t)
            : base(name, t)
        {
            this.Band1Results = new List<Tuple<double, List<GroupInfo>>>();
            this.Band2Results = new List<Tuple<double, List<GroupInfo>>>();
            this.Band3Results = new List<Tuple<double, List<GroupInfo>>>();
            this.Band4Results = new List<Tuple<double, List<GroupInfo>>>();
            this.OscillationDetectors = new Dictionary<string, BranchOscillationDetector>();
        }
    }

    /// <summary>
    /// One group at one source frequency: whether it takes part, whether it alarms, and the energy
    /// flow through each of its branches.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.ObjectType)]
    public class GroupInfo
    {
        internal string groupName;
        internal bool isParticipant;
        /// <summary>
        /// isAlarm is true only in the row for the group's own source frequency, and isParticipant
        /// is then also true.
        /// </summary>
        internal bool isAlarm;
        internal List<BranchFlow> branchFlows;

        public GroupInfo(string groupName, bool isParticipant, bool isAlarm, List<BranchFlow> branchFlows)
        {
            this.groupName = groupName;
            this.isParticipant = isParticipant;
            this.isAlarm = isAlarm;
            this.branchFlows = branchFlows;
        }

        public string GroupName { get { return this.groupName; } }
        public bool IsParticipant { get { return this.isParticipant; } }
        public bool IsAlarm { get { return this.isAlarm; } }
        public List<BranchFlow> BranchFlows { get { return this.branchFlows; } }
    }

    [Serializable]
    [CompilationMapping(SourceConstructFlags.ObjectType)]
    public class BranchFlow
    {
        internal string branchID;
        /// <summary>
        /// The sign follows the cosine of the angle difference in the flow formula, so it can be
        /// negative.
        /// </summary>
        internal double energyFlow;

        public BranchFlow(string branchID, double energyFlow)
        {
            this.branchID = branchID;
            this.energyFlow = energyFlow;
        }

        public string BranchID { get { return this.branchID; } }
        public double EnergyFlow { get { return this.energyFlow; } }
    }

    /// <summary>
    /// The detector results of one branch: MW (MWOD) and angle derivative (FOD).
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.ObjectType)]
    public class BranchOscillationDetector
    {
        internal string branchID;
        /// <summary>
        /// mwod and fod are Item1 and Item2 of ODStore.GetResults, as passed by
        /// BranchDetectorBuilder.
        /// </summary>
        internal OD.ODResult mwod;
        internal OD.ODResult fod;

        public BranchOscillationDetector(string branchID, OD.ODResult mwod, OD.ODResult fod)
        {
            this.branchID = branchID;
            this.mwod = mwod;
            this.fod = fod;
        }

        public string BranchID { get { return this.branchID; } }
        public OD.ODResult MWOD { get { return this.mwod; } }
        public OD.ODResult FOD { get { return this.fod; } }
    }
}
