/*
 * Holds the outcome of one alarm evaluation. The result name and time go to the base Result, and
 * the target analytic name, the band subtype read, and the alert and alarm flags are set once in
 * the constructor and exposed read-only.
 */
using System;

namespace Telsavik.MAS.InverseTimeAlarm
{
    public class AlarmResult : Result
    {
        private string m_TargetAnalyticName;
        private Configuration.InverseTimeAlarmSubType m_AnalyticSignalSubType;
        private bool m_Alert;
        private bool m_Alarm;

        public AlarmResult(string name, DateTime time, string targetname, Configuration.InverseTimeAlarmSubType subtype, bool alert, bool alarm)
            : base(name, time)
        {
            m_TargetAnalyticName = targetname;
            m_AnalyticSignalSubType = subtype;
            m_Alarm = alarm;
            m_Alert = alert;
        }

        public string TargetAnalyticName => m_TargetAnalyticName;

        public Configuration.InverseTimeAlarmSubType AnalyticSignalSubType => m_AnalyticSignalSubType;

        public bool Alert => m_Alert;

        public bool Alarm => m_Alarm;

    }

}
