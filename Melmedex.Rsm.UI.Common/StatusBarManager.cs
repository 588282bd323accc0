using System;
using System.Collections.Generic;
using Melmedex.UI.Toolkit;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Utilities.Collections;

namespace Melmedex.Rsm.UI.Common
{
    /// <summary>
    /// Global mechanism for the overatching framework to show messages in the owner's status bars.
    /// </summary>
    internal class StatusBarManager
    {
        #region StatusMessageStack

        /// <summary>
        /// Simple stack of <see cref="StatusBarMessage"/> objects that mimics the status bar messages.
        /// The most recent message added will be shown. An empty or no stack implies no message.
        /// </summary>
        private class StatusMessageStack
        {
            /// <summary>
            /// Keyed by message id and kept in insertion order, so the last entry added is the one
            /// on top.
            /// </summary>
            private readonly OrderedDictionary<string, StatusBarMessage> _statusBarMessages;

            /// <summary>
            /// Constructor for StatusMessageStack.
            /// </summary>
            public StatusMessageStack()
            {
                _statusBarMessages = new OrderedDictionary<string, StatusBarMessage>();
            }

            /// <summary>
            /// Returns the (actual, not possible) number of messages in the stack.
            /// </summary>
            public int Count
            {
                get { return _statusBarMessages.Count; }
            }

            /// <summary>
            /// Returns the latest status message added to the stack.
            /// </summary>
            public StatusBarMessage Top
            {
                get
                {
                    // An empty stack yields null, which the manager then replaces with the "Ready"
                    // message.
                    return _statusBarMessages.Count > 0
                        ? _statusBarMessages[_statusBarMessages.Count - 1]
                        : null;
                }
            }

            /// <summary>
            /// Adds the message to the stack. This "activates" the message by setting
            /// its <see cref="StatusBarMessage.IsActive"/> property to <c>true</c>.
            /// </summary>
            /// <param name="statusMessage">Message to add to the top of the stack.</param>
            /// <returns>
            /// <c>true</c> if the message has been added, <c>false</c> if the message has
            /// already been added.
            /// </returns>
            /// <exception cref="ArgumentException">If a message with the same Id as the given message
            /// is already on the stack (which means someone "forgot" to remove it before it has been
            /// added again).</exception>
            public bool Add(StatusBarMessage statusMessage)
            {
                // A message that is already active is ignored rather than pushed twice; Add only
                // sets the flag, and the manager's RemoveMessage never clears it.
                if (statusMessage.IsActive)
                {
                    return false;
                }

                string id = statusMessage.Id;

                // A new message object that reuses an id still on the stack is rejected, so an id
                // always names at most one entry.
                if (_statusBarMessages.ContainsKey(id))
                {
                    throw new ArgumentException(
                        "Status {0} has to be removed before it could be placed again on the stack.", id);
                }

                // The flag is set before the entry is stored, so UpdateMessage on this instance
                // refreshes the bar from now on.
                statusMessage.IsActive = true;
                _statusBarMessages.Add(id, statusMessage);

                return true;
            }

            /// <summary>
            /// Removes the message with the given id from the stack if there is any.
            /// </summary>
            /// <param name="id">Id of the message to remove.</param>
            /// <returns>
            /// <c>true</c> if a message with the given id has been removed, <c>false</c> if no such
            /// message was found.
            /// </returns>
            public bool Remove(string id)
            {
                // Removing an id that is absent is not an error; the false result lets the caller
                // skip the refresh.
                if (_statusBarMessages.ContainsKey(id))
                {
                    _statusBarMessages.Remove(id);
                    return true;
                }

                return false;
            }
        }

        #endregion

        #region Member fields

        /// <summary>
        /// All of this state is static, so every window in the process shares one stack and one
        /// label.
        /// </summary>
        private static readonly StatusMessageStack _statusMessageStack = new StatusMessageStack();

        /// <summary>
        /// Shown whenever the stack is empty; it is never pushed itself.
        /// </summary>
        private static readonly StatusBarMessage _readyStatusMessage = new StatusBarMessage();
        private static readonly StatusBarLabel _statusBarLabel = new StatusBarLabel();

        /// <summary>
        /// Stays null until InitializeStatusBar runs; AddMessage checks it so messages created
        /// earlier are never pushed.
        /// </summary>
        private static Window _statusBarOwner = null;

        #endregion

        #region Pre-defined status IDs

        /// <summary>
        /// These hold localized texts, not fixed keys, and stay null until InitializeStatusBar has
        /// run LocalizeMessages.
        /// </summary>
        public static string IdBusy;
        public static string IdRefreshing;
        public static string IdRefreshingConfig;
        public static string IdRefreshingJobList;
        public static string IdRefreshingJobLog;
        public static string IdQueryingQueue;
        public static string IdQueryingAccounts;
        public static string IdSubmittingTest;

        #endregion

        #region Action delegates

        private static Action _addMessageCallback;
        private static Action _clearMessageCallback;

        #endregion

        /// <summary>
        /// Initialized the status bar to be used by this framework (actually by other classes).
        /// </summary>
        /// <param name="statusBarOwner">Form whose status bar is to be used.</param>
        /// <param name="addMessageCallback">Function called when the first status message is to be
        /// shown in the status bar in place of the default message.</param>
        /// <param name="clearMessageCallback">Function called when all messages have been removed
        /// again and the default message is to be shown again.</param>
        public static void InitializeStatusBar(
            Window statusBarOwner, Action addMessageCallback, Action clearMessageCallback)
        {
            // The overload below returns early on a second call, but the callbacks here are still
            // replaced each time.
            InitializeStatusBar(statusBarOwner);
            _addMessageCallback = addMessageCallback;
            _clearMessageCallback = clearMessageCallback;
        }

        /// <summary>
        /// Initialized the status bar to be used by this framework (actually by other classes).
        /// </summary>
        /// <param name="statusBarOwner">Form whose status bar is to be used.</param>
        public static void InitializeStatusBar(Window statusBarOwner)
        {
            // Only the first owner is kept; later calls neither move the label nor relocalize the
            // ids.
            if (_statusBarOwner != null)
            {
                return;
            }

            LocalizeMessages();

            // No-op callbacks let AddMessage and RemoveMessage call them without null checks.
            _addMessageCallback = _clearMessageCallback = DummyStatusBarMessageCallback;

            _statusBarLabel.Spring = true;
            _statusBarLabel.Width = 400;

            _statusBarOwner = statusBarOwner;
            _statusBarOwner.StatusBar.ShowGrip = true;

            // The shared label is added once, so it can only be shown by one status bar.
            _statusBarOwner.StatusBar.Items.Add(_statusBarLabel);
        }

        /// <summary>
        /// Sets the status message on the stack.
        /// </summary>
        /// <param name="statusId">String denoting the status. This is needed if the status is to be
        /// replaced or removed after some time.</param>
        /// <param name="statusText">Text to be set in the status. This is optional and depends
        /// on the application's global framework settings. Usually it is recommended to have
        /// a message to help users understand what is going on.</param>
        /// <param name="applyCursor">Value indicating if the cursor instance of the message should
        /// be applied to the owner form or not. It can make sense that the cursor is not applied
        /// if unrelated actions take place osimultaeously.</param>
        /// <returns>The created message.</returns>
        public static StatusBarMessage AddMessage(string statusId, string statusText, bool applyCursor = true)
        {
            var statusMessage = new StatusBarMessage(statusId, statusText, applyCursor);

            // When no owner is set, or the message is already active, it is returned without being
            // shown and its Dispose does nothing.
            if (_statusBarOwner != null && _statusMessageStack.Add(statusMessage))
            {
                // The callback fires only on the move from empty to one message, not on every
                // push.
                if (_statusMessageStack.Count == 1)
                {
                    _addMessageCallback();
                }

                RefreshStatusBar();
            }

            return statusMessage;
        }

        /// <summary>
        /// Removes a message from the stack if it was still active. Intended for use in
        /// <see cref="StatusBarMessage.Dispose(bool)"/> only.
        /// </summary>
        /// <param name="statusId">Status id of the message to remove.</param>
        internal static void RemoveMessage(string statusId)
        {
            // Unknown ids return early, so disposing twice never fires the clear callback twice.
            if (!_statusMessageStack.Remove(statusId))
            {
                return;
            }

            // The clear callback fires only when the last message has gone, before the label falls
            // back to "Ready".
            if (_statusMessageStack.Count == 0)
            {
                _clearMessageCallback();
            }

            RefreshStatusBar();
        }

        /// <summary>
        /// Refreshes the status bar. Intended for use in
        /// <see cref="StatusBarMessage.UpdateMessage(string)"/> only.
        /// </summary>
        internal static void RefreshStatusBar()
        {
            // The topmost message wins; with none left, the "Ready" message sets the image, text
            // and cursor.
            var statusMessage = _statusMessageStack.Top ?? _readyStatusMessage;

            _statusBarLabel.Text = statusMessage.Text;
            _statusBarLabel.Image = statusMessage.Image;

            // A message that opts out of the cursor leaves whatever cursor an earlier message set.
            if (statusMessage.ApplyCursor)
            {
                // This assumes InitializeStatusBar has run; UpdateMessage only gets here for
                // active messages, which need an owner.
                _statusBarOwner.Cursor = statusMessage.Cursor;
            }

            _statusBarOwner.StatusBar.Refresh();
        }

        /// <summary>
        /// Localize the pre-defined status Id's
        /// </summary>
        private static void LocalizeMessages()
        {
            IdBusy = Message.Format("Busy");
            IdRefreshing = Message.Format("Refreshing...");
            IdRefreshingConfig = Message.Format("Refreshing configuration...");
            IdRefreshingJobList = Message.Format("Refreshing job list...");
            IdRefreshingJobLog = Message.Format("Refreshing job log...");
            IdQueryingQueue = Message.Format("Querying queue properties...");
            IdQueryingAccounts = Message.Format("Querying accounts...");
            IdSubmittingTest = Message.Format("Submitting test...");
        }

        private static void DummyStatusBarMessageCallback()
        {
        }
    }
}
