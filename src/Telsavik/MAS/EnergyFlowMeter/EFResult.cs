/*
 * Holds one energy-flow run's outcome: the dominant oscillation frequency of each of four bands
 * and each line's flows keyed by line name. efAlgorithmCompute writes the internal fields
 * directly, and the public properties only read them.
 */
using Telsavik.MAS.OscillationDetector;
using System;
using System.Collections.Generic;

namespace Telsavik.MAS.EnergyFlowMeter
{
	[Serializable()]
	public partial class EFResult : Result
	{
		public EFResult(string name, DateTime t)
			: base(name, t)
		{
			this.lines = new Dictionary<string, EnergyFlowsOnLine>();
		}

		internal double b1f;
		internal double b2f;
		internal double b3f;
		internal double b4f;

		internal Dictionary<string, EnergyFlowsOnLine> lines;

		public double Band1F { get { return this.b1f; } }

		public double Band2F { get { return this.b2f; } }

		public double Band3F { get { return this.b3f; } }

		public double Band4F { get { return this.b4f; } }

		public Dictionary<string, EnergyFlowsOnLine> EFLineResults { get { return this.lines; } }
	}
}
