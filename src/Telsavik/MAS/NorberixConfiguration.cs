/*
 * Builds a fixed signal setup for one oscillation detector: one or two rectangular phasor inputs,
 * one derived signal computed from them, and one detector analytic bound to that signal. The
 * constructor only stores settings, and the definition lists stay empty until Load fills them
 * once. The properties return the same list instances that Load writes to, so reads after Load see
 * its entries.
 */
using System.Collections.Generic;
using Telsavik.MAS.Configuration;

namespace Telsavik.MAS
{
	public class NorberixConfiguration : IMASConfiguration
	{
		/// <summary>
		/// Set only at the end of Load, so a second Load call returns false without adding
		/// duplicate definitions.
		/// </summary>
		private bool _isloaded = false;
		/// <summary>
		/// After Load these lists hold one or two inputs, one derived signal and one analytic
		/// respectively.
		/// </summary>
		private readonly List<InputSignalDefinition>		_insigdefs	= new List<InputSignalDefinition>();
		private readonly List<DerivedSignalDefinition>		_dsigdefs	= new List<DerivedSignalDefinition>();
		private readonly List<AnalyticParamDefinition>		_adefs		= new List<AnalyticParamDefinition>();
		private readonly MASAPI.NorberixODInputType			_odtype;
		private readonly int								_rate;
		private readonly bool								_isLLVoltage;

		#region C'tors
		
		/// <summary>
		/// The rate becomes every input's sample rate, and isLLVoltage picks kVLL over VLN for the
		/// voltage input.
		/// </summary>
		public NorberixConfiguration(MASAPI.NorberixODInputType odtype, int rate, bool isLLVoltage)
		{
			_odtype			= odtype;
			_rate			= rate;
			_isLLVoltage	= isLLVoltage;
		}
		
		#endregion

		#region IMASConfiguration Impl
		
		public string					Version						{ get { return ""; } }
		public bool						IsLoaded					{ get { return _isloaded; } }
		public List<InputSignalDefinition>	InputSignalDefinitions		{ get { return _insigdefs; } }
		public double 					AngleJumpThreshold			{ get { return (0); } }
		public List<DerivedSignalDefinition> DerivedSignalDefinitions	{ get { return _dsigdefs; } }
		public List<AnalyticParamDefinition> AnalyticParamDefinitions	{ get { return _adefs; } }
		
		/// <summary>
		/// Returns true when it filled the lists and false if they were already filled.
		/// </summary>
		public bool Load()
		{
			if (_isloaded)
				return (false);

			////////////////////////////////////////////////////////////////////
			// Input Signals
			////////////////////////////////////////////////////////////////////
			InputSignalDefinition insigdef1 = new InputSignalDefinition.Builder()
			.WithName("vinput").WithCoordinates(InputSignalCoordinateSystem.Rectangular)
			.WithSampleRate(_rate).WithUnits(_isLLVoltage ? InputSignalUnits.kVLL : InputSignalUnits.VLN)
			.Build();
			_insigdefs.Add(insigdef1);

			OscillationDetectorParamDefinition oddef;
			// Power types need current as well as voltage: a second input in amperes is added, and
			// the derived signal combines vinput and iinput with weight 1.0, typed MW for MW and
			// MVar otherwise.
			if (_odtype == MASAPI.NorberixODInputType.MW || _odtype == MASAPI.NorberixODInputType.MVAR)
			{
				InputSignalDefinition insigdef2 = new InputSignalDefinition.Builder().WithName("iinput").WithCoordinates(InputSignalCoordinateSystem.Rectangular)
				.WithSampleRate(_rate).WithUnits(InputSignalUnits.A).Build();
				_insigdefs.Add(insigdef2);

				////////////////////////////////////////////////////////////////////
				// Derived Signals
				////////////////////////////////////////////////////////////////////
				DerivedSignalDefinition dsigdef = new DerivedSignalDefinition.Builder().WithName("dsig")
					.WithType(_odtype == MASAPI.NorberixODInputType.MW ? DerivedSignalType.MW : DerivedSignalType.MVar)
					.WithFormulaEntry("vinput", "iinput", 1.0).Build();
				_dsigdefs.Add(dsigdef);
			}
			else // is voltage
			{
				// Here only the voltage input is used: Vmag yields a magnitude signal and every
				// other remaining type yields an angle signal, with no second input name.
				DerivedSignalDefinition dsigdef = new DerivedSignalDefinition.Builder().WithName("dsig")
					.WithType(_odtype == MASAPI.NorberixODInputType.Vmag ? DerivedSignalType.Magnitude : DerivedSignalType.Angle)
					.WithFormulaEntry("vinput", null, 1.0).Build();
				_dsigdefs.Add(dsigdef);
			}

			////////////////////////////////////////////////////////////////////
			// Analytic Definitions
			////////////////////////////////////////////////////////////////////
			oddef = new OscillationDetectorParamDefinition.Builder().WithName("od").WithDerivedSignalName("dsig").Build();
			// The detector finds its input by the name dsig, so this must match the name given in
			// both branches above.
			_adefs.Add(oddef);

			_isloaded = true;
			return (true);
		}

		#endregion
	}
}
