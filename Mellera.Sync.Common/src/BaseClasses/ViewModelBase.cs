/*
 * Base class for view models that report their life cycle through state properties and events:
 * work started, progress, completion, error, save, create, delete and edit. Each protected On...
 * method updates IsBusy, HasError or both, and sometimes ViewModelMessage, before it raises its
 * event, so subscribers already see the new state. IsBusy notifies only when its value changes,
 * while HasError notifies on every set. An error ends through OnViewModelWorkCompleted, so
 * completion handlers also run after a failure, with HasError still true.
 */
using log4net;
using System.Reflection;
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Mellera.Sync.Common.BaseClasses
{
    /// <summary>
    /// Carries the exception that OnViewModelError hands to ViewModelError subscribers.
    /// </summary>
    public class ViewModelErrorEventArgs : EventArgs
    {
        public Exception ViewModelException { get; set; }
        public ViewModelErrorEventArgs(Exception ex)
        {
            ViewModelException = ex;
        }
    }

    /// <summary>
    /// Carries the optional argument of OnViewModelEdit and OnViewModelEditAsync. It is null when
    /// the parameterless overload is used.
    /// </summary>
    public class ViewModelEditEventArgs : EventArgs
    {
        public object Arg { get; set; }
        public ViewModelEditEventArgs(object arg)
        {
            Arg = arg;
        }
    }

    public delegate void ViewModelErrorEventHandler(object sender, ViewModelErrorEventArgs e);
    public delegate void ViewModelEditEventHandler(object sender, ViewModelEditEventArgs e);
    /// <summary>
    /// A handler type that returns a Task, so OnViewModelEditAsync can await the subscriber.
    /// </summary>
    public delegate Task ViewModelEditAsyncEventHandler(object sender, ViewModelEditEventArgs e);

    public abstract class ViewModelBase : NotificationObject
    {
        #region Logger
        /// <summary>
        /// One static logger named after ViewModelBase, shared by all derived view models.
        /// OnViewModelError writes every reported exception to it.
        /// </summary>
        static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        /// <summary>
        /// Starts as null. The setter ignores blank values, so once a message is set it cannot be
        /// cleared through the property.
        /// </summary>
        private string m_ViewModelMessage;
        /// <summary>
        /// Starts as an empty string rather than null. After that, only non-blank values are
        /// stored.
        /// </summary>
        private string m_ViewModelCommand = string.Empty;
        private bool m_HasError;
        private bool m_IsBusy;

        public event EventHandler ViewModelSaved;
        public event EventHandler ViewModelCreated;
        public event EventHandler ViewModelDeleted;
        public event EventHandler ViewModelCreate;
        public event ProgressChangedEventHandler ViewModelWorking;
        public event EventHandler ViewModelWorkCompleted;
        public event ViewModelErrorEventHandler ViewModelError;
        public event ViewModelEditEventHandler ViewModelEdit;
        public event ViewModelEditAsyncEventHandler ViewModelEditAsync;

        public bool IsBusy
        {
            get { return m_IsBusy; }
            set
            {
                if (m_IsBusy != value)
                {
                    m_IsBusy = value;
                    // Notifies only on a real change. OnViewModelError and then
                    // OnViewModelWorkCompleted both set false, but only one notification is
                    // raised.
                    RaisePropertyChanged(() => IsBusy);
                }
            }
        }

        public bool HasError
        {
            get { return m_HasError; }
            set
            {
                // There is no equality check here, so every set raises a notification, even true
                // to true.
                m_HasError = value;
                RaisePropertyChanged(() => HasError);
            }
        }

        public string ViewModelMessage
        {
            get { return m_ViewModelMessage; }
            set
            {
                // Null, empty and whitespace-only values are dropped without notice, and the old
                // message stays.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    m_ViewModelMessage = value;
                    RaisePropertyChanged(() => ViewModelMessage);
                }
            }
        }

        public string ViewModelCommand
        {
            get { return m_ViewModelCommand; }
            set
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    m_ViewModelCommand = value;
                    RaisePropertyChanged(() => ViewModelCommand);
                }
            }
        }

        /// <summary>
        /// Logs the error and raises ViewModelError, then ends by calling OnViewModelWorkCompleted.
        /// HasError stays true until the next work, save or edit clears it.
        /// </summary>
        protected virtual void OnViewModelError(Exception ex)
        {
            // Busy is cleared before the handlers run, so an error subscriber sees the view model
            // idle and failed.
            IsBusy = false;
            HasError = true;

            logger.Error(ex);

            if (ViewModelError != null)
            {
                ViewModelError(this, new ViewModelErrorEventArgs(ex));
            }

            // Completion also follows an error. IsBusy is already false at this point, so the only
            // new effect is the ViewModelWorkCompleted event.
            OnViewModelWorkCompleted();
        }

        protected virtual void OnViewModelWorking(int progressPercentage = 0)
        {
            IsBusy = true;
            // Starting new work clears any earlier error flag.
            HasError = false;
            if (ViewModelWorking != null)
            {
                // The percentage is passed through unchecked and the user state is always null. A
                // call with no argument reports 0.
                ViewModelWorking(this, new ProgressChangedEventArgs(progressPercentage, null));
            }
        }

        protected virtual void OnViewModelWorkCompleted()
        {
            // HasError is left as it is, so after OnViewModelError it is still true when
            // completion subscribers run.
            IsBusy = false;
            if (ViewModelWorkCompleted != null)
            {
                ViewModelWorkCompleted(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// A call with no arguments binds to this overload rather than to the optional-parameter
        /// one.
        /// </summary>
        protected virtual void OnViewModelSaved()
        {
            // Passes null, which the blank check treats like an empty message, so ViewModelMessage
            // keeps its current text.
            OnViewModelSaved(null);
        }

        protected virtual void OnViewModelSaved(string message = "")
        {
            IsBusy = false;
            HasError = false;

            // Only a non-blank message replaces ViewModelMessage. A save without one leaves the
            // earlier message in place.
            if (!string.IsNullOrWhiteSpace(message))
            {
                ViewModelMessage = message;
            }

            if (ViewModelSaved != null)
            {
                ViewModelSaved(this, EventArgs.Empty);
            }
        }

        protected virtual void OnViewModelEdit()
        {
            OnViewModelEdit(null);
        }

        protected virtual void OnViewModelEdit(object arg = null)
        {
            // Editing clears the error flag but leaves IsBusy unchanged.
            HasError = false;

            if (ViewModelEdit != null)
            {
                ViewModelEdit(this, new ViewModelEditEventArgs(arg));
            }
        }

        protected virtual async Task OnViewModelEditAsync()
        {
            await OnViewModelEditAsync(null);
        }

        protected virtual async Task OnViewModelEditAsync(object arg = null)
        {
            HasError = false;

            if (ViewModelEditAsync != null)
            {
                // With several subscribers, the multicast call returns only the last handler's
                // Task, so only that one is awaited. With no subscribers, the method completes at
                // once.
                await ViewModelEditAsync(this, new ViewModelEditEventArgs(arg));
            }
        }

        protected virtual void OnViewModelCreated()
        {
            OnViewModelCreated(null);
        }

        /// <summary>
        /// Follows the same steps as OnViewModelSaved, but raises ViewModelCreated.
        /// </summary>
        protected virtual void OnViewModelCreated(string message = "")
        {
            IsBusy = false;
            HasError = false;

            if (!string.IsNullOrWhiteSpace(message))
            {
                ViewModelMessage = message;
            }

            if (ViewModelCreated != null)
            {
                ViewModelCreated(this, EventArgs.Empty);
            }
        }

        protected virtual void OnViewModelDeleted()
        {
            OnViewModelDeleted(null);
        }

        /// <summary>
        /// Follows the same steps for deletions and raises ViewModelDeleted.
        /// </summary>
        protected virtual void OnViewModelDeleted(string message = "")
        {
            IsBusy = false;
            HasError = false;

            if (!string.IsNullOrWhiteSpace(message))
            {
                ViewModelMessage = message;
            }

            if (ViewModelDeleted != null)
            {
                ViewModelDeleted(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Has no parameterless overload. It raises ViewModelCreate, which is a separate event from
        /// ViewModelCreated.
        /// </summary>
        protected virtual void OnViewModelCreate(string message = "")
        {
            IsBusy = false;
            HasError = false;

            if (!string.IsNullOrWhiteSpace(message))
            {
                ViewModelMessage = message;
            }

            if (ViewModelCreate != null)
            {
                ViewModelCreate(this, EventArgs.Empty);
            }
        }
    }
}
