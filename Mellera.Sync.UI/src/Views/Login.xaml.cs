/*
 * Hosts a browser sign-in window that completes an authorization-code login and reports the
 * outcome through a task. A caller builds it with the services, calls Start with the start page,
 * callback URI and state, then awaits Result. When the browser heads for the callback URI, the
 * navigating handler builds an authorize response from the URL fragment or from the page's input
 * fields. It then checks the state and exchanges the code inside a transaction scope. Both success
 * and failure close the window, the closing handler passes the flag to Result, and any failure is
 * kept in Error.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;
using System.Windows;
using System.Windows.Navigation;
using Mellera.Api4.Wrapper.Configuration;
using Mellera.Api4.Wrapper.Services;
using Mellera.Sync.Common.Helpers;
using Mellera.Sync.UI.Managers;
using log4net;

namespace Mellera.Sync.UI.Views
{
    using System.ComponentModel;

    using Mellera.Sync.Common.Utils;

    /// <summary>
    /// Interaction logic for Login.xaml
    /// </summary>
    public partial class Login : Window, IDisposable
    {
        private readonly IDialogManager m_DialogManager;

        private readonly IIdentityService m_IdentityService;
        private readonly IUsersService m_UserService;
        private readonly ITokenStore m_TokenStore;

        private readonly Client m_Client;
        private readonly ServiceOptions m_ServiceOptions;

        /// <summary>
        /// Outcome flag read when the window closes; it stays false unless the code exchange
        /// finishes without throwing.
        /// </summary>
        private bool m_Result;

        /// <summary>
        /// One source per window; its token is passed to the code exchange, and Cleanup cancels it.
        /// </summary>
        private CancellationTokenSource m_CancellationTokenSource;

        public Exception Error { get; private set; }

        private Uri _callbackUri;

        private string _state;

        /// <summary>
        /// Completed from the Closing handler with m_Result, so awaiting it waits until the window
        /// closes, for whatever reason.
        /// </summary>
        public TaskCompletionSource<bool> Result = new TaskCompletionSource<bool>();

        public Login()
        {
            InitializeComponent();
        }

        public Login(IDialogManager dialogManager, IIdentityService identityService, IUsersService userService, ITokenStore tokenStore, Client client, ServiceOptions serviceOptions)
            : this()
        {
            m_DialogManager = dialogManager;
            m_IdentityService = identityService;
            m_ServiceOptions = serviceOptions;
            m_Client = client;
            m_UserService = userService;
            m_TokenStore = tokenStore;

            m_CancellationTokenSource = new CancellationTokenSource();

            // Handlers are wired only in this constructor, so a window built with the
            // parameterless constructor never reacts to navigation or closing.
            webView.Navigating += WebView_Navigating;
            this.Closing += this.LoginWebView_Closing;
        }

        /// <summary>
        /// Call this after the service constructor; the navigating handler reads _callbackUri and
        /// _state, and a null callback makes the first navigation fail into the handler's catch,
        /// which closes the window.
        /// </summary>
        public void Start(Uri startUri, Uri callbackUri, string state)
        {
            _callbackUri = callbackUri;
            _state = state;
            webView.Navigate(startUri);
        }

        private async void WebView_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            try
            {
                if (e.Uri.ToString().StartsWith(_callbackUri.AbsoluteUri))
                {
                    var cancellationToken = m_CancellationTokenSource.Token;

                    IdentityModel.Client.AuthorizeResponse authorizeResponse; string code;

                    // A fragment means the response parameters are in the URL itself; otherwise
                    // they are read from the INPUT elements of the page that was loaded.
                    if (e.Uri.AbsoluteUri.Contains("#"))
                    {
                        authorizeResponse = new IdentityModel.Client.AuthorizeResponse(e.Uri.AbsoluteUri);
                    }
                    else
                    {
                        var elements = ((System.Collections.IEnumerable)((mshtml.IHTMLDocument3)((System.Windows.Controls.WebBrowser)sender).Document).getElementsByTagName("INPUT")).OfType<mshtml.IHTMLElement>();

                        // Builds a query string from name/value pairs: inputs code=abc and
                        // state=xyz give "?code=abc&state=xyz&", and trimming drops the final
                        // ampersand.
                        var data = "?";
                        foreach (var el in elements)
                        {
                            data += el.getAttribute("name", 0) + "=";
                            data += el.getAttribute("value", 0) + "&";
                        }

                        data = data.TrimEnd('&');

                        authorizeResponse = new IdentityModel.Client.AuthorizeResponse(data);
                    }

                    // Hidden before the exchange, so the browser page is no longer shown while the
                    // code is redeemed.
                    this.Visibility = Visibility.Hidden;

                    // A reply without the state of this request's URL is not the answer to it.
                    if (authorizeResponse.State != _state)
                    {
                        throw new InvalidOperationException("The sign-in reply does not carry the state of its request.");
                    }

                    code = authorizeResponse.Code;

                    // m_Result only becomes true after this returns; any exception reaches the
                    // catch, which records Error and closes with false.
                    await AuthenticateCodeAsync(code, _callbackUri.AbsoluteUri, cancellationToken);

                    m_Result = true;
                    this.Close();
                }
            }
            catch (Exception ex)
            {
                m_Result = false;

                Error = ex;

                this.Close();
            }
        }

        private async Task AuthenticateCodeAsync(string code, string redirectUri, CancellationToken cancellationToken)
        {
            // The Enabled flow option carries the ambient transaction across the awaits below;
            // leaving the using without Complete rolls back enlisted work.
            using (var tx = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
            {
                ApplicationHelper.SetIsResourceOwnerFlow(false);

                this.m_Client.SetClietnToCodeFlow();

                await this.m_IdentityService.AuthenticateAuthorizationCodeAsync(code, redirectUri, cancellationToken);

                // Read before the new user is fetched, so the stored account can be compared with
                // the one that just signed in.
                var currentAccountId = ApplicationHelper.GetAccountId();

                var identityToken = await this.m_IdentityService.GetIdentityTokenAsync(cancellationToken);

                // The API host comes from the identity token, and the base URI must be set before
                // GetMeAsync so that call reaches this host.
                var url = identityToken.WebUrlApi;
                ApplicationHelper.SetHostname(url);
                this.m_ServiceOptions.BaseUri = new Uri(url);

                var user = await this.m_UserService.GetMeAsync(cancellationToken);

                var accountId = user.Id;
                // Empty means no account is stored yet, so the first login adopts this user's id;
                // a different id deletes the stored tokens and throws, leaving the transaction
                // uncompleted.
                if (currentAccountId == Guid.Empty)
                {
                    ApplicationHelper.SetAccountId(accountId);
                }
                else if (currentAccountId != accountId)
                {
                    await this.m_TokenStore.DeleteAsync(default(CancellationToken));
                    throw new LoggedInToOtherAccountException();
                }

                tx.Complete();
            }
        }

        private void LoginWebView_Closing(object sender, CancelEventArgs e)
        {
            // Runs on every close path and completes Result with whatever flag was set before
            // Close.
            this.Result?.SetResult(m_Result);
        }

        #region IDispose implementation

        ~Login()
        {
            this.Cleanup();
        }
        /// <summary>
        /// Shared by the finalizer and Dispose: detaches both handlers, cancels and disposes the
        /// token source, disposes the browser and forces a collection, swallowing any exception.
        /// </summary>
        private void Cleanup()
        {
            try
            {
                webView.Navigating -= WebView_Navigating;
                this.Closing -= this.LoginWebView_Closing;

                m_CancellationTokenSource?.Cancel();
                m_CancellationTokenSource?.Dispose();

                webView?.Dispose();
                webView = null;
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
            catch
            {
                // catch anything so ~foo() doesn't fail
            }
        }
        private bool Disposed { get; set; }
        /// <summary>
        /// The Disposed flag, checked under the lock, makes repeat calls return early, and
        /// SuppressFinalize keeps the finalizer from running Cleanup again.
        /// </summary>
        public void Dispose()
        {
            lock (this)
            {
                if (Disposed)
                {
                    return;
                }
                this.Cleanup();
                this.Disposed = true;
                GC.SuppressFinalize(this);
            }
        }

        #endregion

        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }

    /// <summary>
    /// Thrown when the signed-in user's id differs from the stored account id, after the token
    /// store has been cleared.
    /// </summary>
    public class LoggedInToOtherAccountException : Exception
    {
        public LoggedInToOtherAccountException()
        {
        }
    }
}
