/*
 * Holds mode-meter settings and results in three serializable containers: filter coefficients tied
 * to a sample rate, DFT window settings, and named mode measurements. Fields are internal, so code
 * in the same assembly fills them, and callers read them through public properties that mostly
 * hand back the stored arrays and dictionary themselves.
 */
using System;
using System.Collections.Generic;
using Microsoft.FSharp.Core;
using System.Runtime.CompilerServices;
using static Microsoft.FSharp.Core.ExtraTopLevelOperators;
using static Microsoft.FSharp.Core.LanguagePrimitives;


namespace Telsavik.MAS.ModeMeter {
  [CompilationMapping(SourceConstructFlags.ObjectType)]
  [Serializable] public class FiltParams {
    internal int sRate;
    internal double[] lowPass30;
    internal double[] lowPass60;
    internal double[] lowPass120;
    internal double[] lowPass10;
    internal double[] lowPassRms;
    internal double[] nLP30flags;
    internal double[] nLP60flags;
    internal double[] nLP120flags;
    internal double[] nLP10flags;
    internal double[] bandPassRms;

    /// <summary>
    /// Builds a new outer array on each get, but the inner arrays are the stored ones, so writing
    /// into them changes this object. The order is 30, 60, 120, 10, matching nLPflags index for
    /// index.
    /// </summary>
    public double[][] LowPassFilters {
      get {
        return (new double[][] { lowPass30, lowPass60, lowPass120, lowPass10 });
      }
    }
    public double[][] nLPflags {
      get {
        return (new double[][] { nLP30flags, nLP60flags, nLP120flags, nLP10flags });
      }
    }

    /// <summary>
    /// Numerator of a first-order filter whose two entries are equal and opposite, so the response
    /// is zero at DC. Any sRate other than 5, 30 or 25 gets the default set, and each get returns a
    /// new array.
    /// </summary>
    public double[] HighPassNumerator {
      get {
        switch (sRate) {
          case 5:
            return new double[2] { 0.940809296181594, -0.940809296181594 };
          case 30:
            return new double[2] { 0.905206949876336, -0.905206949876336 };
          case 25:
            return new double[2] { 0.88836478829534, -0.88836478829534 };
          default:
            return new double[2] { 0.760942776389312, -0.760942776389312 };
        }
      }
    }

    /// <summary>
    /// Pairs with HighPassNumerator for the same sRate, with the leading 1.0 as the normalized
    /// first term.
    /// </summary>
    public double[] HighPassDenominator {
      get {
        switch (sRate) {
          case 5:
            return new double[2] { 1.0, -0.881618592363189 };
          case 30:
            return new double[2] { 1.0, -0.810413899752672 };
          case 25:
            return new double[2] { 1.0, -0.776729576590681 };
          default:
            return new double[2] { 1.0, -0.521885552778623 };
        }
      }
    }

    public double[] LowPassRms { get { return lowPassRms; } }

    public double[] BandPassRms { get { return bandPassRms; } }
  } // class


  [CompilationMapping(SourceConstructFlags.ObjectType)]
  [Serializable] public class DFTwindowParams {
    /// <summary>
    /// The window property returns this stored array itself, not a copy.
    /// </summary>
    internal double[] win;
    internal int fftSize;
    internal int nover;
    public double[] window { get { return win; } }
    public int FftSize { get { return fftSize; } }
    public int nOverlap { get { return nover; } }
  } // class  



  [CompilationMapping(SourceConstructFlags.ObjectType)]
  [Serializable] public class ModeData {
    internal string[] namesNeeded;
    internal bool[] icWinFlags;
    internal int windowIcFlagsCounter2;
    internal int rate;
    internal Dictionary<string, ModeMeasure> measures;
    internal bool isReady;

    public int sRate { get { return rate; } }
    public bool[] windowIcFlags { get { return icWinFlags; } }
    /// <summary>
    /// The only member here that callers can reassign.
    /// </summary>
    public int windowIcFlagsCounter { get { return windowIcFlagsCounter2; }
    set { this.windowIcFlagsCounter2 = value; } }
    public string[] names { get { return namesNeeded; } }
    /// <summary>
    /// Returns the live dictionary, so entries added or removed through it change this object.
    /// </summary>
    public Dictionary<string, ModeMeasure> Data { get { return measures; } }
  }
}
