/*
 * Turns the sending-end and receiving-end oscillation results of every line into per-band energy
 * flows. efAlgorithmCompute seeds each line with NaN flows in all four bands, then calls
 * funGetEnergyFlow once per band and swaps that band's flow into each line's record along with the
 * band's dominant frequency. funGetEnergyFlow makes three passes over the same stores: it decides
 * which lines alarm and how strong each is, picks the strongest alarmed line and its strongest
 * spectrum bin, then evaluates every alarmed line at that bin. Every working dictionary is keyed
 * by the store keys, so the passes agree on names.
 */
using System;
using System.Collections.Generic;
using Telsavik.MAS.OscillationDetector;
using Telsavik.MAS.Configuration;

namespace Telsavik.MAS.EnergyFlowMeter
{
	//
	// internal functions
	//
	internal static class Implementation
	{
		/// <summary>
		/// Returns the dominant frequency of band nBand (NaN when no line alarms) and one
		/// EnergyFlowInBand per store key. nBand 1 to 3 select those bands; any other value falls
		/// through to band 4 in every switch.
		/// </summary>
		internal static Tuple<double, Dictionary<string, EnergyFlowInBand>> funGetEnergyFlow(int nBand, Dictionary<string, ODStore> ods, DateTime t)
		{
			// Alarm and Energyflow form the result; the other dictionaries are working tables
			// keyed by store key, each filled once per key during the first pass.
			var Alarm = new Dictionary<string, bool>(); // retVal
			var BranchType = new Dictionary<string, char>();
			var Energy_S = new Dictionary<string, double>();
			var Energy_R = new Dictionary<string, double>();
			var BranchMagnitude = new Dictionary<string, double>();
			var InvalidData_S = new Dictionary<string, double>();
			var InvalidData_R = new Dictionary<string, double>();
			var Energyflow = new Dictionary<string, EnergyFlowInBand>(); // retVal
			bool isAlarm = false;
			foreach (string i in ods.Keys)
			{
				var result = ods[i].GetResults();
				ODResult res_S = result.Item1;
				ODResult res_R = result.Item2;
				// A line may alarm only when both ends carry results stamped exactly at t; a stale
				// end forces false without calling GetAlarm.
				if (res_S.TimeStamp == t && res_R.TimeStamp == t)
					Alarm.Add(i, ods[i].GetAlarm(nBand));
				else
					Alarm.Add(i, false);
				// Sticky OR: once any line alarms, isAlarm stays true for the rest of the loop.
				isAlarm = isAlarm ? true : Alarm[i];
				// MWOnly reads the MW end, ADOnly the angle-derivative end, and any other operator
				// multiplies both ends.
				if (ods[i].LogicOperator == AlarmLogicOperators.MWOnly)
					BranchType.Add(i, 'M');
				else if (ods[i].LogicOperator == AlarmLogicOperators.ADOnly)
					BranchType.Add(i, 'F');
				else
					BranchType.Add(i, 'B');
				switch (nBand)
				{
					case 1:
						InvalidData_S.Add(i, res_S.Band1Energy.PercentInvalidData);
						InvalidData_R.Add(i, res_R.Band1Energy.PercentInvalidData);
						// Stale results store NaN here; the magnitude step repeats the same
						// timestamp test instead of relying on these NaN values.
						if (res_S.TimeStamp == t && res_R.TimeStamp == t)
						{
							Energy_S.Add(i, res_S.Band1Energy.RMSEnergy);
							Energy_R.Add(i, res_R.Band1Energy.RMSEnergy);
						}
						else
						{
							Energy_S.Add(i, Double.NaN);
							Energy_R.Add(i, Double.NaN);
						}
						break;
					case 2:
						InvalidData_S.Add(i, res_S.Band2Energy.PercentInvalidData);
						InvalidData_R.Add(i, res_R.Band2Energy.PercentInvalidData);
						if (res_S.TimeStamp == t && res_R.TimeStamp == t)
						{
							Energy_S.Add(i, res_S.Band2Energy.RMSEnergy);
							Energy_R.Add(i, res_R.Band2Energy.RMSEnergy);
						}
						else
						{
							Energy_S.Add(i, Double.NaN);
							Energy_R.Add(i, Double.NaN);
						}
						break;
					case 3:
						InvalidData_S.Add(i, res_S.Band3Energy.PercentInvalidData);
						InvalidData_R.Add(i, res_R.Band3Energy.PercentInvalidData);
						if (res_S.TimeStamp == t && res_R.TimeStamp == t)
						{
							Energy_S.Add(i, res_S.Band3Energy.RMSEnergy);
							Energy_R.Add(i, res_R.Band3Energy.RMSEnergy);
						}
						else
						{
							Energy_S.Add(i, Double.NaN);
							Energy_R.Add(i, Double.NaN);
						}
						break;
					default:
						InvalidData_S.Add(i, res_S.Band4Energy.PercentInvalidData);
						InvalidData_R.Add(i, res_R.Band4Energy.PercentInvalidData);
						if (res_S.TimeStamp == t && res_R.TimeStamp == t)
						{
							Energy_S.Add(i, res_S.Band4Energy.RMSEnergy);
							Energy_R.Add(i, res_R.Band4Energy.RMSEnergy);
						}
						else
						{
							Energy_S.Add(i, Double.NaN);
							Energy_R.Add(i, Double.NaN);
						}
						break;
				}
				// Compute Magnitude
				if (BranchType[i] == 'M' && res_S.TimeStamp == t && res_R.TimeStamp == t)
					BranchMagnitude.Add(i, Energy_S[i]);
				else if (BranchType[i] == 'F' && res_S.TimeStamp == t && res_R.TimeStamp == t)
					BranchMagnitude.Add(i, Energy_R[i]);
				else if (BranchType[i] == 'B' && res_S.TimeStamp == t && res_R.TimeStamp == t)
					BranchMagnitude.Add(i, Energy_S[i] * Energy_R[i]);
				else
					BranchMagnitude.Add(i, Double.NaN);
			}
			// Find the alarmed branch with the largest magnitude
			string BranchName = " ";
			// Starting at -1.0 lets any non-negative magnitude win, while NaN magnitudes never do
			// because every comparison with NaN is false. Example: alarmed A at 2.0 and B at 5.0
			// select B, and a later line equal to 5.0 does not replace it because the test is
			// strict.
			double largestMagnitude = -1.0;
			if (isAlarm)
			{
				foreach (string i in ods.Keys)
				{
					if (Alarm[i])
					{
						if (BranchMagnitude[i] > largestMagnitude)
						{
							BranchName = i;
							largestMagnitude = BranchMagnitude[i];
						}
					}
				}
			}
			// Compute dominant oscillation frequency and index
			double dominantOscillationFrequency = Double.NaN;
			int dominantIndex = -1;

			if (isAlarm)
			{
				double largestEnergy = -1.0;
				var result = ods[BranchName].GetResults();
				ODResult res_S = result.Item1;
				ODResult res_R = result.Item2;
				int numofspectrum;
				switch (nBand)
				{
					case 1: numofspectrum = res_S.Band1Energy.Spectrum.Length; break;
					case 2: numofspectrum = res_S.Band2Energy.Spectrum.Length; break;
					case 3: numofspectrum = res_S.Band3Energy.Spectrum.Length; break;
					default: numofspectrum = res_S.Band4Energy.Spectrum.Length; break;
				}
				// The bin count comes from the sending-end spectrum of the band, and the
				// receiving-end spectrum is indexed over the same range for 'F' and 'B' lines.
				int nump = numofspectrum - 1;
				for (int i = 0; i <= nump; i++)
				{
					double totalEnergy = 0.0;
					double binFrequency = 0.0;
					// Bin strength follows the same end choice as the branch magnitude: S for 'M',
					// R for 'F', and the product of both for any other type, whose frequency is
					// read from S.
					switch (BranchType[BranchName])
					{
						case 'M':
							switch (nBand)
							{
								case 1:
									totalEnergy = res_S.Band1Energy.Spectrum[i].MagnitudeOfOscillationEnergy;
									binFrequency = res_S.Band1Energy.Spectrum[i].Frequency;
									break;
								case 2:
									totalEnergy = res_S.Band2Energy.Spectrum[i].MagnitudeOfOscillationEnergy;
									binFrequency = res_S.Band2Energy.Spectrum[i].Frequency;
									break;
								case 3:
									totalEnergy = res_S.Band3Energy.Spectrum[i].MagnitudeOfOscillationEnergy;
									binFrequency = res_S.Band3Energy.Spectrum[i].Frequency;
									break;
								default:
									totalEnergy = res_S.Band4Energy.Spectrum[i].MagnitudeOfOscillationEnergy;
									binFrequency = res_S.Band4Energy.Spectrum[i].Frequency;
									break;
							}
							break;
						case 'F':
							switch (nBand)
							{
								case 1:
									totalEnergy = res_R.Band1Energy.Spectrum[i].MagnitudeOfOscillationEnergy;
									binFrequency = res_R.Band1Energy.Spectrum[i].Frequency;
									break;
								case 2:
									totalEnergy = res_R.Band2Energy.Spectrum[i].MagnitudeOfOscillationEnergy;
									binFrequency = res_R.Band2Energy.Spectrum[i].Frequency;
									break;
								case 3:
									totalEnergy = res_R.Band3Energy.Spectrum[i].MagnitudeOfOscillationEnergy;
									binFrequency = res_R.Band3Energy.Spectrum[i].Frequency;
									break;
								default:
									totalEnergy = res_R.Band4Energy.Spectrum[i].MagnitudeOfOscillationEnergy;
									binFrequency = res_R.Band4Energy.Spectrum[i].Frequency;
									break;
							}
							break;
						default:
							switch (nBand)
							{
								case 1:
									totalEnergy = res_S.Band1Energy.Spectrum[i].MagnitudeOfOscillationEnergy * res_R.Band1Energy.Spectrum[i].MagnitudeOfOscillationEnergy;
									binFrequency = res_S.Band1Energy.Spectrum[i].Frequency;
									break;
								case 2:
									totalEnergy = res_S.Band2Energy.Spectrum[i].MagnitudeOfOscillationEnergy * res_R.Band2Energy.Spectrum[i].MagnitudeOfOscillationEnergy;
									binFrequency = res_S.Band2Energy.Spectrum[i].Frequency;
									break;
								case 3:
									totalEnergy = res_S.Band3Energy.Spectrum[i].MagnitudeOfOscillationEnergy * res_R.Band3Energy.Spectrum[i].MagnitudeOfOscillationEnergy;
									binFrequency = res_S.Band3Energy.Spectrum[i].Frequency;
									break;
								default:
									totalEnergy = res_S.Band4Energy.Spectrum[i].MagnitudeOfOscillationEnergy * res_R.Band4Energy.Spectrum[i].MagnitudeOfOscillationEnergy;
									binFrequency = res_S.Band4Energy.Spectrum[i].Frequency;
									break;
							}
							break;
					}
					// Strict comparison keeps the lowest index among equal peaks. Example:
					// strengths 0.4, 0.9, 0.9 give dominantIndex 1 and that bin's frequency.
					if (totalEnergy > largestEnergy)
					{
						largestEnergy = totalEnergy;
						dominantOscillationFrequency = binFrequency;
						dominantIndex = i;
					}
				}
			}

			// AtBranch - Energyflow
			// The bin index found on the strongest line is applied to every alarmed line. Every
			// alarmed spectrum must therefore reach this index, and with no alarm it stays -1,
			// which the loop below never reaches.

			// compute: Energy flow of each branch
			double magnitudeProduct = 0.0;
			double angleCosine = 0.0;
			double energyflow = 0.0;
			// Iterates the same keys as the first pass, so Alarm[i] exists for every line here.
			foreach (string i in ods.Keys)
			{
				var result = ods[i].GetResults();
				ODResult res_S = result.Item1;
				ODResult res_R = result.Item2;
				if (Alarm[i])
				{
					if (nBand == 1)
					{
						// Every alarmed line uses both ends here, whatever its branch type.
						magnitudeProduct = res_S.Band1Energy.Spectrum[dominantIndex].MagnitudeOfOscillationEnergy * res_R.Band1Energy.Spectrum[dominantIndex].MagnitudeOfOscillationEnergy;
						angleCosine = Math.Cos(res_R.Band1Energy.Spectrum[dominantIndex].AngleOfOscillationEnergy - res_S.Band1Energy.Spectrum[dominantIndex].AngleOfOscillationEnergy);
					}
					else if (nBand == 2)
					{
						magnitudeProduct = res_S.Band2Energy.Spectrum[dominantIndex].MagnitudeOfOscillationEnergy * res_R.Band2Energy.Spectrum[dominantIndex].MagnitudeOfOscillationEnergy;
						angleCosine = Math.Cos(res_R.Band2Energy.Spectrum[dominantIndex].AngleOfOscillationEnergy - res_S.Band2Energy.Spectrum[dominantIndex].AngleOfOscillationEnergy);
					}
					else if (nBand == 3)
					{
						magnitudeProduct = res_S.Band3Energy.Spectrum[dominantIndex].MagnitudeOfOscillationEnergy * res_R.Band3Energy.Spectrum[dominantIndex].MagnitudeOfOscillationEnergy;
						angleCosine = Math.Cos(res_R.Band3Energy.Spectrum[dominantIndex].AngleOfOscillationEnergy - res_S.Band3Energy.Spectrum[dominantIndex].AngleOfOscillationEnergy);
					}
					else
					{
						magnitudeProduct = res_S.Band4Energy.Spectrum[dominantIndex].MagnitudeOfOscillationEnergy * res_R.Band4Energy.Spectrum[dominantIndex].MagnitudeOfOscillationEnergy;
						angleCosine = Math.Cos(res_R.Band4Energy.Spectrum[dominantIndex].AngleOfOscillationEnergy - res_S.Band4Energy.Spectrum[dominantIndex].AngleOfOscillationEnergy);
					}
					// Flow is 0.1 times the product of the end magnitudes times the cosine of R's
					// angle minus S's angle. Example: magnitudes 2 and 3 with equal angles give
					// 0.6, and angles differing by pi give -0.6, so the sign follows the phase
					// relation between the ends.
					energyflow = 0.1 * magnitudeProduct * angleCosine;
				}
				else
				{
					// Non-alarmed lines still get an entry, with NaN flow and the alarm flag
					// false.
					energyflow = Double.NaN;
				}
				Energyflow.Add(i, new EnergyFlowInBand(i, energyflow, Alarm[i]));
			}
			return new Tuple<double, Dictionary<string, EnergyFlowInBand>>(dominantOscillationFrequency, Energyflow);
		}

		/// <summary>
		/// Calls GetResults on every store and discards what each call returns, so any effect comes
		/// from that call alone.
		/// </summary>
		internal static void efAlgorithmLoad(Dictionary<string, ODStore> ods)
		{
			foreach (var kvp in ods)
			{
				kvp.Value.GetResults();
			}
		}

		// computes EFResult
		internal static Result efAlgorithmCompute<T>(string name, T lineinfo, Dictionary<string, ODStore> ods, DateTime t)
		{
			var result = new EFResult(name, t);
			// initialize lines
			foreach (var kvp in ods)
			{
				string lineData = kvp.Key;
				// Each line keeps the sending and receiving results read here, and the band passes
				// below copy them unchanged into every rebuilt record.
				var results = kvp.Value.GetResults();
				ODResult s = results.Item1;
				ODResult r = results.Item2;
				// NaN flow
				var lineflow = new EnergyFlowsOnLine(lineData, s, r,
													new EnergyFlowInBand(lineData, Double.NaN, false),
													new EnergyFlowInBand(lineData, Double.NaN, false),
													new EnergyFlowInBand(lineData, Double.NaN, false),
													new EnergyFlowInBand(lineData, Double.NaN, false));
				result.lines.Add(kvp.Key, lineflow);
			}
			// Bands run in order 1 to 4, and each pass calls GetResults on every store again
			// instead of reusing the results read above.
			for (int nBand = 1; nBand <= 4; nBand++)
			{
				var tup = funGetEnergyFlow(nBand, ods, t);
				double frequency = tup.Item1;
				var flows = tup.Item2;
				if (nBand == 1)
				{
					result.b1f = frequency;
					foreach (var kvp in flows)
					{
						// The flows dictionary has the same keys as ods, so this lookup finds the
						// entry seeded above. The record is rebuilt with only band 1 replaced, and
						// the other three bands are copied from the current entry.
						var line = result.lines[kvp.Key];
						result.lines[kvp.Key] = new EnergyFlowsOnLine(line.LineData,
																	line.Signal_S,
																	line.Signal_R,
																	kvp.Value,
																	line.Band2Flow,
																	line.Band3Flow,
																	line.Band4Flow);
					}
				}
				else if (nBand == 2)
				{
					result.b2f = frequency;
					foreach (var kvp in flows)
					{
						// Same rebuild for band 2, keeping bands 1, 3 and 4 from the current
						// entry.
						var line = result.lines[kvp.Key];
						result.lines[kvp.Key] = new EnergyFlowsOnLine(line.LineData,
																	line.Signal_S,
																	line.Signal_R,
																	line.Band1Flow,
																	kvp.Value,
																	line.Band3Flow,
																	line.Band4Flow);
					}
				}
				else if (nBand == 3)
				{
					result.b3f = frequency;
					foreach (var kvp in flows)
					{
						var line = result.lines[kvp.Key];
						result.lines[kvp.Key] = new EnergyFlowsOnLine(line.LineData,
																	line.Signal_S,
																	line.Signal_R,
																	line.Band1Flow,
																	line.Band2Flow,
																	kvp.Value,
																	line.Band4Flow);
					}
				}
				else
				{
					// The else branch serves nBand 4, the last value the loop produces.
					result.b4f = frequency;
					foreach (var kvp in flows)
					{
						var line = result.lines[kvp.Key];
						result.lines[kvp.Key] = new EnergyFlowsOnLine(line.LineData,
																	line.Signal_S,
																	line.Signal_R,
																	line.Band1Flow,
																	line.Band2Flow,
																	line.Band3Flow,
																	kvp.Value);
					}
				}
			}
			// The frequency of any band with no alarm stays NaN, as returned by funGetEnergyFlow.
			return result;
		}
	}
}
