using System;
using System.Threading.Tasks;
using System.Windows;


namespace Mellera.Sync.UI.Managers
{
    /// <summary>
    /// Opens the app's dialogs and error toasters over an owner window.
    /// </summary>
    public interface IDialogManager
    {
        /// <summary>
        /// Show login dialog on given owner window.
        /// The login dialog can both be used to login or to create new account.
        /// </summary>
        /// <param name="owner">The parent window of the dialog.</param>
        /// <param name="username">Optional. Specify a username on which the username-field should be prefilled with anf locked to that value.</param>
        /// <param name="windowTitle">Optional. Specify a title text which should be shown in the title-bar of the login dialog</param>
        /// <returns>Result of the login window, true if logged in, false if user cancellen/closed dialog, null if unhandled exception is thrown internally.</returns>
        Task<bool?> ShowLoginDialog(Window owner, string username = null, string windowTitle = null);

        /// <summary>
        /// Show the "No license found"-dialog.
        /// </summary>
        /// <param name="owner"></param>
        void ShowNoLicenseDialog(Window owner);

        /// <summary>
        /// Show the activity log dialog.
        /// </summary>
        /// <param name="owner"></param>
        void ShowActivityLogDialog(Window owner);

        /// <summary>
        /// Show the "Share to other user" dialog with the supplied file as the selected file.
        /// Must be async due to some asynchrounous operations invoked from the dialog.
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="shareFile"></param>
        /// <returns></returns>
        Task ShowShareDialog(Window owner, string shareFile);

        /// <summary>
        /// Shows an error message toaster.
        /// </summary>
        /// <param name="owner">Parent window of the toaster.</param>
        /// <param name="exception">Exception whos message should be shown in the toaster.</param>
        void ShowErrorMessage(Window owner, Exception exception);

        /// <summary>
        /// Shows an error message toaster.
        /// </summary>
        /// <param name="owner">Parent window of the toaster.</param>
        /// <param name="message">Error message string.</param>
        void ShowErrorMessage(Window owner, string message);
    }
}
