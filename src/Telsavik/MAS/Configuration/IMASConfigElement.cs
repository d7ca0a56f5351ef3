/*
 * Named configuration item that can render itself as an XML element.
 */
using System.Xml.Linq;

namespace Telsavik.MAS.Configuration
{
    public interface IMASConfigElement
    {
        string Name { get; }

        XElement ToXml();
    }
}
