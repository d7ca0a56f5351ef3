/*
 * Holds the three integer orders of a least-squares mode estimator and moves them to and from an
 * "ls" XML element; the abstract base only requires each estimator's parameter set to write itself
 * as XML, which the window parameters call when saving.
 */
using System;
using System.Xml.Linq;

namespace Telsavik.MAS.Configuration
{
  [Serializable]
  public sealed class LeastSquaresParameters : ModeEstimatorAlgorithmParameters
  {
    public LeastSquaresParameters(int arorder, int maorder, int xorder)
    {
      AROrder = arorder;
      MAOrder = maorder;
      XOrder = xorder;
    }

    /// <summary>
    /// Used when no orders are given, so ToXml of such an instance writes arorder 20, maorder 5 and
    /// xorder 5.
    /// </summary>
    public LeastSquaresParameters()
    {
      AROrder = 20;
      MAOrder = 5;
      XOrder = 5;
    }

    public int AROrder { get; private set; }

    public int MAOrder { get; private set; }

    public int XOrder { get; private set; }

    /// <summary>
    /// A missing child element makes Element return null and the Value access throw. Orders are not
    /// range-checked, so zero or negative values pass through.
    /// </summary>
    public static LeastSquaresParameters OfXml(XElement xel)
    {
      int arorder = int.Parse(xel.Element("arorder").Value);
      int maorder = int.Parse(xel.Element("maorder").Value);
      int xorder = int.Parse(xel.Element("xorder").Value);
      return new LeastSquaresParameters(arorder, maorder, xorder);
    }

    public override XElement ToXml()
    {
      return new XElement("ls", 
        new XElement("arorder", AROrder.ToString()),
        new XElement("maorder", MAOrder.ToString()),
        new XElement("xorder", XOrder.ToString()));
    }
  }

  public abstract class ModeEstimatorAlgorithmParameters
  {
    public ModeEstimatorAlgorithmParameters()
    {
    }

    public abstract XElement ToXml();
  }
}
