using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ObroVik.VDProj2WiX.Forms;

namespace ObroVik.Installer.VDProjToWiX
{
    /// <summary>
    /// The icon a MessageBoxEx shows beside its text.
    /// </summary>
    internal enum MessageBoxExIcon
    {
        None = 0,
        Error,
        Question
    }

    /// <summary>
    /// A button the caller describes: its caption, the value Show returns when it is pressed, its
    /// tooltip and whether Esc presses it.
    /// </summary>
    internal class MessageBoxExButton
    {
        public string Text { get; set; }

        public string Value { get; set; }

        public string HelpText { get; set; }

        public bool IsCancelButton { get; set; }
    }

    /// <summary>
    /// Keeps the message boxes by name, and the responses saved through their check boxes.
    /// </summary>
    internal static class MessageBoxExManager
    {
        private static readonly Dictionary<string, MessageBoxEx> messageBoxes = new Dictionary<string, MessageBoxEx>();
        private static readonly Dictionary<string, string> savedResponses = new Dictionary<string, string>();

        /// <summary>
        /// Creates a new message box under the name; a box left under the same name is disposed.
        /// </summary>
        public static MessageBoxEx CreateMessageBox(string name)
        {
            DeleteMessageBox(name);
            MessageBoxEx messageBox = new MessageBoxEx(name);
            messageBoxes[name] = messageBox;
            return messageBox;
        }

        /// <summary>
        /// Disposes the message box kept under the name, if any.
        /// </summary>
        public static void DeleteMessageBox(string name)
        {
            MessageBoxEx messageBox;
            if (messageBoxes.TryGetValue(name, out messageBox))
            {
                messageBoxes.Remove(name);
                messageBox.Dispose();
            }
        }

        internal static bool TryGetSavedResponse(string name, out string response)
        {
            return savedResponses.TryGetValue(name, out response);
        }

        internal static void SetSavedResponse(string name, string response)
        {
            savedResponses[name] = response;
        }
    }

    /// <summary>
    /// A message box with the caller's buttons, an icon and an optional "save response" check box.
    /// Show returns the Value of the pressed button.
    /// </summary>
    internal class MessageBoxEx : IDisposable
    {
        private readonly string name;
        private readonly MessageBoxExForm form = new MessageBoxExForm();

        internal MessageBoxEx(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// The form behind the message box.
        /// </summary>
        public MessageBoxExForm NativeForm
        {
            get
            {
                return form;
            }
        }

        /// <summary>
        /// The title of the message box.
        /// </summary>
        public string Caption
        {
            get
            {
                return form.Text;
            }
            set
            {
                form.Text = value;
            }
        }

        /// <summary>
        /// The message.
        /// </summary>
        public string Text
        {
            get
            {
                return form.MessageText;
            }
            set
            {
                form.MessageText = value;
            }
        }

        public Font Font
        {
            get
            {
                return form.Font;
            }
            set
            {
                form.Font = value;
            }
        }

        /// <summary>
        /// The icon in the title bar, shown when ShowAppIcon is true.
        /// </summary>
        public Icon AppIcon
        {
            get
            {
                return form.Icon;
            }
            set
            {
                form.Icon = value;
            }
        }

        public bool ShowAppIcon
        {
            get
            {
                return form.ShowIcon;
            }
            set
            {
                form.ShowIcon = value;
            }
        }

        public FormStartPosition StartPosition
        {
            get
            {
                return form.StartPosition;
            }
            set
            {
                form.StartPosition = value;
            }
        }

        /// <summary>
        /// The window the box belongs to when Show gets no owner with a handle; with
        /// FormStartPosition.Manual the box is centred over it (or on the screen).
        /// </summary>
        public IntPtr MainWindowHandle { get; set; }

        private MessageBoxExIcon icon = MessageBoxExIcon.None;

        public MessageBoxExIcon Icon
        {
            get
            {
                return icon;
            }
            set
            {
                icon = value;
                switch (value)
                {
                    case MessageBoxExIcon.Error:
                        form.MessageIcon = SystemIcons.Error;
                        break;
                    case MessageBoxExIcon.Question:
                        form.MessageIcon = SystemIcons.Question;
                        break;
                    default:
                        form.MessageIcon = null;
                        break;
                }
            }
        }

        /// <summary>
        /// The text of the "save response" check box.
        /// </summary>
        public string SaveResponseText
        {
            get
            {
                return form.SaveResponseText;
            }
            set
            {
                form.SaveResponseText = value;
            }
        }

        /// <summary>
        /// Whether the "save response" check box is shown.
        /// </summary>
        public bool AllowSaveResponse
        {
            get
            {
                return form.AllowSaveResponse;
            }
            set
            {
                form.AllowSaveResponse = value;
            }
        }

        /// <summary>
        /// When true and a response was saved under this box's name, Show returns it without
        /// showing the box.
        /// </summary>
        public bool UseSavedResponse { get; set; }

        /// <summary>
        /// Whether the user ticked the "save response" check box.
        /// </summary>
        public bool SaveResponse
        {
            get
            {
                return form.AllowSaveResponse && form.SaveResponseChecked;
            }
        }

        /// <summary>
        /// Adds one of the standard buttons (MessageBoxExButtons.Ok, or the 0 value, is OK);
        /// the default button is pressed by Enter.
        /// </summary>
        public Button AddButton(MessageBoxExButtons button, bool isDefault)
        {
            string text;
            string value;
            switch (button)
            {
                case MessageBoxExButtons.Cancel:
                    text = "Cancel";
                    value = "Cancel";
                    break;
                case MessageBoxExButtons.Yes:
                    text = "Yes";
                    value = "Yes";
                    break;
                case MessageBoxExButtons.No:
                    text = "No";
                    value = "No";
                    break;
                case MessageBoxExButtons.Abort:
                    text = "Abort";
                    value = "Abort";
                    break;
                case MessageBoxExButtons.Retry:
                    text = "Retry";
                    value = "Retry";
                    break;
                case MessageBoxExButtons.Ignore:
                    text = "Ignore";
                    value = "Ignore";
                    break;
                default:
                    text = "OK";
                    value = "Ok";
                    break;
            }
            Button control = form.AddButton(text, value, null);
            if (isDefault)
            {
                form.AcceptButton = control;
            }
            return control;
        }

        /// <summary>
        /// Adds a button the caller describes.
        /// </summary>
        public Button AddButton(MessageBoxExButton button)
        {
            Button control = form.AddButton(button.Text, button.Value, button.HelpText);
            if (button.IsCancelButton)
            {
                form.CustomCancelButton = control;
            }
            return control;
        }

        /// <summary>
        /// Shows the box modally and returns the Value of the pressed button (the cancel button's
        /// Value when the box is closed otherwise, or an empty string without a cancel button).
        /// </summary>
        public string Show(IWin32Window owner)
        {
            string response;
            if (UseSavedResponse && MessageBoxExManager.TryGetSavedResponse(name, out response))
            {
                return response;
            }
            if ((owner == null) || (owner.Handle == IntPtr.Zero))
            {
                owner = (MainWindowHandle != IntPtr.Zero) ? new WindowHandle(MainWindowHandle) : null;
            }
            if (form.StartPosition == FormStartPosition.Manual)
            {
                form.CenterOn((MainWindowHandle != IntPtr.Zero) ? GetWindowBounds(MainWindowHandle) : Rectangle.Empty);
            }
            response = form.ShowMessage(owner);
            if (SaveResponse)
            {
                MessageBoxExManager.SetSavedResponse(name, response);
            }
            return response;
        }

        public void Dispose()
        {
            form.Dispose();
        }

        private static Rectangle GetWindowBounds(IntPtr hWnd)
        {
            try
            {
                RECT rect;
                if (GetWindowRect(hWnd, out rect))
                {
                    return Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
                }
            }
            catch (Exception)
            {
                // user32 is missing (not Windows): the box is centred on the screen.
            }
            return Rectangle.Empty;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        private class WindowHandle : IWin32Window
        {
            private readonly IntPtr handle;

            public WindowHandle(IntPtr handle)
            {
                this.handle = handle;
            }

            public IntPtr Handle
            {
                get
                {
                    return handle;
                }
            }
        }
    }
}

namespace ObroVik.VDProj2WiX.Forms
{
    /// <summary>
    /// The form of a MessageBoxEx: icon, message, optional check box and a row of buttons that is
    /// laid out when the form is shown.
    /// </summary>
    internal class MessageBoxExForm : Form
    {
        private const int FormMargin = 12;
        private const int Gap = 8;
        private const int MaxTextWidth = 420;
        private const int MinButtonWidth = 75;

        private readonly PictureBox iconBox = new PictureBox();
        private readonly Label messageLabel = new Label();
        private readonly CheckBox saveResponseCheckBox = new CheckBox();
        private readonly List<Button> buttons = new List<Button>();
        private readonly ToolTip toolTip = new ToolTip();
        private Icon messageIcon = null;
        private bool allowSaveResponse = false;
        private string response = null;
        private bool centerOnBounds = false;
        private Rectangle centerBounds = Rectangle.Empty;

        public MessageBoxExForm()
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ShowIcon = false;
            StartPosition = FormStartPosition.CenterParent;
            iconBox.SizeMode = PictureBoxSizeMode.CenterImage;
            iconBox.Visible = false;
            messageLabel.AutoSize = false;
            saveResponseCheckBox.AutoSize = true;
            saveResponseCheckBox.Visible = false;
            Controls.Add(iconBox);
            Controls.Add(messageLabel);
            Controls.Add(saveResponseCheckBox);
        }

        /// <summary>
        /// The button Esc presses.
        /// </summary>
        public Button CustomCancelButton
        {
            get
            {
                return CancelButton as Button;
            }
            set
            {
                CancelButton = value;
            }
        }

        internal string MessageText
        {
            get
            {
                return messageLabel.Text;
            }
            set
            {
                messageLabel.Text = value;
            }
        }

        internal Icon MessageIcon
        {
            get
            {
                return messageIcon;
            }
            set
            {
                messageIcon = value;
                iconBox.Image = (value != null) ? value.ToBitmap() : null;
                iconBox.Visible = (value != null);
            }
        }

        internal string SaveResponseText
        {
            get
            {
                return saveResponseCheckBox.Text;
            }
            set
            {
                saveResponseCheckBox.Text = value;
            }
        }

        internal bool AllowSaveResponse
        {
            get
            {
                return allowSaveResponse;
            }
            set
            {
                allowSaveResponse = value;
                saveResponseCheckBox.Visible = value;
            }
        }

        internal bool SaveResponseChecked
        {
            get
            {
                return saveResponseCheckBox.Checked;
            }
        }

        internal Button AddButton(string text, string value, string helpText)
        {
            Button button = new Button();
            button.Text = text;
            button.Tag = value;
            button.UseVisualStyleBackColor = true;
            button.Click += new EventHandler(ButtonClick);
            if (!string.IsNullOrEmpty(helpText))
            {
                toolTip.SetToolTip(button, helpText);
            }
            buttons.Add(button);
            Controls.Add(button);
            return button;
        }

        /// <summary>
        /// Places the form in the middle of the bounds (the screen when they are empty) at Show.
        /// </summary>
        internal void CenterOn(Rectangle bounds)
        {
            centerOnBounds = true;
            centerBounds = bounds;
        }

        internal string ShowMessage(IWin32Window owner)
        {
            if (buttons.Count == 0)
            {
                AddButton("OK", "Ok", null);
            }
            if (AcceptButton == null)
            {
                AcceptButton = buttons[0];
            }
            LayoutMessage();
            ActiveControl = (Control)AcceptButton;
            response = null;
            if (owner != null)
            {
                ShowDialog(owner);
            }
            else
            {
                ShowDialog();
            }
            if (response == null)
            {
                Button cancel = CustomCancelButton;
                response = (cancel != null) ? (string)cancel.Tag : string.Empty;
            }
            return response;
        }

        private void ButtonClick(object sender, EventArgs e)
        {
            response = (string)((Button)sender).Tag;
            DialogResult = DialogResult.OK;
        }

        private void LayoutMessage()
        {
            int iconWidth = (messageIcon != null) ? 32 : 0;
            int iconHeight = (messageIcon != null) ? 32 : 0;
            Size textSize = TextRenderer.MeasureText(messageLabel.Text ?? string.Empty, Font, new Size(MaxTextWidth, int.MaxValue), TextFormatFlags.WordBreak);
            int buttonHeight = Math.Max(23, Font.Height + 10);
            int buttonsWidth = 0;
            foreach (Button button in buttons)
            {
                button.Font = Font;
                button.Size = new Size(Math.Max(MinButtonWidth, TextRenderer.MeasureText(button.Text ?? string.Empty, Font).Width + 20), buttonHeight);
                buttonsWidth += button.Width;
            }
            buttonsWidth += Gap * (buttons.Count - 1);
            Size checkBoxSize = Size.Empty;
            if (allowSaveResponse)
            {
                saveResponseCheckBox.Font = Font;
                checkBoxSize = saveResponseCheckBox.PreferredSize;
            }

            int top = FormMargin;
            int textLeft = FormMargin + ((iconWidth > 0) ? (iconWidth + Gap) : 0);
            int upperHeight = Math.Max(iconHeight, textSize.Height);
            iconBox.Bounds = new Rectangle(FormMargin, top, iconWidth, iconHeight);
            messageLabel.Font = Font;
            messageLabel.Bounds = new Rectangle(textLeft, top + ((upperHeight - textSize.Height) / 2), textSize.Width, textSize.Height);
            int clientWidth = Math.Max(textLeft + textSize.Width, FormMargin + Math.Max(buttonsWidth, checkBoxSize.Width)) + FormMargin;
            top += upperHeight + FormMargin;
            if (allowSaveResponse)
            {
                saveResponseCheckBox.Location = new Point(FormMargin, top);
                top += checkBoxSize.Height + Gap;
            }
            int left = clientWidth - FormMargin - buttonsWidth;
            foreach (Button button in buttons)
            {
                button.Location = new Point(left, top);
                left += button.Width + Gap;
            }
            ClientSize = new Size(clientWidth, top + buttonHeight + FormMargin);

            if (centerOnBounds)
            {
                Rectangle bounds = centerBounds;
                if (bounds.IsEmpty)
                {
                    bounds = Screen.PrimaryScreen.WorkingArea;
                }
                Location = new Point(bounds.Left + ((bounds.Width - Width) / 2), bounds.Top + ((bounds.Height - Height) / 2));
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                toolTip.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
