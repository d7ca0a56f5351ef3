using System;
using Microsoft.FSharp.Core;

namespace Telsavik.MAS.EnergyFlowMeter
{
	/// <summary>
	/// Carries per-line names of the MW and angle-derivative signals and of the detectors on them.
	/// </summary>
	[Serializable]
	[AllowNullLiteral]
	[NoEquality]
	[NoComparison]
	[CompilationMapping(SourceConstructFlags.ObjectType)]
	public class LineAdditionalInfo
	{
		internal string lineid;
		internal string mwdSigName;
		internal string mwodName;
		internal string addSigName;
		internal string adodName;

		public LineAdditionalInfo(string lineid)
		{
			this.lineid = lineid;
		}

		public string MWDSigName
		{
			get
			{
				return this.mwdSigName;
			}
			set
			{
				this.mwdSigName = value;
			}
		}

		public string MWODName
		{
			get
			{
				return this.mwodName;
			}
			set
			{
				this.mwodName = value;
			}
		}

		public string ADDSigName
		{
			get
			{
				return this.addSigName;
			}
			set
			{
				this.addSigName = value;
			}
		}

		public string ADODName
		{
			get
			{
				return this.adodName;
			}
			set
			{
				this.adodName = value;
			}
		}
	}
}
