using System;
using Melmedex.UI.Toolkit;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.UI.Common
{
    /// <summary>
    /// Simple class used to pass a desired status to the shared
    /// <see cref="StatusBarManager"/> class. Instances of this class are "pushed"
    /// onto a kind of stack by the manager.
    /// </summary>
    internal class StatusBarMessage : IDisposable
    {
        #region Constructors

        /// <summary>
        /// Initializes a mew instance of the <see cref="StatusBarMessage"/> class.
        /// </summary>
        public StatusBarMessage()
        {
            // This default form is the "Ready" message the manager shows when its stack is empty.
            IsActive = false;
            Id = "rsmDefault";
            Text = Message.Format("Ready");
            Image = SingleInstance.GetImage("RSM-Ready-16x16");
            Cursor = Cursors.Default;
            ApplyCursor = true;
        }

        /// <summary>
        /// Initializes a mew instance of the <see cref="StatusBarMessage"/> class.
        /// </summary>
        /// <param name="id">Id to identify the message.</param>
        /// <param name="text">Message text.</param>
        /// <param name="applyCursor">Indicates whether the default ("busy") cursor is to be
        /// shown.</param>
        public StatusBarMessage(string id, string text, bool applyCursor = true)
        {
            IsActive = false;
            Id = id;
            Text = text;
            Image = SingleInstance.GetImage("RSM-Busy-16x16");
            // Messages built this way show the busy cursor, unless applyCursor stops the manager
            // from applying it.
            Cursor = Cursors.Busy;
            ApplyCursor = applyCursor;
        }

        /// <summary>
        /// Initializes a mew instance of the <see cref="StatusBarMessage"/> class.
        /// </summary>
        /// <param name="id">Id to identify the message.</param>
        /// <param name="text">Message text.</param>
        /// <param name="image">Message image.</param>
        /// <param name="cursor">Message cursor.</param>
        public StatusBarMessage(string id, string text, Image image, Cursor cursor)
        {
            IsActive = false;
            Id = id;
            Text = text;
            Image = image;
            Cursor = cursor;
            ApplyCursor = true;
        }

        #endregion

        /// <summary>
        /// Allows to changed an already posted status message on the fly.
        /// </summary>
        public void UpdateMessage(string message)
        {
            // Text is always replaced; only the redraw depends on whether the message is being
            // shown.
            Text = message;

            // Only refresh if this message is currently active (i.e. on the stack)
            if (IsActive)
            {
                StatusBarManager.RefreshStatusBar();
            }
        }

        /// <summary>
        /// Indicates whether this status message is currently being shown in the
        /// status bar.
        /// </summary>
        public bool IsActive
        {
            get; set;
        }

        /// <summary>
        /// Gets the status message id to identify the message, e.g., when a new message
        /// is to be shown and the previous one is to be removed. While the id is an
        /// internal used string, it may also be used to find localized messages.
        /// </summary>
        public string Id
        {
            get; private set;
        }

        /// <summary>
        /// Gets the message text to show in the status bar.
        /// </summary>
        public string Text
        {
            get; private set;
        }

        /// <summary>
        /// Gets the message image to show in the status bar.
        /// </summary>
        public Image Image
        {
            get; private set;
        }

        /// <summary>
        /// Gets the application cursor to show while the message is active.
        /// </summary>
        public Cursor Cursor
        {
            get; private set;
        }

        /// <summary>
        /// Gets the value to indicate whether the <see cref="Cursor"/> property
        /// should be applied to the calling form or not. There may be situations
        /// in which this is not desired.
        /// </summary>
        public bool ApplyCursor
        {
            get; private set;
        }

        /// <summary>
        /// Disposes an instance of the <see cref="StatusBarMessage"/>
        /// class by removing it from the shared status stack.
        /// </summary>
        public void Dispose()
        {
            // No finalizer calls Dispose(false), so the removal below only happens through this
            // call, as in a using block.
            Dispose(true);
        }

        /// <summary>
        /// Disposes an instance of the <see cref="StatusBarMessage"/>
        /// class by removing it from the shared status stack.
        /// </summary>
        /// <param name="disposing">Value indicating whether the method
        /// has been invoked from <see cref="Dispose()"/> (indicated by
        /// <c>true</c>) or from the finalizer (<c>false</c>).</param>
        private void Dispose(bool disposing)
        {
            // Inactive messages, such as ones never shown, are left alone, so Dispose can safely
            // be called more than once.
            if (IsActive)
            {
                if (disposing)
                {
                    // Removal touches the shared stack, so it is done only on explicit disposal.
                    StatusBarManager.RemoveMessage(Id);
                }

                // Cleared after removal so that a later Dispose does nothing.
                IsActive = false;
            }
        }
    }
}
