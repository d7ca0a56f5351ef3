/*
 * Builds the point-defined delay function: an inverse-time characteristic through the pickup and
 * one configured point, floored at the definite delay. Invoke returns a delay threshold and a
 * rate; EmbeddedAlarm accumulates dt times the rate, so the trip time is the threshold divided by
 * the rate.
 */
using System;
using Microsoft.FSharp.Core;
using Telsavik.MAS.Configuration;

namespace Telsavik.MAS.EmbeddedAlarm
{
    internal static class PointDefinedImplementation
    {
        internal static FSharpFunc<double, Tuple<double, double>> getPDFunc(EmbeddedAlarmParamDefinition parms)
        {
            var a0 = parms.Pickup;
            var a1 = parms.A1InverseTimePoint;
            var td1 = parms.T1InverseTimePoint;
            var td0 = parms.DefiniteTimeDelayTime;

            return new PointDefinedDelayFunc(a0,a1,td1,td0);
        }        

        [Serializable]
        internal sealed class PointDefinedDelayFunc : FSharpFunc<double, Tuple<double, double>>
        {
            public double a0;
            public double a1;
            public double td1;
            public double td0;

            internal PointDefinedDelayFunc(
                double a0, 
                double a1, 
                double td1, 
                double td0)
            {
                this.a0 = a0;
                this.a1 = a1;
                this.td1 = td1;
                this.td0 = td0;
            }

            public override Tuple<double, double> Invoke(double R)
            {
                // x is the per-unit excess over pickup: zero at pickup, negative below it.
                var x = R / a0 - 1.0;

                // With td0 above td1 or pickup above a1 no usable inverse curve exists, so the
                // function acts as plain definite time.
                if ( td0 > td1 || a0 > a1 )           // horizontal line
	                if (x > 0.0 )
	                {
		                return new Tuple<double, double>(td0, 1.0);
	                }
	                else
	                {
		                return new Tuple<double, double>(0.0, 0.0);
	                }
	            else
	            {
		            // Trip time a/x falls as x grows and passes through td1 at input a1; capping x
		            // at t keeps it no shorter than td0. Example: a0 10, a1 20, td1 20, td0 5 give
		            // a 20 and t 4; input 20 trips in 20 s, input 60 in 5 s.
		            var a = td1 * (a1 / a0 - 1.0);
	                
                    var t = a / td0;

                    // At exactly pickup x is 0, so the delay is positive but nothing accumulates.
                    if (x > t)                  // we are off the line
		                return new Tuple<double,double>(a, t);
	                else
		                if ( !(x < 0.0) )           // we are on the line
			                return new Tuple<double, double>(a, x);
		                else      // we cannot trust any trip time, so say not in trip
		                {
			                return new Tuple<double, double>(0.0, 0.0);
		                }
	            }
            }
        }
    }
}
