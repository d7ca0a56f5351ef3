using Telsavik.MAS.OscillationDetector;
using System;
using System.Collections.Generic;

namespace Telsavik.MAS.EnergyFlowMeter
{
	[Serializable()]
	public partial class EFResult : Result
	{
		/// <summary>
		/// Dominant oscillation frequency per band, NaN when that band had no alarmed line.
		/// </summary>
		internal double b1f;
		internal double b2f;
		internal double b3f;
		internal double b4f;

		/// <summary>
		/// Keyed by the same line names as the detector store dictionary.
		/// </summary>
		internal Dictionary<string, EnergyFlowsOnLine> lines;
	}
}
