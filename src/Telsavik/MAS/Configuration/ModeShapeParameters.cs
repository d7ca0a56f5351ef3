/*
 * Holds an MSCThreshold value and two lists of signal names, shapes and shape references, and
 * converts them to and from a shapeinfo element. OfXml goes through the three-argument
 * constructor, which drops duplicates and adds any reference missing from the shapes. The
 * two-argument constructor copies its lists unchanged and uses threshold 0.25.
 */
using System;
using System.Globalization;
using System.Xml.Linq;
using System.Collections.Generic;
using Common.Logging;

namespace Telsavik.MAS.Configuration
{
    [Serializable]
    public sealed class ModeShapeParameters
    {
        /// <summary>
        /// Used only by the three-argument constructor to report duplicates and added references.
        /// </summary>
        private ILog _log = LogManager.GetLogger("MASConfiguration");

        /// <summary>
        /// Duplicates are dropped with one warning per extra copy, and any reference not among the
        /// shapes is added to them, so references end up a subset of shapes. Example: shapes A, A,
        /// B with refs C give shapes A, B, C, refs C and one duplicate warning. List order follows
        /// HashSet enumeration, not input order.
        /// </summary>
        public ModeShapeParameters(double mscthreshold, IEnumerable<string> shapenames, IEnumerable<string> shaperefnames)
        {
            var shapeSet = new HashSet<string>();
            foreach (var item in shapenames)
            {
                if (!shapeSet.Add(item))
                {
                    _log.WarnFormat("Duplicate shape '{0}' was ignored.", item);
                }
            }

            var shapeRefSet = new HashSet<string>();
            foreach (var item in shaperefnames)
            {
                if (!shapeRefSet.Add(item))
                {
                    _log.WarnFormat("Duplicate shape reference '{0}' was ignored.", item);
                }
            }

            if (!shapeRefSet.IsSubsetOf(shapeSet))
            {
                _log.WarnFormat("Not all shape reference names were included in the set of shape names. The missing ref names were added.");

                shapeSet.UnionWith(shaperefnames);
            }

            this.MSCThreshold = mscthreshold;
            this.DerivedSignalNamesForShape = new List<string>(shapeSet);
            this.DerivedSignalNamesForShapeReference = new List<string>(shapeRefSet);
        }

        /// <summary>
        /// There is no deduplication or subset step here. Build in ModeMeterParamDefinition checks
        /// the subset rule for shapes made this way.
        /// </summary>
        public ModeShapeParameters(IEnumerable<string> shapenames, IEnumerable<string> shaperefnames)
        {
            this.MSCThreshold = .25;
            this.DerivedSignalNamesForShape = new List<string>(shapenames);
            this.DerivedSignalNamesForShapeReference = new List<string>(shaperefnames);
        }

        public double MSCThreshold { get; private set; }
        public List<string> DerivedSignalNamesForShape { get; private set; }
        public List<string> DerivedSignalNamesForShapeReference { get; private set; }

        /// <summary>
        /// A missing mscthreshold gives 0.25. Reference names are read only when shapenames exists,
        /// so a shaperefnames element without it is ignored.
        /// </summary>
        public static ModeShapeParameters OfXml(XElement xel)
        {
            double mscthreshold = .25;
            if (xel.Element("mscthreshold") != null)
            {
                mscthreshold = double.Parse(xel.Element("mscthreshold").Value, CultureInfo.InvariantCulture);
            }

            var dsnames = new List<string>();
            var dsrefnames = new List<string>();
            if (xel.Element("shapenames") != null)
            {
                foreach (var itemdsname in xel.Element("shapenames").Descendants("name"))
                {
                    dsnames.Add(itemdsname.Value);
                }

                if (xel.Element("shaperefnames") != null)
                {
                    foreach (var itemdsrefname in xel.Element("shaperefnames").Descendants("name"))
                    {
                        dsrefnames.Add(itemdsrefname.Value);
                    }
                }
            }
            var shape = new ModeShapeParameters(mscthreshold, dsnames, dsrefnames);

            return shape;
        }

        /// <summary>
        /// All three child elements are written even when the lists are empty, so OfXml reads back
        /// the same threshold and names.
        /// </summary>
        public XElement ToXml()
        {
            var shapelist = new XElement("shapenames");
            foreach (var item in this.DerivedSignalNamesForShape)
            {
                var n = new XElement("name", item);
                shapelist.Add(n);
            }

            var shaperefslist = new XElement("shaperefnames");
            foreach (var item in this.DerivedSignalNamesForShapeReference)
            {
                var n = new XElement("name", item);
                shaperefslist.Add(n);
            }

            var top = new XElement(
                "shapeinfo",
                new XElement("mscthreshold", MSCThreshold.ToString(CultureInfo.InvariantCulture)));
            top.Add(shapelist);
            top.Add(shaperefslist);

            return top;
        }
    }
}
