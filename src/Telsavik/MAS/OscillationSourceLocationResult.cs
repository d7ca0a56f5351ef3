/*
 * Wraps a raw oscillation source location result and reshapes its contents into public nested
 * types on request. The constructor passes the analytic name and timestamp to the base result,
 * copies the validity flags and keeps the raw object. Each getter builds new collections from it
 * on every call. The band-numbered methods pick one of four raw per-band lists of frequencies
 * paired with group data. GetOscillationFreqs lists participating groups per frequency, and
 * GetOscillationEnergyFlows looks up one frequency and group and reports per-branch energy flows,
 * checking each branch against its detector results.
 */
using Telsavik.MAS.OscillationSourceLocation;

namespace Telsavik.MAS
{
	using System;
	using System.Collections.Generic;

	public sealed class OscillationSourceLocationResult : Result
	{
		private OSLResult _rawresult;

		public OscillationSourceLocationResult(OSLResult rawresult)
			:base(rawresult.AnalyticName, rawresult.TimeStamp)
		{
			ValidityFlags	= rawresult.ValidityFlags;
			_rawresult		= rawresult;
		}
		
		/// <summary>
		/// Translates both detector results of every raw entry and stores them under that entry's
		/// key.
		/// </summary>
		public IDictionary<string, BranchODResults> GetOscillationDetectorResults()
		{
			Dictionary<string, BranchODResults> dict = new Dictionary<string, BranchODResults>();
			foreach (var entry in _rawresult.OscillationDetectors)
			{
				OscillationDetectorResult mwodr = MASAPI.TranslateODResult(entry.Value.MWOD);
				OscillationDetectorResult fodr = MASAPI.TranslateODResult(entry.Value.FOD);
				dict[entry.Key] = new BranchODResults(entry.Value.BranchID, mwodr, fodr);
			}
			return (dict);
		}
		
		public List<(double, List<GroupInfo>)> GetOscillationFreqs(int band)
		{
			List<Tuple<double, List<Telsavik.MAS.OscillationSourceLocation.GroupInfo>>> freqsperband = new List<Tuple<double, List<Telsavik.MAS.OscillationSourceLocation.GroupInfo>>>();
			// A band outside 1 to 4 leaves the empty list in place, so the method returns an empty
			// list.
			if (band == 1)
			{
				freqsperband = _rawresult.Band1Results;
			}
			else if (band == 2)
			{
				freqsperband = _rawresult.Band2Results;
			}
			else if (band == 3)
			{
				freqsperband = _rawresult.Band3Results;
			}
			else if (band == 4)
			{
				freqsperband = _rawresult.Band4Results;
			}
			
			List<(double, List<GroupInfo>)> freqsforgroup = new List<(double, List<GroupInfo>)>();
			// Every frequency gets an entry even when none of its groups participate; a frequency
			// with two non-participating groups yields that frequency paired with an empty list.
			if (freqsperband.Count > 0)
			{
				foreach((double freq, List<Telsavik.MAS.OscillationSourceLocation.GroupInfo> groups) in freqsperband)
				{
					List<GroupInfo> foundgroupinfos = new List<GroupInfo>();
					foreach (Telsavik.MAS.OscillationSourceLocation.GroupInfo groupinfo in groups)
					{
						// Only participating groups are copied, and each of their branch flows is
						// marked valid without consulting the detector results.
						if (groupinfo.IsParticipant)
						{
							List<BranchFlow> branches = new List<BranchFlow>();
							foreach (var branchflow in groupinfo.BranchFlows)
							{
								branches.Add(new BranchFlow(branchflow.BranchID, true, branchflow.EnergyFlow));
							}
							
							GroupInfo foundgroup = new GroupInfo(groupinfo.GroupName, freq, true, groupinfo.IsAlarm, branches);
							foundgroupinfos.Add(foundgroup);
						}
					}
					freqsforgroup.Add((freq, foundgroupinfos));
				}
			}
			return (freqsforgroup);
		}

		/// <summary>
		/// Returns an empty dictionary when the band is outside 1 to 4, when no stored frequency
		/// lies within 0.00001 of freq, or when no group has that name; those misses surface as
		/// null dereferences that the catch below absorbs.
		/// </summary>
		public IDictionary<string, BranchFlow> GetOscillationEnergyFlows(int band, double freq, string group)
		{
			List<Tuple<double, List<Telsavik.MAS.OscillationSourceLocation.GroupInfo>>> freqsperband = new List<Tuple<double, List<Telsavik.MAS.OscillationSourceLocation.GroupInfo>>>();
			if (band == 1)
			{
				freqsperband = _rawresult.Band1Results;
			}
			else if (band == 2)
			{
				freqsperband = _rawresult.Band2Results;
			}
			else if (band == 3)
			{
				freqsperband = _rawresult.Band3Results;
			}
			else if (band == 4)
			{
				freqsperband = _rawresult.Band4Results;
			}

			Dictionary<string, BranchFlow> branchflows = new Dictionary<string, BranchFlow>();
			try
			{
				(double dummy, List<Telsavik.MAS.OscillationSourceLocation.GroupInfo> gis) = freqsperband.Find((r) =>
				{
					// Matching uses an absolute tolerance: asking for 0.5 matches a stored
					// 0.500004 but not 0.50002.
					return (Math.Abs(r.Item1 - freq) <= 0.00001);
				});
				foreach (var flow in gis.Find((g) => { return (g.GroupName == group);}).BranchFlows)
				{
					// A branch counts as detected only when its MW detector's band-2 IC flag is
					// set and its invalid-data share is below 20 percent; 19.9 passes and exactly
					// 20.0 fails.
					bool wasdetected = _rawresult.OscillationDetectors[flow.BranchID].MWOD.Band2Energy.ICFlag &&
					                   _rawresult.OscillationDetectors[flow.BranchID].MWOD.Band2Energy.PercentInvalidData <
					                   20.0;
					BranchFlow branchflow = new BranchFlow(flow.BranchID, wasdetected, flow.EnergyFlow);
					branchflows.Add(flow.BranchID, branchflow);
				}
			}
			catch (Exception ex) when (ex is ArgumentNullException || ex is NullReferenceException)
			{
				// ignore... freq was not found or group was not found
			}

			return (branchflows);
		}

		/// <summary>
		/// Public copy of one raw group at one frequency; its properties can only be set from
		/// within the assembly.
		/// </summary>
		public sealed class GroupInfo
		{
			private GroupInfo() {}
			public GroupInfo(string groupname, double freq, bool isParticipant, bool isAlarm, List<BranchFlow> branches)
			{
				GroupName		= groupname;
				Frequency		= freq;
				IsParticipant	= isParticipant;
				IsAlarming		= isAlarm;
				Branches		= branches;
			}
			public string GroupName { get; internal set; }
			public double Frequency { get; internal set; }
			public bool IsParticipant { get; internal set; }
			public bool IsAlarming { get; internal set; }
			public List<BranchFlow> Branches { get; internal set; }
		}
		
		/// <summary>
		/// IsValidResult carries the detection verdict set by the methods above, and
		/// DissipatingEnergyFlow the raw energy flow value unchanged.
		/// </summary>
		public sealed class BranchFlow
		{
			private BranchFlow() {}
			public BranchFlow(string linename, bool isValid, double energy) 
			{
				BranchID				= linename;
				IsValidResult			= isValid;
				DissipatingEnergyFlow	= energy;
			}
			public string BranchID { get; internal set; }
			public bool IsValidResult { get; internal set; }
			public double DissipatingEnergyFlow { get; internal set; }
		}
		
		/// <summary>
		/// Pairs a branch's two translated detector results, MWOD and FOD, under its branch ID.
		/// </summary>
		public sealed class BranchODResults
		{
			private BranchODResults() {}
			public BranchODResults(string linename, OscillationDetectorResult mwod, OscillationDetectorResult fod)
			{
				BranchID	= linename;
				MWODResult	= mwod;
				FODResult	= fod;
			}
			public string BranchID { get; internal set; }

			public OscillationDetectorResult MWODResult { get; internal set; }
			public OscillationDetectorResult FODResult { get; internal set; }
			
		}
	}
}
