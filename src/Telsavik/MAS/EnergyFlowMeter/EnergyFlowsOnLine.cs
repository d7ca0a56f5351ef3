/*
 * Holds the per-line output of the energy flow computation: EnergyFlowInBand carries one band's
 * flow and alarm flag, and EnergyFlowsOnLine bundles a line's key, its two detector results and
 * one band entry per band. Neither exposes setters, so efAlgorithmCompute builds a new line record
 * for each band, copying the other three band entries across.
 */
using System;
using Microsoft.FSharp.Core;
using Telsavik.MAS.OscillationDetector;

namespace Telsavik.MAS.EnergyFlowMeter
{
	/// <summary>
	/// The energy flow on one line in one band; NaN when the line has no alarm in that band.
	/// </summary>
	[Serializable]
	[CompilationMapping(SourceConstructFlags.ObjectType)]
	public class EnergyFlowInBand
	{
		internal string line;
		/// <summary>
		/// Set to 0.1 times both end magnitudes at the dominant bin times the cosine of their angle
		/// difference, or NaN when not alarmed.
		/// </summary>
		internal double energyflow;
		internal bool alarm;

		public EnergyFlowInBand(string line, double energyflow, bool alarm)
		{
			this.line = line;
			this.energyflow = energyflow;
			this.alarm = alarm;
		}

		public double EnergyFlow
		{
			get
			{
				return this.energyflow;
			}
		}

		public bool Alarm
		{
			get
			{
				return this.alarm;
			}
		}
	}

	/// <summary>
	/// One line's detector results (MW, angle derivative) and its flows in the four bands.
	/// </summary>
	[Serializable]
	[CompilationMapping(SourceConstructFlags.ObjectType)]
	public class EnergyFlowsOnLine
	{
		internal string lineData;
		/// <summary>
		/// Taken once from the store's GetResults and carried into each rebuilt copy.
		/// </summary>
		internal ODResult signal_S;
		internal ODResult signal_R;
		internal EnergyFlowInBand band1Flow;
		internal EnergyFlowInBand band2Flow;
		internal EnergyFlowInBand band3Flow;
		internal EnergyFlowInBand band4Flow;

		public EnergyFlowsOnLine(string lineData, ODResult signal_S, ODResult signal_R, EnergyFlowInBand band1Flow, EnergyFlowInBand band2Flow, EnergyFlowInBand band3Flow, EnergyFlowInBand band4Flow)
		{
			this.lineData = lineData;
			this.signal_S = signal_S;
			this.signal_R = signal_R;
			this.band1Flow = band1Flow;
			this.band2Flow = band2Flow;
			this.band3Flow = band3Flow;
			this.band4Flow = band4Flow;
		}

		public string LineData { get { return this.lineData; } }

		public ODResult Signal_S { get { return this.signal_S; } }

		public ODResult Signal_R { get { return this.signal_R; } }

		public EnergyFlowInBand Band1Flow { get { return this.band1Flow; } }

		public EnergyFlowInBand Band2Flow { get { return this.band2Flow; } }

		public EnergyFlowInBand Band3Flow { get { return this.band3Flow; } }

		public EnergyFlowInBand Band4Flow { get { return this.band4Flow; } }
	}
}
