using System;
using Microsoft.FSharp.Core;
using Telsavik.MAS.OscillationSourceLocation;

namespace Telsavik.MAS.EnergyFlowMeter
{
	/// <summary>
	/// Carries per-line names of the MW and angle-derivative signals and of the detectors on them,
	/// as BranchAdditionalInfo does for a branch.
	/// </summary>
	[Serializable]
	[AllowNullLiteral]
	[CompilationMapping(SourceConstructFlags.ObjectType)]
	public class LineAdditionalInfo : BranchAdditionalInfo
	{
		public LineAdditionalInfo(string lineid)
			: base(lineid)
		{
		}
	}
}
