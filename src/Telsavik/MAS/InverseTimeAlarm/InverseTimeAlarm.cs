/*
 * Checks one band of an oscillation-detector result against alert and alarm thresholds, and keeps
 * its accumulators from call to call. Each three-argument Load looks up the first target
 * analytic's result and takes the configured band's RMS energy and data-quality fields. It then
 * advances an alert timer and either a definite-time or an inverse-time alarm timer by one
 * TIMESTEP, and sets the two flags from them. ComputeResult packages the flags and the last Load
 * time into an AlarmResult, so it reports whatever the most recent Load left. The two-argument
 * Load and both reset methods do nothing.
 */
using System;
using System.Collections.Generic;
using Telsavik.MAS.Configuration;
using Telsavik.MAS.OscillationDetector;


namespace Telsavik.MAS.InverseTimeAlarm
{
    [Obsolete("The standalone alarm module is obsolete. Use the embedded alarm instead.")]
    public class InverseTimeAlarm : Analytic
    {

        private InverseTimeAlarmParamDefinition m_AlarmDef;
        private double m_TimeDelay;
        private double m_MaxError;
        private double m_AccumAlert;
        /// <summary>
        /// Alarm accumulator: counts steps above A2 in definite-time mode, or sums the clamped
        /// excess above A0 in inverse-time mode.
        /// </summary>
        private double m_AccumAlarm;
        private bool m_Alert;
        private bool m_Alarm;
        private DateTime m_UpdateTime;

        public InverseTimeAlarm(AnalyticParamDefinition adef)
            : base(adef, InverseTimeAlarmConstants.MINREPORTRATE)
        {
            m_AlarmDef = (InverseTimeAlarmParamDefinition)adef;

            m_AccumAlert = 0.0;
            m_AccumAlarm = 0.0;

            m_Alert = false;
            m_Alarm = false;

            // Until the first Load runs, ComputeResult reports the construction time.
            m_UpdateTime = DateTime.Now;
            m_TimeDelay = m_AlarmDef.T1InverseTimePoint * (m_AlarmDef.A1InverseTimePoint / m_AlarmDef.A0MinAlarmLevel - 1);
            m_MaxError = m_TimeDelay / m_AlarmDef.T2DefiniteTimeDelayTime;
        }

        [Obsolete("The standalone alarm module is obsolete. Use the embedded alarm instead.")]
        protected override void Load(DateTime currentTime, IReadOnlyDictionary<string, DerivedSignal> derivedsigs, Dictionary<string, Result> results)
        {

            double timestep = InverseTimeAlarmConstants.TIMESTEP;
            m_UpdateTime = currentTime;

            string[] targetnames = m_AlarmDef.TargetAnalyticNames.ToArray();
            // Only the first target name is used; a missing key throws, and a result that is not
            // an ODResult fails the cast.
            ODResult targetresult = (ODResult)results[targetnames[0]];

            double RMS;
            double PercentInvalidData;
            bool ICFlag;
            double A0MinAlarmLevelLoc = m_AlarmDef.A0MinAlarmLevel;
            double T0AlertDelayTimeLoc = m_AlarmDef.T0AlertDelayTime;
            double A1InverseTimePointLoc = m_AlarmDef.A1InverseTimePoint;
            double T1InverseTimePointLoc = m_AlarmDef.T1InverseTimePoint;
            double A2DefiniteTimeAlarmLevelLoc = m_AlarmDef.A2DefiniteTimeAlarmLevel;
            double T2DefiniteTimeDelayTimeLoc = m_AlarmDef.T2DefiniteTimeDelayTime;
            double TimeDelay = Double.NaN;
            double MaxError = Double.NaN;
            // A NaN A1 selects definite-time mode, and TimeDelay and MaxError then stay NaN.
            if (!Double.IsNaN(A1InverseTimePointLoc))
            {
                // Example: A0 = 1, A1 = 2, T1 = 10 gives TimeDelay = 10 × (2/1 − 1) = 10; with T2
                // = 5, MaxError = 10 / 5 = 2.
                TimeDelay = T1InverseTimePointLoc * (A1InverseTimePointLoc / A0MinAlarmLevelLoc - 1.0);
                MaxError = TimeDelay / T2DefiniteTimeDelayTimeLoc;
            }


            switch (m_AlarmDef.TargetInputSubType)
            {
                case InverseTimeAlarmSubType.ODBand1:
                    RMS = targetresult.Band1Energy.RMSEnergy;
                    PercentInvalidData = targetresult.Band1Energy.PercentInvalidData;
                    ICFlag = targetresult.Band1Energy.ICFlag;
                    break;
                case InverseTimeAlarmSubType.ODBand2:
                    RMS = targetresult.Band2Energy.RMSEnergy;
                    PercentInvalidData = targetresult.Band2Energy.PercentInvalidData;
                    ICFlag = targetresult.Band2Energy.ICFlag;
                    break;
                case InverseTimeAlarmSubType.ODBand3:
                    RMS = targetresult.Band3Energy.RMSEnergy;
                    PercentInvalidData = targetresult.Band3Energy.PercentInvalidData;
                    ICFlag = targetresult.Band3Energy.ICFlag;
                    break;
                case InverseTimeAlarmSubType.ODBand4:
                    RMS = targetresult.Band4Energy.RMSEnergy;
                    PercentInvalidData = targetresult.Band4Energy.PercentInvalidData;
                    ICFlag = targetresult.Band4Energy.ICFlag;
                    break;
                default:
                    // An unrecognised subtype returns early and leaves the accumulators and flags
                    // as the previous call set them.
                    return;
            }

            // Too much invalid data or a false ICFlag clears both timers and flags, so any later
            // trip must build up again from zero.
            if (PercentInvalidData > m_AlarmDef.BadDataThreshold || !ICFlag)
            {
                m_AccumAlert = 0.0;
                m_AccumAlarm = 0.0;
                m_Alarm = false;
                m_Alert = false;
                return;
            }

            double error = RMS / A0MinAlarmLevelLoc - 1.0;

            // double.Epsilon is the smallest positive double, so this is in effect a strict test
            // that RMS is above A0.
            if (error > double.Epsilon)
            {
                m_AccumAlert = m_AccumAlert + timestep;
                // The cap keeps the alert accumulator bounded but still above T0 (T0 = 3 caps it
                // at 3.6), so the alert holds while the level stays high; one step at or below A0
                // clears it.
                if (m_AccumAlert > T0AlertDelayTimeLoc * 1.2)
                {
                    m_AccumAlert = T0AlertDelayTimeLoc * 1.2;
                }
            }
            else
            {
                m_AccumAlert = 0.0;
            }

            if (Double.IsNaN(A1InverseTimePointLoc))
            {
                // Definite-time mode counts whole steps while RMS exceeds A2; with T2 = 5 the
                // alarm sets on the sixth consecutive step, since 6 > 5.
                error = RMS / A2DefiniteTimeAlarmLevelLoc - 1.0;

                if (error > double.Epsilon)
                {
                    m_AccumAlarm = m_AccumAlarm + timestep;
                    if (m_AccumAlarm > 1.2 * T2DefiniteTimeDelayTimeLoc)
                    {
                        m_AccumAlarm = 1.2 * T2DefiniteTimeDelayTimeLoc;
                    }
                }
                else
                {
                    m_AccumAlarm = 0.0;
                }
            }
            else
            {
                error = RMS / A0MinAlarmLevelLoc - 1.0;
                // Clamping the excess to MaxError bounds the trip time below by T2: TimeDelay / MaxError
                // equals T2 steps.
                if (error > MaxError)
                {
                    error = MaxError;
                }
                if (error < 0.0)
                {
                    error = 0.0;
                }

                if (error > double.Epsilon)
                {
                    // The accumulator advances in proportion to the excess, so larger excursions
                    // trip sooner; at excess e the trip takes about TimeDelay / e steps.
                    m_AccumAlarm = m_AccumAlarm + timestep * error;
                    // Example with TimeDelay = 10 and MaxError = 2: RMS 1.5 adds 0.5 per step and
                    // trips on step 21 (10.5 > 10); RMS 5 is clamped to an excess of 2 and trips
                    // on step 6 (12 > 10). The cap of 12 limits how far the accumulator runs past
                    // the threshold.
                    if (m_AccumAlarm > 1.2 * TimeDelay)
                    {
                        m_AccumAlarm = 1.2 * TimeDelay;
                    }
                }
                else
                {
                    m_AccumAlarm = 0.0;
                }
            }

            // Both flags use a strict greater-than, so an accumulator that only reaches T0, T2 or
            // TimeDelay exactly does not set its flag.
            if (m_AccumAlert > T0AlertDelayTimeLoc)
            {
                m_Alert = true;
            }
            else
            {
                m_Alert = false;
            }

            if (Double.IsNaN(A1InverseTimePointLoc))
            {
                if (m_AccumAlarm > T2DefiniteTimeDelayTimeLoc)
                {
                    m_Alarm = true;
                }
                else
                {
                    m_Alarm = false;
                }
            }
            else
            {
                if (m_AccumAlarm > TimeDelay)
                {
                    m_Alarm = true;
                }
                else
                {
                    m_Alarm = false;
                }
            }
        }

        protected override void Load(DateTime currentTime, IReadOnlyDictionary<string, DerivedSignal> derivedsigs)
        {
        }

        protected override Result ComputeResult()
        {
            // Only the first target name is reported, the same one Load reads.
            return new AlarmResult(AnalyticName, m_UpdateTime, m_AlarmDef.TargetAnalyticNames[0], m_AlarmDef.TargetInputSubType, m_Alert, m_Alarm);
        }

        public override void ResetAnalytic()
        {
        }

        public override void ResetBuffers()
        {
        }
    }

    public class InverseTimeAlarmConstants
    {
        public InverseTimeAlarmConstants() { }
        static internal readonly int MINREPORTRATE = 1;
        /// <summary>
        /// Each Load adds this amount to the alert timer and the definite-time timer, and this
        /// amount times the clamped excess to the inverse-time timer.
        /// </summary>
        static internal readonly double TIMESTEP = 1.0;
        static internal readonly double BADDATATHRESHOLD = 30.0;

    }
}
