/*
 * Shows the application's dialogs and error boxes. Each dialog window is resolved from the IoC
 * container and kept in a field while it is open. Its Closed handler releases it from the
 * container and clears the field, so a request while that window is open does nothing.
 * ShowLoginDialog runs a browser-style OAuth authorization-code sign-in and repeats it until the
 * dialog gives a result. ShowErrorMessage maps exceptions to localized messages by type and status
 * code, and a flag stops a second error box from opening while one is shown.
 */
using log4net;
using System;
using Mellera.Sync.UI.Views;
using System.Windows;
using Mellera.Sync.Common.Helpers;
using Mellera.Sync.BaseResources;
using Mellera.Api4.Wrapper.Exceptions;
using Mellera.Sync.Common.Ioc;
using System.Net.Http;
using Mellera.Sync.Exceptions;
using Mellera.Sync.Common.Exceptions;
using System.Threading.Tasks;
using System.Reflection;

namespace Mellera.Sync.UI.Managers
{
    public class DialogManager : IDialogManager
    {
        /// <summary>
        /// True only while MessageBox.Show is running. Calls that arrive during the modal box's
        /// message loop return at once instead of stacking boxes.
        /// </summary>
        private bool m_IsShowingErrorMessage;
        /// <summary>
        /// These fields hold the open dialog instances; null means no dialog of that kind is open.
        /// </summary>
        private Share m_ShareDialogInstance;
        private Login m_LoginInstance;
        private NoLicense m_NoLicenseInstance;
        private ActivityLog m_ActivityLogDialogInstance;

        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public void ShowActivityLogDialog(Window owner)
        {
            try
            {
                
                // ShowDialog blocks until the window closes, and by then the Closed handler has
                // already cleared the field.
                if(m_ActivityLogDialogInstance == null)
                {
                    var dialog = Container.Instance.Resolve<ActivityLog>();
                    dialog.Closed += (d, e) =>
                    {
                        // Release reads the field, so it must run before the field is set to null.
                        Container.Instance.Release(m_ActivityLogDialogInstance);
                        m_ActivityLogDialogInstance = null;
                    };
                    m_ActivityLogDialogInstance = dialog;

                    dialog.Owner = owner;
                    dialog.ShowDialog();
                }
                

            }
            catch(Exception ex)
            {
                // Failures while resolving or showing the window are logged and shown to the user,
                // not thrown to the caller.
                Logger.Error(ex);
                this.ShowErrorMessage(owner, ex);
            }
        }

        public async Task ShowShareDialog(Window owner, string shareFile)
        {
            try
            {
                if (m_ShareDialogInstance == null)
                {
                    var dialog = Container.Instance.Resolve<Share>();
                    dialog.Closed += (d, e) =>
                    {
                        Container.Instance.Release(m_ShareDialogInstance);
                        m_ShareDialogInstance = null;
                    };

                    m_ShareDialogInstance = dialog;

                    dialog.Owner = owner;
                    // Topmost is turned on around Show, Focus and Activate and then off again.
                    // This brings the modeless window to the front once without keeping it above
                    // other windows.
                    dialog.Topmost = true;
                    dialog.Show();
                    dialog.Focus();
                    dialog.Activate();
                    dialog.Topmost = false;
                    // The field is already set when this await starts, so another call during
                    // loading returns at once. An exception from the load is caught below and
                    // shown as an error.
                    await dialog.ViewModel.LoadViewModelData(shareFile);
                }

            }
            catch(Exception ex)
            {
                Logger.Error(ex);
                this.ShowErrorMessage(owner, ex);
            }
        }

        /// <summary>
        /// Returns null without showing anything when a login window is already open. Otherwise a
        /// fresh window opens on each pass until a pass ends with a non-null result.
        /// </summary>
        public async Task<bool?> ShowLoginDialog(Window owner, string username = null, string windowTitle = null)
        {
            bool? result = null;

            if (m_LoginInstance == null)
            {
                while (result == null)
                {
                    // Each pass builds a new window with a new state and nonce, and the window is
                    // disposed at the end of the pass.
                    using (var dialog = Container.Resolve<Login>())
                    {
                        // With no username given, an empty string is passed as the login hint.
                        if (username == null)
                        {
                            username = string.Empty;
                        }

                        if(windowTitle != null)
                        {
                            dialog.Title = windowTitle;
                        }

                        dialog.Closed += (d, e) =>
                        {
                            Container.Instance.Release(m_LoginInstance);
                            m_LoginInstance = null;
                        };

                        m_LoginInstance = dialog;

                        dialog.Owner = owner;

                        // The redirect here must equal the one passed to Start below, or the
                        // dialog cannot match the redirect that carries the code. The state is
                        // new for each request, and the dialog takes only a reply that carries it.
                        var state = IdentityModel.CryptoRandom.CreateUniqueId();
                        // The IdentityModel arguments are client winsync, the code response type,
                        // the listed scopes, the redirect, the state, a new nonce, the username as
                        // login hint, prompt "login", and the form_post response mode.
                        var url =
                            IdentityModel.Client.RequestUrlExtensions.CreateAuthorizeUrl(new IdentityModel.Client.RequestUrl(ConfigurationHelper.Hostname + "connect/authorize"),
                                "winsync", "code", "api4 openid api4.settings offline_access",
                                "oob://localhost/mellera.webview.sync",
                                state, IdentityModel.CryptoRandom.CreateUniqueId(),
                                username, null, "login", "form_post");

                        dialog.Show();
                        dialog.Start(new Uri(url), new Uri("oob://localhost/mellera.webview.sync"), state);
                        // Waits for the dialog to complete its result; dialog.Error is checked
                        // afterwards whatever that result is.
                        result = await dialog.Result.Task;

                        // For a wrong-account sign-in, the user may delete the application
                        // settings, and the pass then ends with false. Answering No, or a failure
                        // while deleting, leaves result null, so the login opens again.
                        if (dialog.Error is LoggedInToOtherAccountException)
                        {
                            result = null;
                            if (MessageBox.Show(ResourceHelper.ErrorMsg_General_GeneralError_LoggedInToOtherAccountMessage, ResourceHelper.ErrorMsg_Title, MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.Yes)
                            {
                                try
                                {
                                    ApplicationHelper.DeleteApplicationSettings();
                                    result = false;
                                }
                                catch (Exception ex)
                                {
                                    Logger.Error("Could not unlink", ex);
                                }
                            }
                        }
                        else if(dialog.Error != null)
                        {
                            // Any other dialog error is logged and shown. The null result makes
                            // the loop open a new login window.
                            result = null;
                            Logger.Error(dialog.Error);
                            ShowErrorMessage(owner, dialog.Error);
                        }
                            

                    }
                }
            }

            return result;
        }

        public void ShowNoLicenseDialog(Window owner)
        {
            // A second call while the dialog is open does nothing.
            if(m_NoLicenseInstance == null)
            {
                var dialog = Container.Instance.Resolve<NoLicense>();

                dialog.Closed += (d, e) =>
                {
                    Container.Instance.Release(m_NoLicenseInstance);
                    m_NoLicenseInstance = null;
                };

                m_NoLicenseInstance = dialog;

                dialog.Owner = owner;

                // This blocks until the window closes, so the Closed handler has cleared the field
                // by the time the method returns.
                dialog.ShowDialog();
                
            }
        }

        /// <summary>
        /// Dispatches on the runtime exception type to the typed overloads below. Cancellations
        /// show nothing, and any type not listed gets the general message.
        /// </summary>
        public void ShowErrorMessage(Window owner, Exception exception)
        {
            {
                if (exception is SyncEngineException)
                {
                    this.ShowErrorMessage(owner, (SyncEngineException)exception);
                }
                else if (exception is ApiException)
                {
                    this.ShowErrorMessage(owner, (ApiException)exception);
                }
                else if (exception is SyncClientException)
                {
                    this.ShowErrorMessage(owner, (SyncClientException)exception);
                }
                else if (exception is HttpRequestException)
                {
                    this.ShowErrorMessage(owner, (HttpRequestException)exception);
                }
                else if (exception is UnSuccessfulSyncFolderDeleteInMoveSyncFolderOperationException)
                {
                    // This exception type maps to a single fixed message, whatever its contents.
                    ShowErrorMessage(owner, ResourceHelper.ErrorMsg_AccountSettings_UnSuccessfulSyncFolderDeleteInMoveSyncFolderOperationException_Message);
                }
                else if(exception is OperationCanceledException)
                {
                    // Operation cancellations end here without any message box.
                    return;
                }
                else
                {
                    ShowErrorMessage(owner);
                }

            }
        }

        /// <summary>
        /// Every error path in this class ends in this overload; a null message falls back to the
        /// general error text.
        /// </summary>
        public void ShowErrorMessage(Window owner, string message = null)
        {
            if (m_IsShowingErrorMessage)
            {
                return;
            }

            if (message == null)
            {
                message = ResourceHelper.ErrorMsg_GeneralError_Message;
            }

            try
            {
                // The flag is cleared in finally, so an exception from MessageBox.Show cannot
                // block every later error box.
                m_IsShowingErrorMessage = true;

                MessageBox.Show(message, ResourceHelper.ErrorMsg_Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                m_IsShowingErrorMessage = false;
            }
        }

        /// <summary>
        /// Every HTTP request failure is shown as a connection error; the exception's details are
        /// not used.
        /// </summary>
        private void ShowErrorMessage(Window owner, HttpRequestException exception)
        {
            this.ShowErrorMessage(owner, ResourceHelper.ErrorMsg_General_ConnectionError_Message);
        }

        /// <summary>
        /// Maps API status codes to messages. The two license codes reuse the out-of-license and
        /// license-not-found texts, and codes not listed get the general text.
        /// </summary>
        private void ShowErrorMessage(Window owner, ApiException exception)
        {
            string message;
            switch (exception.StatusCode)
            {
                case Api4.Wrapper.Exceptions.StatusCode.Unauthorized:
                    message = ResourceHelper.ErrorMsg_General_Unauthorized_Message;
                    break;
                case Api4.Wrapper.Exceptions.StatusCode.AccountLocked:
                    message = ResourceHelper.ErrorMsg_General_AccountLocked_Message;
                    break;
                case Api4.Wrapper.Exceptions.StatusCode.BruteForceLocked:
                    message = ResourceHelper.ErrorMsg_General_BruteForceLocked_Message;
                    break;
                case Api4.Wrapper.Exceptions.StatusCode.ServiceUnavailable:
                    message = ResourceHelper.ErrorMsg_General_ServiceUnavailable_Message;
                    break;
                case Api4.Wrapper.Exceptions.StatusCode.InsufficientStorage:
                    message = ResourceHelper.ErrorMsg_General_InsufficientStorage_Message;
                    break;
                case Api4.Wrapper.Exceptions.StatusCode.OutOfSyncLicense:
                    message = ResourceHelper.ErrorMsg_General_OutOfLicense_Message;
                    break;
                case Api4.Wrapper.Exceptions.StatusCode.InvalidSyncLicense:
                    message = ResourceHelper.ErrorMsg_General_LicenseNotFound_Message;
                    break;
                case Api4.Wrapper.Exceptions.StatusCode.DuplicateSyncClientName:
                    message = ResourceHelper.ErrorMsg_General_DuplicateClientName_Message;
                    break;
                case Api4.Wrapper.Exceptions.StatusCode.MissingSyncProduct:
                    message = ResourceHelper.ErrorMsg_General_MissingProduct_Message;
                    break;
                case Api4.Wrapper.Exceptions.StatusCode.LockedDueToPayment:
                    message = ResourceHelper.ErrorMsg_General_LockedDueToPayment_Message;
                    break;
                case Api4.Wrapper.Exceptions.StatusCode.ProxyAuthenticationRequired:
                    message = ResourceHelper.ErrorMsg_General_ProxyAuthenticationRequired_Message;
                    break;
                case Api4.Wrapper.Exceptions.StatusCode.InternalServerError:
                    message = ResourceHelper.ErrorMsg_General_InternalServerError_Message;
                    break;
                default:
                    message = ResourceHelper.ErrorMsg_GeneralError_Message;
                    break;
            }

            this.ShowErrorMessage(owner, message);
        }

        /// <summary>
        /// Maps sync-engine status codes to user messages. ConnectionError is shown as a connection
        /// problem. Codes not listed get the general text.
        /// </summary>
        private void ShowErrorMessage(Window owner, SyncEngineException exception)
        {
            String message;
            switch (exception.StatusCode)
            {
                case Sync.Exceptions.StatusCode.ConnectionError:
                    message = ResourceHelper.ErrorMsg_General_ConnectionError_Message;
                    break;
                case Sync.Exceptions.StatusCode.Unauthorized:
                    message = ResourceHelper.ErrorMsg_General_Unauthorized_Message;
                    break;
                case Sync.Exceptions.StatusCode.AccountLocked:
                    message = ResourceHelper.ErrorMsg_General_AccountLocked_Message;
                    break;
                case Sync.Exceptions.StatusCode.BruteForceLocked:
                    message = ResourceHelper.ErrorMsg_General_BruteForceLocked_Message;
                    break;
                case Sync.Exceptions.StatusCode.ServiceUnavailable:
                    message = ResourceHelper.ErrorMsg_General_ServiceUnavailable_Message;
                    break;
                case Sync.Exceptions.StatusCode.InsufficientStorage:
                    // This case takes the application state text, not the InsufficientStorage
                    // error message used for the API exception.
                    message = ResourceHelper.ApplicationStateText_InsufficientStorage;
                    break;
                case Sync.Exceptions.StatusCode.OutOfLicense:
                    message = ResourceHelper.ErrorMsg_General_OutOfLicense_Message;
                    break;
                case Sync.Exceptions.StatusCode.LicenseNotFound:
                    message = ResourceHelper.ErrorMsg_General_LicenseNotFound_Message;
                    break;
                case Sync.Exceptions.StatusCode.DuplicateClientName:
                    message = ResourceHelper.ErrorMsg_General_DuplicateClientName_Message;
                    break;
                case Sync.Exceptions.StatusCode.MissingProduct:
                    message = ResourceHelper.ErrorMsg_General_MissingProduct_Message;
                    break;
                case Sync.Exceptions.StatusCode.InternalServerError:
                    message = ResourceHelper.ErrorMsg_General_InternalServerError_Message;
                    break;
                case Sync.Exceptions.StatusCode.LockedDueToPayment:
                    message = ResourceHelper.ErrorMsg_General_LockedDueToPayment_Message;
                    break;
                case Sync.Exceptions.StatusCode.AccountHasExpired:
                    message = ResourceHelper.ErrorMsg_General_AccountHasExpired_Message;
                    break;
                case Sync.Exceptions.StatusCode.ConstraintError:
                    message = ResourceHelper.ErrorMsg_General_ConstraintError_Message;
                    break;
                default:
                    message = ResourceHelper.ErrorMsg_GeneralError_Message;
                    break;
            }

            this.ShowErrorMessage(owner, message);
        }

        /// <summary>
        /// Only AccountIdDoesNotMatch has its own message; every other client status code gets the
        /// general text.
        /// </summary>
        private void ShowErrorMessage(Window owner, SyncClientException exception)
        {
            string message;
            switch (exception.StatusCode)
            {
                case Common.Exceptions.StatusCode.AccountIdDoesNotMatch:
                    message = ResourceHelper.ErrorMsg_LoginError_AccountIdDoesNotMatch_Message;
                    break;
                default:
                    message = ResourceHelper.ErrorMsg_GeneralError_Message;
                    break;
            }

            this.ShowErrorMessage(owner, message);
        }
    }
}
