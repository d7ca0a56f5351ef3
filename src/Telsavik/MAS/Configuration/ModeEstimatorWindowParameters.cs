/*
 * Describes one analysis window: its size in samples, a trigger energy and the estimator parameter
 * sets to run in it. OfXml reads the size and trigger from attributes and builds one estimator
 * entry per "yw" or "ls" child. ToXml writes the attributes back and appends each estimator's own
 * ToXml output. Both constructors copy the caller's estimator sequence into a new list.
 */
using System;
using System.Globalization;
using System.Xml.Linq;
using System.Collections.Generic;

namespace Telsavik.MAS.Configuration
{
    /// <summary>
    /// Defines how to configure each window in each time scale into which the MAS X SDK subdivides the input signals when performing mode estimation.
    /// </summary>
    /// <remarks>This class is made immutable after a successful build to avoid issues with cache invalidation elsewhere in the system.</remarks>
    [Serializable]
    public class ModeEstimatorWindowParameters
    {

        /// <summary>
        /// The int trigger is widened to double, so 5 is stored as 5.0.
        /// </summary>
        public ModeEstimatorWindowParameters(int windowsize, int trigger, IEnumerable<ModeEstimatorAlgorithmParameters> estimators)
        {
            WindowSize = windowsize;
            TriggerEnergy = trigger;
            EstimatorParameters = new List<ModeEstimatorAlgorithmParameters>(estimators);
        }

        public ModeEstimatorWindowParameters(int windowsize, double trigger, IEnumerable<ModeEstimatorAlgorithmParameters> estimators)
        {
            WindowSize = windowsize;
            TriggerEnergy = trigger;
            EstimatorParameters = new List<ModeEstimatorAlgorithmParameters>(estimators);
        }

        public int WindowSize { get; private set; }

        public double TriggerEnergy { get; private set; }

        public List<ModeEstimatorAlgorithmParameters> EstimatorParameters { get; private set; }

        public static ModeEstimatorWindowParameters OfXml(XElement xel)
        {
            int windowsize = int.Parse(xel.Attribute("size").Value);
            // A missing attribute throws, but an unparseable trigger makes TryParse set the out
            // value to 0, so the -1 start value never survives.
            double trigger = -1; double.TryParse(xel.Attribute("trigger").Value, NumberStyles.Float, CultureInfo.InvariantCulture, out trigger);
            List<ModeEstimatorAlgorithmParameters> estimators = new List<ModeEstimatorAlgorithmParameters>();
            // All "yw" entries are added before all "ls" entries whatever their document order, so
            // ls, yw, ls comes back from ToXml as yw, ls, ls.
            foreach (XElement alginst in xel.Elements("yw"))
            {
                estimators.Add(YuleWalkerParameters.OfXml(alginst));
            }
            foreach (XElement alginst in xel.Elements("ls"))
            {
                estimators.Add(LeastSquaresParameters.OfXml(alginst));
            }

            return new ModeEstimatorWindowParameters(windowsize, trigger, estimators);
        }

        public XElement ToXml()
        {
            // The trigger is written with the invariant culture, matching the invariant-culture
            // parse in OfXml.
            XElement xel = new XElement("window", new XAttribute("size", WindowSize.ToString()), new XAttribute("trigger", TriggerEnergy.ToString(CultureInfo.InvariantCulture)));
            foreach (ModeEstimatorAlgorithmParameters param in EstimatorParameters)
            {
                xel.Add(param.ToXml());
            }
            return xel;
        }
    }
}
