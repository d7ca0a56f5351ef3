/*
 * Builds the IEEE inverse-time curve for the IEEECurve algorithm as a function from measurement to
 * signed delay. getIEEEFunc picks a trip curve and a reset curve for the configured
 * characteristic, stores them in FSharpRef cells and wraps both in TripResetFunc, which decides
 * per value which curve applies. Trip curves give the positive delay the alarm accumulates toward;
 * reset curves give a negative value the alarm uses to decay its accumulator. An unrecognised
 * characteristic falls back to a trip that never completes and a reset that decays hard.
 */
using System;
using System.Linq;
using Microsoft.FSharp.Core;
using Telsavik.MAS.Configuration;

namespace Telsavik.MAS.EmbeddedAlarm
{
    internal static class IEEECurveImplementation
    {
        internal static FSharpFunc<T, double> infiniteDelay<T>()
        {
            return InfiniteDelayFunc<T>.Instance;
        }

        internal static FSharpFunc<T, double> instantReset<T>()
        {
            return InstantResetFunc<T>.Instance;
        }

        internal static FSharpFunc<double, double> getIEEEFunc(EmbeddedAlarmParamDefinition parms)
        {
            var nTmax = parms.MaximumDelayFactor;
            FSharpRef<FSharpFunc<double, double>> trip = new FSharpRef<FSharpFunc<double, double>>(null);
            FSharpRef<FSharpFunc<double, double>> reset = new FSharpRef<FSharpFunc<double, double>>(null);

            double timedial;

            switch (parms.IEEECharacteristic)
            {
	            case(IEEECurveCharacteristic.Moderately):
		            // Timedial scales each curve so its trip time at exactly 14 times pickup
		            // equals DefiniteTimeDelayTime, the same value TripResetFunc returns above 14
		            // times pickup, so the delay has no jump there.
		            timedial = parms.DefiniteTimeDelayTime/(0.0515/(Math.Pow(14,0.02)-1)+0.114);
		            trip.contents = new MildlyInverseTrip(parms, nTmax, timedial);
		            reset.contents = new MildlyInverseReset(parms);
		        break;
	            case(IEEECurveCharacteristic.Very):
	                // Example: DefiniteTimeDelayTime 10 gives 19.61/195+0.491 ≈ 0.5916 and
	                // timedial ≈ 16.90; at twice pickup the trip curve then gives
	                // 16.90*(19.61/3+0.491) ≈ 118.8 s before the cap.
	                timedial = parms.DefiniteTimeDelayTime/(19.61/(Math.Pow(14,2)-1)+0.491);
		            trip.contents = new VeryInverseTrip(parms, nTmax, timedial);
		            reset.contents = new VeryInverseReset(parms);
		        break;
                case(IEEECurveCharacteristic.Extremely):
		            timedial = parms.DefiniteTimeDelayTime/(28.2/(Math.Pow(14,2)-1)+0.1217);
		            trip.contents = new ExtremelyInverseTrip(parms, nTmax, timedial);
		            reset.contents = new ExtremelyInverseReset(parms);
		        break;
	            default:
		            // An infinite delay is never reached by accum + dt*R from a finite
		            // accumulator, and -1000 decays it, so with these curves the alarm never trips
		            // from an untripped state.
		            trip.contents = infiniteDelay<double>();
		            reset.contents = instantReset<double>();
		        break;
            }

            return new TripResetFunc(parms, trip, reset);
        }

        [Serializable]
        internal sealed class MildlyInverseTrip : FSharpFunc<double, double>
        {
            /// <summary>
            /// Fields are public but only set by the constructor; getIEEEFunc computes nTmax and
            /// timedial once per parameter set.
            /// </summary>
            public EmbeddedAlarmParamDefinition parms;
            public double nTmax;
            public double timedial;

            internal MildlyInverseTrip(EmbeddedAlarmParamDefinition parms, double nTmax, double timedial)
            {
                this.parms = parms;
                this.nTmax = nTmax;
                this.timedial = timedial;
            }

            public override double Invoke(double inp)
            {
                // Capped at nTmax times DefiniteTimeDelayTime, so inputs just above pickup, where
                // the power term nears 1 and the fraction grows without bound, still get a finite
                // delay.
                return Math.Min ( timedial * (0.0515 / (Math.Pow(inp/parms.Pickup, 0.02)-1) + 0.114), nTmax * parms.DefiniteTimeDelayTime);
            }
        }

        [Serializable]
        internal sealed class MildlyInverseReset : FSharpFunc<double, double>
        {
            public EmbeddedAlarmParamDefinition parms;

            internal MildlyInverseReset(EmbeddedAlarmParamDefinition parms)
            {
                this.parms = parms;
            }

            public override double Invoke(double inp)
            {
                // Below pickup the squared ratio is under 1, so the result is negative; example:
                // half of pickup gives 4.85/(0.25-1) ≈ -6.47.
                return 4.85 / (Math.Pow(inp/parms.Pickup, 2)-1);
            }
        }

        [Serializable]
        internal sealed class VeryInverseTrip : FSharpFunc<double, double>
        {
            public EmbeddedAlarmParamDefinition parms;
            public double nTmax;
            public double timedial;

            internal VeryInverseTrip(EmbeddedAlarmParamDefinition parms, double nTmax, double timedial)
            {
                this.parms = parms;
                this.nTmax = nTmax;
                this.timedial = timedial;
            }

            public override double Invoke(double inp)
            {
                return Math.Min( timedial * (19.61/(Math.Pow(inp/parms.Pickup,2)-1) + 0.491), nTmax * parms.DefiniteTimeDelayTime);
            }
        }

        [Serializable]
        internal sealed class VeryInverseReset : FSharpFunc<double, double>
        {
            public EmbeddedAlarmParamDefinition parms;

            internal VeryInverseReset(EmbeddedAlarmParamDefinition parms)
            {
                this.parms = parms;
            }

            public override double Invoke(double inp)
            {
                // Same shape as the other reset curves: negative below pickup, growing in
                // magnitude as the input approaches pickup from below.
                return 21.6/(Math.Pow(inp/parms.Pickup, 2)-1);
            }
        }

        [Serializable]
        internal sealed class ExtremelyInverseTrip : FSharpFunc<double, double>
        {
            public EmbeddedAlarmParamDefinition parms;
            public double nTmax;
            public double timedial;

            internal ExtremelyInverseTrip(EmbeddedAlarmParamDefinition parms, double nTmax, double timedial)
            {
                this.parms = parms;
                this.nTmax = nTmax;
                this.timedial = timedial;
            }

            public override double Invoke(double inp)
            {
                return Math.Min( timedial * (28.2/(Math.Pow(inp/parms.Pickup,2)-1) + 0.1217), nTmax*parms.DefiniteTimeDelayTime);
            }
        }

        [Serializable]
        internal sealed class ExtremelyInverseReset : FSharpFunc<double, double>
        {
            public EmbeddedAlarmParamDefinition parms;

            internal ExtremelyInverseReset(EmbeddedAlarmParamDefinition parms)
            {
                this.parms = parms;
            }

            public override double Invoke(double inp)
            {
                return 29.1/(Math.Pow(inp/parms.Pickup, 2)-1);
            }
        }

        [Serializable]
        internal sealed class InfiniteDelayFunc<T> : FSharpFunc<T, double>
        {
            /// <summary>
            /// One shared instance per type argument; it holds no state.
            /// </summary>
            internal static readonly InfiniteDelayFunc<T> Instance = new InfiniteDelayFunc<T>();

            internal InfiniteDelayFunc()
            {
            }

            public override double Invoke(T inp)
            {
                return Double.PositiveInfinity;
            }
        }

        [Serializable]
        internal sealed class InstantResetFunc<T> : FSharpFunc<T, double>
        {
            internal static readonly InstantResetFunc<T> Instance = new InstantResetFunc<T>();

            internal InstantResetFunc()
            {
            }

            public override double Invoke(T inp)
            {
                // With the rate of 1 that the IEEE wrapper supplies, any accumulator under 1000 is
                // cleared in one sample.
                return -1000.0;
            }
        }

        [Serializable]
        internal sealed class TripResetFunc : FSharpFunc<double, double>
        {
            public EmbeddedAlarmParamDefinition parms;
            /// <summary>
            /// Reference cells shared with getIEEEFunc, which fills them before constructing this
            /// object; Invoke reads their contents on every call.
            /// </summary>
            public FSharpRef<FSharpFunc<double, double>> trip;
            public FSharpRef<FSharpFunc<double, double>> reset;

            internal TripResetFunc(EmbeddedAlarmParamDefinition parms, FSharpRef<FSharpFunc<double, double>> trip, FSharpRef<FSharpFunc<double, double>> reset)
            {
                this.parms = parms;
                this.trip = trip;
                this.reset = reset;
            }

            /// <summary>
            /// The exact-pickup case avoids the zero denominator that every trip and reset curve
            /// has at a ratio of 1, and its tiny negative value sends the alarm into its decay
            /// branch rather than a full clear.
            /// </summary>
            public override double Invoke(double value)
            {
	        if (value < parms.Pickup)                         // turn to not alarm.
		        return reset.contents.Invoke(value);
	        else if (value == parms.Pickup)                   // Make it reset, super-fast
		        return -1.0e-6;
	        else if (value > 14.0 * parms.Pickup)             // default to a minimum time far above pick up.
		        return parms.DefiniteTimeDelayTime;
	        else
		        return trip.contents.Invoke(value);
            }
        }
    }
}
