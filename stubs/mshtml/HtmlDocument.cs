// Stand-in for the MSHTML interop assembly (Microsoft.mshtml), which no registry here serves:
// a plain declaration of the members Login calls to read the form-post INPUT elements.
// It is not a COM import; on Windows the real interop assembly takes its place.
using System.Collections;

namespace mshtml
{
    public interface IHTMLDocument3
    {
        IHTMLElementCollection getElementsByTagName(string v);
    }

    public interface IHTMLElementCollection : IEnumerable
    {
    }

    public interface IHTMLElement
    {
        object getAttribute(string strAttributeName, int lFlags = 0);
    }
}
