/*
 * Selects and wraps the measurement-to-delay function for the configured alarm algorithm, giving
 * every algorithm the same result shape: delay, accumulation rate and optional replacement
 * parameters. getAlarmFunc dispatches on parms.Algorithm to a definite-time function built here,
 * or to the IEEE or point-defined curve builders, and wraps their output. None of the three
 * wrappers here ever returns replacement parameters; the type parameter only types that empty
 * slot.
 */
using System;
using Microsoft.FSharp.Core;
using Telsavik.MAS.Configuration;

namespace Telsavik.MAS.EmbeddedAlarm
{
    internal static class Implementation
    {
        internal static FSharpFunc<double, Tuple<double, double, FSharpOption<T>>> getAlarmFunc<T>(EmbeddedAlarmParamDefinition parms)
        {

            if (parms.Algorithm == EmbeddedAlarmAlgorithmType.DefiniteTime)
            {
                return new DefiniteTimeFunc<T>(parms);
            }
            else if (parms.Algorithm == EmbeddedAlarmAlgorithmType.IEEECurve)
            {
                var curriedget = IEEECurveImplementation.getIEEEFunc(parms);

                return new IEEECurveFunc<T>(curriedget);
            }
            else if (parms.Algorithm == EmbeddedAlarmAlgorithmType.PointDefined)
            {
                var curriedget = PointDefinedImplementation.getPDFunc(parms);
                
                return new PointDefinedFunc<T>(curriedget);
            }
            else
            {
                // Any other algorithm value fails at construction, so EmbeddedAlarm cannot be
                // created with it.
                throw new ArgumentException("Invalid EmbeddedAlarmAlgorithmType type.");
            }
        }

        [Serializable]
        internal sealed class DefiniteTimeFunc<T> : FSharpFunc<double, Tuple<double, double, FSharpOption<T>>>
        {
            public EmbeddedAlarmParamDefinition parms;

            internal DefiniteTimeFunc(EmbeddedAlarmParamDefinition parms)
            {
                this.parms = parms;
            }

            /// <summary>
            /// Below pickup the zero delay makes the alarm clear at once; at or above pickup the
            /// rate of 1 accumulates real seconds. Example: delay 3 and one-second samples trip on
            /// the third valid sample at or above pickup.
            /// </summary>
            public override Tuple<double, double, FSharpOption<T>> Invoke(double value)
            {
                double targetdelay;

                if (value < parms.Pickup)
                {
                    targetdelay = 0.0;
                } else
                {
                    targetdelay = parms.DefiniteTimeDelayTime;
                }

                return new Tuple<double, double, FSharpOption<T>>(targetdelay, 1.0, null);
            }
        }

        [Serializable]
        internal sealed class IEEECurveFunc<T> : FSharpFunc<double, Tuple<double, double, FSharpOption<T>>>
        {
            public FSharpFunc<double, double> curriedget;

            internal IEEECurveFunc(FSharpFunc<double, double> curriedget)
            {
                this.curriedget = curriedget;
            }

            public override Tuple<double, double, FSharpOption<T>> Invoke(double value)
            {
                // The rate is fixed at 1, so the sign of the curve value alone decides between
                // accumulating, clearing and decaying.
                return new Tuple<double,double,FSharpOption<T>>(curriedget.Invoke(value),1.0,null);
            }
        }

        [Serializable]
        internal sealed class PointDefinedFunc<T> : FSharpFunc<double, Tuple<double, double, FSharpOption<T>>>
        {
            public FSharpFunc<double, Tuple<double, double>> curriedget;

            internal PointDefinedFunc(FSharpFunc<double, Tuple<double, double>> curriedget)
            {
                this.curriedget = curriedget;
            }

            public override Tuple<double, double, FSharpOption<T>> Invoke(double value)
            {
                var tup = curriedget.Invoke(value);
                // Passes the point-defined rate through; it scales how fast elapsed time counts
                // toward the delay.
                return new Tuple<double, double, FSharpOption<T>>(tup.Item1, tup.Item2, null);
            }
        }
    }
}
