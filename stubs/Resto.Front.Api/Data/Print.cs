// Stand-in for the iikoFront plug-in API: printers and printable documents.
using System.Xml.Linq;

namespace Resto.Front.Api.Data.Print
{
    /// <summary>Opaque handle of a printer queue.</summary>
    public interface IPrinterQueueRef
    {
    }

    /// <summary>A document in the host's print markup.</summary>
    public class Document
    {
        /// <summary>The markup (a <c>doc</c> root element).</summary>
        public XElement Markup { get; set; }
    }
}
