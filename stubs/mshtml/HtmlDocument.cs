// Stand-in for the MSHTML interop assembly (Microsoft.mshtml), which no registry here serves:
// a plain declaration of the members Login calls to read the form-post INPUT elements.
// It is not a COM import, so the cast of a real browser document to it fails: on Windows,
// Mellera.Sync.UI.csproj builds against the real interop assembly (Microsoft.mshtml, which Visual
// Studio installs under Primary Interop Assemblies) where it is present, and against this elsewhere.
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
