/*
 * Generic wizard page that holds its wizard, its position in that wizard, an optional header
 * control and a set of navigation events. The wizard names the page through SetName, which looks
 * up the index and then calls NotifyIndexSet, so Index is -1 until then. The validation,
 * completion and apply hooks are virtual with permissive defaults: a page is valid and complete
 * unless a subclass overrides them. Each On... method raises its matching event only when handlers
 * are attached.
 */
namespace Melmedex.Rsm.UI.Core.Panels
{
    using System;
    using Melmedex.UI.Toolkit;
    using Melmedex.UI.Toolkit.Drawing;

    public class WizardPage
    {
        #region Fields, properties, constructors

        private string _name;
        /// <summary>
        /// -1 until SetName assigns a position.
        /// </summary>
        private int _index = -1;

        protected Control _pageHeader;
        /// <summary>
        /// Default header size in pixels; InitializeHeader can only enlarge these values.
        /// </summary>
        protected int _headerWidth = 300;
        protected int _headerHeight = 64;

        private WizardPanel _wizard;

        public string Name
        {
            get
            {
                return _name;
            }
        }

        public int Index
        {
            get
            {
                return _index;
            }
        }

        public string Title
        {
            get;
            private set;
        }

        public string SubTitle
        {
            get;
            private set;
        }

        public Control PageBody
        {
            get;
            protected set;
        }

        public int Width
        {
            get;
            protected set;
        }

        public int Height
        {
            get;
            protected set;
        }

        public Control PageHeader
        {
            get
            {
                return _pageHeader;
            }
        }

        public int HeaderWidth
        {
            get
            {
                return _headerWidth;
            }
        }

        public int HeaderHeight
        {
            get
            {
                return _headerHeight;
            }
        }

        public WizardPanel Wizard
        {
            get
            {
                return _wizard;
            }
        }

        /// <summary>
        /// The header is built only when a title is given. Width and Height start at the same 300
        /// by 64 defaults as the header size.
        /// </summary>
        public WizardPage(WizardPanel wizard, string title, string subtitle)
        {
            Width = 300;
            Height = 64;

            _wizard = wizard;
            Title = title;
            SubTitle = subtitle;

            if (Title != null)
            {
                InitializeHeader();
            }
        }

        public WizardPage(WizardPanel wizard, string title)
            : this(wizard, title, null)
        {
        }

        public WizardPage(WizardPanel wizard)
            : this(wizard, null, null)
        {
        }

        #endregion

        #region Internal methods

        /// <summary>
        /// NotifyIndexSet is called only after both the name and the looked-up index are stored, so
        /// overrides can rely on Index.
        /// </summary>
        internal void SetName(string pageName)
        {
            _name = pageName;
            _index = _wizard.GetPageIndex(pageName);
            NotifyIndexSet();
        }

        /// <summary>
        /// Non-virtual shortcut that validates with onApply false and discards the callback
        /// argument.
        /// </summary>
        internal bool AreFieldsValid()
        {
            string callMeBackArg;
            return AreFieldsValid(out callMeBackArg, false);
        }

        /// <summary>
        /// Default: no callback argument and always valid.
        /// </summary>
        internal virtual bool AreFieldsValid(out string callMeBackArg, bool onApply = false)
        {
            callMeBackArg = null;
            return true;
        }

        internal virtual void InvokeAfterFieldsValidation(string callMeBackArg)
        {
        }

        internal virtual bool IsComplete()
        {
            return true;
        }

        internal virtual void NotifyApplied()
        {
        }

        #endregion

        #region Protected methods

        protected virtual void NotifyIndexSet()
        {
        }

        /// <summary>
        /// Sizes the header from measured text. The width is the wider of title and subtitle plus
        /// 70, but never less than the current header width. The height covers title, subtitle and
        /// three gaps of 8, but never less than the current height. For example, a title measuring
        /// 100x15 and a subtitle measuring 400x15, with a preferred page width of 300, give 170x19
        /// and 270x34, so the width stays 300 and the height becomes 19 + 34 + 24 = 77.
        /// </summary>
        private void InitializeHeader()
        {
            int verticalMargin = 4;
            int verticalPaddingBetweenLines = 8;

            Label lbl = new Label(Title);
            Font oldFont = lbl.Font;
            // Bold copy of the label's font with the same family and size; the title is measured
            // in this bold font.
            lbl.Font = new Font(oldFont.FamilyName, oldFont.PointSize, oldFont.Style | FontStyle.Bold);

            SizeF sz = Graphics.MeasureStringWithNonspecificGraphics(Title, lbl.Font);

            int titleWidth = (int)sz.Width + 70;
            int titleHeight = (int)sz.Height + verticalMargin;

            // Placeholder size used when there is no subtitle, which still adds 16 to the needed
            // height.
            int subtitleWidth = 16;
            int subtitleHeight = 16;

            int numberOfLines = 2;

            Label lbl2 = null;
            if (SubTitle != null)
            {
                lbl2 = new Label(SubTitle);
                sz = Graphics.MeasureStringWithNonspecificGraphics(SubTitle, lbl2.Font);

                subtitleWidth = (int)sz.Width + 70;
                int maxWidth = Wizard.PreferredPageWidth;
                if (subtitleWidth > maxWidth)
                {
                    // A subtitle wider than the wizard's preferred page width is planned on two
                    // lines, so half its measured width is used.
                    subtitleWidth = (int)(sz.Width / numberOfLines) + 70;
                }
                subtitleHeight = (int)sz.Height;
                // Two lines are reserved whether or not the subtitle actually wraps.
                subtitleHeight = (subtitleHeight * numberOfLines) + verticalMargin;
            }

            if (_headerWidth < titleWidth)
            {
                _headerWidth = titleWidth;
            }

            if (_headerWidth < subtitleWidth)
            {
                _headerWidth = subtitleWidth;
            }

            int neededHeight = titleHeight + subtitleHeight + (3 * verticalPaddingBetweenLines);

            if (_headerHeight < neededHeight)
            {
                _headerHeight = neededHeight;
            }

            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Columns.Add(TableLayoutSizeType.Percent, 100);
            layout.Columns.Add(TableLayoutSizeType.Percent, 100);
            layout.Columns.Add(TableLayoutSizeType.Percent, 100);

            // Rows: a gap, the title, a gap, the subtitle, a gap; each label spans the three columns.
            layout.Rows.Add(TableLayoutSizeType.Absolute, verticalPaddingBetweenLines);
            layout.Rows.Add(TableLayoutSizeType.Absolute, titleHeight);
            layout.Rows.Add(TableLayoutSizeType.Absolute, verticalPaddingBetweenLines);
            layout.Rows.Add(TableLayoutSizeType.Absolute, subtitleHeight);
            layout.Rows.Add(TableLayoutSizeType.Absolute, verticalPaddingBetweenLines);
            layout.Controls.Add(lbl, 1, 0, 1, 3);
            if (lbl2 != null)
            {
                layout.Controls.Add(lbl2, 3, 0, 1, 3);
            }

            _pageHeader = layout;
        }

        protected void SetWizardButtons(WizardButtons buttons)
        {
            Wizard.SetWizardButtons(buttons);
        }

        protected void EnableWizardButtons(WizardButtons buttons, bool enable)
        {
            Wizard.EnableWizardButtons(buttons, enable);
        }

        #endregion

        #region WizaerdPage events

        /// <summary>
        /// A handler may set e.Cancel, as the cluster configuration page does when the page it
        /// leaves fails validation.
        /// </summary>
        public event WizardPageEventHandler SetActive;

        public virtual void OnSetActive(WizardPageEventArgs e)
        {
            if (SetActive != null)
            {
                SetActive(this, e);
            }
        }

        public event WizardPageEventHandler SetInactive;

        public virtual void OnSetInactive(WizardPageEventArgs e)
        {
            if (SetInactive != null)
            {
                SetInactive(this, e);
            }
        }

        public event WizardPageEventHandler WizardNext;

        public virtual void OnWizardNext(WizardPageEventArgs e)
        {
            if (WizardNext != null)
            {
                WizardNext(this, e);
            }
        }

        public event WizardPageEventHandler WizardBack;

        public virtual void OnWizardBack(WizardPageEventArgs e)
        {
            if (WizardBack != null)
            {
                WizardBack(this, e);
            }
        }

        public event WizardPageEventHandler WizardHelp;

        public virtual void OnWizardHelp(WizardPageEventArgs e)
        {
            if (WizardHelp != null)
            {
                WizardHelp(this, e);
            }
        }

        public event WizardPageEventHandler WizardExit;

        public virtual void OnWizardExit(WizardPageEventArgs e)
        {
            if (WizardExit != null)
            {
                WizardExit(this, e);
            }
        }

        public event WizardPageEventHandler WizardFinish;

        public virtual void OnWizardFinish(WizardPageEventArgs e)
        {
            if (WizardFinish != null)
            {
                WizardFinish(this, e);
            }
        }

        public event WizardPageEventHandler WizardCancel;

        public virtual void OnWizardCancel(WizardPageEventArgs e)
        {
            if (WizardCancel != null)
            {
                WizardCancel(this, e);
            }
        }

        #endregion
    }
}
