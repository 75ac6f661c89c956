/*
 * STAND-IN, not Microsoft's WebView2: a plain replacement for the WinForms assembly of the
 * Microsoft.Web.WebView2 package, so that SysaRio runs under Mono. The control draws nothing; it
 * only creates the stand-in CoreWebView2 (see ../Core/CoreWebView2.cs), whose page side is standard
 * input and output.
 */
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2();
            return Task.CompletedTask;
        }
    }
}
