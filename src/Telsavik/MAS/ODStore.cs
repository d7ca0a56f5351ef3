using System;
using Microsoft.FSharp.Core;
using Telsavik.MAS.Configuration;
using OD = Telsavik.MAS.OscillationDetector;

namespace Telsavik.MAS
{
    /// <summary>
    /// The two detectors of one line or branch: the MW detector and the angle-derivative detector,
    /// with the names of their embedded alarms per band and the logic that joins the two alarms.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.ObjectType)]
    public class ODStore
    {
        internal string branchid;
        internal OD.OscillationDetector mwod;
        internal FSharpOption<string>[] mwalarmnames;
        internal OD.OscillationDetector fod;
        internal FSharpOption<string>[] falarmnames;
        internal AlarmLogicOperators logic;

        public ODStore(string branchid, OD.OscillationDetector mwod, FSharpOption<string>[] mwalarmnames, OD.OscillationDetector fod, FSharpOption<string>[] falarmnames, AlarmLogicOperators logic)
        {
            this.branchid = branchid;
            this.mwod = mwod;
            this.mwalarmnames = mwalarmnames;
            this.fod = fod;
            this.falarmnames = falarmnames;
            this.logic = logic;
        }

        public AlarmLogicOperators LogicOperator
        {
            get
            {
                return this.logic;
            }
        }

        /// <summary>
        /// The current results of the MW detector (Item1) and of the angle-derivative detector (Item2).
        /// </summary>
        public Tuple<OD.ODResult, OD.ODResult> GetResults()
        {
            return new Tuple<OD.ODResult, OD.ODResult>((OD.ODResult)this.mwod.GetResult(), (OD.ODResult)this.fod.GetResult());
        }

        /// <summary>
        /// The alarm of band nBand (1 to 4; any other value means band 4) under the line's logic.
        /// </summary>
        public bool GetAlarm(int nBand)
        {
            var results = this.GetResults();
            bool mwalarm = ODStore.BandAlarm(results.Item1, this.mwalarmnames, nBand);
            bool falarm = ODStore.BandAlarm(results.Item2, this.falarmnames, nBand);
            if (this.logic == AlarmLogicOperators.MWOnly)
            {
                return mwalarm;
            }
            else if (this.logic == AlarmLogicOperators.ADOnly)
            {
                return falarm;
            }
            return mwalarm && falarm;
        }

        internal static bool BandAlarm(OD.ODResult result, FSharpOption<string>[] names, int nBand)
        {
            int band = (nBand >= 1 && nBand <= 4) ? nBand : 4;
            FSharpOption<string> name = names[band - 1];
            if (name == null)
            {
                return false;
            }
            var energyband = band == 1 ? result.Band1Energy : band == 2 ? result.Band2Energy : band == 3 ? result.Band3Energy : result.Band4Energy;
            bool alarm;
            return energyband.Alarms.TryGetValue(name.Value, out alarm) && alarm;
        }
    }
}
