/*
 * Computes energy flow for a set of lines on top of oscillation detectors that already exist. The
 * constructor looks up each configured line's MW detector and its ADODName detector by name in the
 * detector array, and packs them with their alarm names and the line's alarm logic into an ODStore
 * keyed by line ID. Each second, Load records the timestamp and hands the stores to
 * efAlgorithmLoad. ComputeResult then hands the name, line info, stores and that time to
 * efAlgorithmCompute.
 */
using System;
using System.Collections.Generic;
using Microsoft.FSharp.Core;
using Telsavik.MAS.Configuration;
using OscillationSupport;

namespace Telsavik.MAS.EnergyFlowMeter
{
	[Serializable]
	[CompilationMapping(SourceConstructFlags.ObjectType)]
	public class EnergyFlowMeter : Analytic
	{
		/// <summary>
		/// Set only by Load and read by ComputeResult, so a result carries the time of the last
		/// load.
		/// </summary>
		internal DateTime time;
		internal Dictionary<string, ODStore> odstoredict;
		internal Dictionary<string, LineAdditionalInfo> lineinfodict;

		public EnergyFlowMeter(AnalyticParamDefinition adef, OscillationDetector.OscillationDetector[] ods, Dictionary<string, LineAdditionalInfo> lineinfodict)
			: base(adef, 1)
		{
			this.lineinfodict = lineinfodict;
			this.odstoredict = new Dictionary<string, ODStore>();
			foreach (LineInfo line in ((EnergyFlowParamDefinition)adef).Lines)
			{
				// Every configured LineID must be a key of lineinfodict, or the indexer throws.
				LineAdditionalInfo info = lineinfodict[line.LineID];
				// Array.Find returns the first detector with the matching name, or default when
				// none matches; either value goes into the store as it is.
				var mwod = Array.Find(ods, od => od.AnalyticName == info.MWODName);
				var fod = Array.Find(ods, od => od.AnalyticName == info.ADODName);
				// A repeated LineID overwrites the earlier store.
				this.odstoredict[line.LineID] = new ODStore(line.LineID, mwod, OscillationHelpers.GetAlarmParamNames(line.MWAlarmDefinitions), fod, OscillationHelpers.GetAlarmParamNames(line.FAlarmDefinitions), line.AlarmLogic);
			}
		}

		protected override void Load(DateTime timeIn, IReadOnlyDictionary<string, DerivedSignal> derivedsignaldict)
		{
			time = timeIn;
			// The derived signals are ignored; the stores are the only input here.
			Implementation.efAlgorithmLoad(odstoredict);
		}

		public override void ResetAnalytic()
		{
		}

		public override void ResetBuffers()
		{
		}

		protected override Result ComputeResult()
		{
			return Implementation.efAlgorithmCompute(this.AnalyticName, this.lineinfodict, this.odstoredict, this.time);
		}
	}
}
