/*
 * Turns a stream of timestamped measurements into an alarm flag by accumulating time toward a
 * delay. Each GetResult call asks the function built by Implementation.getAlarmFunc for three
 * values: a delay, an accumulation rate and optional replacement parameters. A positive delay adds
 * elapsed seconds times the rate to an accumulator and raises the alarm once the delay is reached.
 * A zero delay clears the accumulator and a negative delay decays it. The accumulator and the
 * previous timestamp persist between calls, so samples are expected in time order, and a logger
 * must have been injected before any parameter reset is logged.
 */
using System;
using System.Linq;
using Telsavik.MAS.Configuration;

namespace Telsavik.MAS.EmbeddedAlarm
{
    [Serializable]
    public class EmbeddedAlarm:IMASLoggerInjector
    {
        /// <summary>
        /// originalparms backs Name and Target and is never replaced; workingparms feeds
        /// BadDataThreshold and the alarm function and is swapped when the function returns new
        /// parameters.
        /// </summary>
        internal EmbeddedAlarmParamDefinition originalparms;
        internal EmbeddedAlarmParamDefinition workingparms;

        internal Microsoft.FSharp.Core.FSharpFunc<double, Tuple<double, double, Microsoft.FSharp.Core.FSharpOption<EmbeddedAlarmParamDefinition>>> alarmf;

        /// <summary>
        /// Starts at default(DateTime), so the first call sees a huge dt and does not accumulate.
        /// </summary>
        internal DateTime previoustime;
        internal bool alarmstate;
        /// <summary>
        /// Elapsed seconds times rate, counted toward the delay; set to positive infinity once
        /// tripped.
        /// </summary>
        internal double alarmaccum;

        public EmbeddedAlarm(EmbeddedAlarmParamDefinition parms)
        {
            this.originalparms = parms;
            this.workingparms = parms;
            this.alarmf = Implementation.getAlarmFunc<EmbeddedAlarmParamDefinition>(parms);
        }
        
        public string Name
        {
            get
            {
                return this.originalparms.Name;
            }
        }

        public EmbeddedAlarmTarget Target
        {
            get
            {
                return this.originalparms.Target;
            }
        }

        public IMASLogable logger;

        public bool GetResult(DateTime t, double value)
        {
            return this.GetResult(t, value, 0.0, true);
        }

        public bool GetResult(DateTime t, double value, double pctbad)
        {
            return this.GetResult(t, value, pctbad, true);
        }

        /// <summary>
        /// An icflag of false, or a bad-data share above BadDataThreshold, returns false without
        /// touching any state, not even previoustime.
        /// </summary>
        public bool GetResult(DateTime t, double value, double pctbad, bool icflag)
        {
            var dt = t.Subtract(this.previoustime).TotalSeconds;

            if (!icflag)
            {
                return false;
            }

            if (pctbad > workingparms.BadDataThreshold)
            {
                return false;
            }

            var outF = alarmf.Invoke(value);

            if (outF.Item3 != null) // if we get new parameters, apply them, and reinit to not alarming
            {
                var newparms = outF.Item3.Value;
                logger.LogInfo("Alarm parameters were reset.");

                this.workingparms = newparms;
                this.alarmf = Implementation.getAlarmFunc<EmbeddedAlarmParamDefinition>(this.workingparms);

                this.alarmstate = false;
                this.alarmaccum = 0.0;
            }
            else if (outF.Item1 > 0.0)      // a positive Td is returned.
            {
                var R = outF.Item2;
                var td = outF.Item1;            // td = time delay to alarm.

                // Only gaps strictly between 0 and 2.1 seconds count; larger gaps, duplicate or
                // backward timestamps leave accumulator and state as they were, though
                // previoustime still moves on. Example: delay 5, rate 1, one-second samples: the
                // accumulator reaches 5 on the fifth valid sample and the alarm trips.
                if ( dt > 0.0 && dt < 2.1)       // check time validity
                {
                    if ( this.alarmaccum + dt * R >= td)
                    {
                        this.alarmstate = true;
                        // Infinity latches the trip: the decay branch reports false but leaves the
                        // accumulator at infinity, so the next valid positive-delay sample trips
                        // again; only a zero delay or new parameters clear it.
                        this.alarmaccum = Double.PositiveInfinity;
                    }
                    else
                    {
                        this.alarmstate = false;
                        this.alarmaccum = this.alarmaccum + dt * R;
                    }
                }
            }
            else if (outF.Item1 == 0.0)
            {
                // set it to not alarming immediately.
                this.alarmstate = false;
                this.alarmaccum = 0.0;
            }
            else            // a negative Td is returned, decay the accumulated time.
            {
                var R = outF.Item2;
                var td = outF.Item1;

                this.alarmstate = false;
                // Decay ignores dt: each sample subtracts the delay's magnitude times the rate,
                // floored at zero.
                this.alarmaccum = Math.Max(0.0, this.alarmaccum + td * R);
            }

            this.previoustime = t;
            return this.alarmstate;
        }

        void IMASLoggerInjector.InjectLogger(IMASLogable injectedlogger)
        {
            this.logger = injectedlogger;
        }
    }
}
