using System;
using System.Collections.Generic;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Telsavik.MAS.Configuration;

namespace Telsavik.MAS.ModeMeter
{
    /// <summary>
    /// One mode found inside the meter's frequency range: frequency (Hz), damping (percent), its
    /// share of the signal energy and the index of the window it came from.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.ObjectType)]
    public class ModeInRange
    {
        internal double freq;
        internal double damp;
        internal double modeE;
        internal int winIdx;

        public ModeInRange(double freq, double damp, double modeE, int winIdx)
        {
            this.freq = freq;
            this.damp = damp;
            this.modeE = modeE;
            this.winIdx = winIdx;
        }

        public double Freq { get { return freq; } }
        public double Damp { get { return damp; } }
        public double ModeE { get { return modeE; } }
        public int WinIdx { get { return winIdx; } }
    }

    /// <summary>
    /// The mode shape of one signal: magnitude relative to the reference, phase (radians), percent
    /// of invalid data and ResultFlags bits.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.ObjectType)]
    public class MdOutShape
    {
        internal double modeShapeMag;
        internal double modeShapePhase;
        internal double modeShapeInvalidDataPercent;
        internal int modeShapeFlag;
    }

    [Serializable]
    [CompilationMapping(SourceConstructFlags.ObjectType)]
    public class ModeEstimationResult : Result
    {
        internal int fla;
        internal double f;
        internal double d;
        internal double e;
        internal double r;
        internal string a;
        internal int w;
        internal double iv;
        internal Dictionary<string, MdOutShape> x;
        internal FSharpList<ModeInRange> mir;

        public ModeEstimationResult(ModeMeterParamDefinition param, DateTime t)
            : base(param.Name, t)
        {
            a = "";
            x = new Dictionary<string, MdOutShape>();
            foreach (string sname in param.ShapeParameters.DerivedSignalNamesForShape)
            {
                x[sname] = new MdOutShape();
            }
            mir = FSharpList<ModeInRange>.Empty;
        }

        public int flag { get { return fla; } }
        public double modeF { get { return f; } }
        public double modeD { get { return d; } }
        public double rmsEnergy { get { return r; } }
        public double invalidDataPercent { get { return iv; } }
        public Dictionary<string, MdOutShape> ModeShapeData { get { return x; } }
        public FSharpList<ModeInRange> modesInRange { get { return mir; } }
    }
}
