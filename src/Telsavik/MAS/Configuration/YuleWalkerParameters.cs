using System;
using System.Xml.Linq;

namespace Telsavik.MAS.Configuration
{
    [Serializable]
    public sealed class YuleWalkerParameters : ModeEstimatorAlgorithmParameters
    {
        /// <summary>
        /// Values are stored as given; no check ties MAOrder to AROrder or NAutoC to a buffer size.
        /// </summary>
        public YuleWalkerParameters(int arorder, int maorder, int nautoc) 
        {
            this.AROrder = arorder;
            this.MAOrder = maorder;
            this.NAutoC = nautoc;   
        }

        /// <summary>
        /// Defaults used when no XML is supplied: AR order 18, MA order 8, 50 autocorrelation
        /// samples.
        /// </summary>
        public YuleWalkerParameters() 
        {
            this.AROrder = 18;
            this.MAOrder = 8;
            this.NAutoC = 50;
        }

        /// <summary>
        /// Gets the ar order, the model order 
        /// </summary>
        /// <value>The ar order.</value>
        public int AROrder { get; private set; }

        /// <summary>
        /// Gets the ma order, which must be less than 'p', which controls the dimensions of the outputted filters. 
        /// 'q' controls the time window over which the auto-correlation function of the data is computed.
        /// </summary>
        /// <value>The ma order.</value>
        public int MAOrder { get; private set; }
        
        /// <summary>
        /// Gets nautoc, the number of samples used to estimate the auto-correlation function of the data. 
        /// The bigger q is, the more accurate the results will tend to be. If the number of samples held in DataBuf is 204, q cannot be greater than 204. 
        /// (DataBuf is the Yule-Walker function argument) In practice, with a calm signal and a model order of 60, 
        /// at least 200 data samples are needed to get a good estimate for the envelope of the signal.
        /// </summary>
        /// <value>The nautoc.</value>
        public int NAutoC { get; private set; }

        /// <summary>
        /// Each child element must exist and hold an integer; a missing element or non-numeric text
        /// makes this throw instead of falling back to defaults.
        /// </summary>
        public static YuleWalkerParameters OfXml(XElement xel)
        {
            var p = int.Parse(xel.Element("arorder").Value);
            var q = int.Parse(xel.Element("maorder").Value);
            var d = int.Parse(xel.Element("nautoc").Value);

            return new YuleWalkerParameters(p, q, d);
        }

        /// <summary>
        /// Element names must match those read by OfXml so a written block round-trips to equal
        /// values.
        /// </summary>
        public override System.Xml.Linq.XElement ToXml()
        {
            return new XElement("yw",
                new XElement("arorder", this.AROrder.ToString()),
                new XElement("maorder", this.MAOrder.ToString()),
                new XElement("nautoc", this.NAutoC.ToString()));
        }
    }
}
