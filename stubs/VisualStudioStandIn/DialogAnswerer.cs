// Stands in for Visual Studio's user: watches the Windows Forms dialogs the package shows (message boxes and its
// own forms), records their title and text, and answers each with its default button, as a user at the screen would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace VisualStudioStandIn
{
    /// <summary>A dialog the package showed and how it was answered.</summary>
    public sealed class RecordedDialog
    {
        public string Title { get; set; }
        public string Text { get; set; }
        /// <summary>The texts of the dialog's buttons.</summary>
        public List<string> Buttons { get; set; } = new List<string>();
        /// <summary>The texts of the dialog's check boxes (e.g. "Don't show this dialog"), left as they are.</summary>
        public List<string> CheckBoxes { get; set; } = new List<string>();
        /// <summary>The text of the button pressed (the default one).</summary>
        public string Answer { get; set; }
        /// <summary>The dialog's form type, e.g. System.Windows.Forms.MessageBox+MessageBoxForm.</summary>
        public string FormType { get; set; }

        public override string ToString()
        {
            return string.Format("[{0}] {1} -> {2}", Title, Text, Answer);
        }
    }

    public sealed class DialogAnswerer : IDisposable
    {
        private readonly Form own;
        private readonly Timer timer;
        private readonly HashSet<Form> answered = new HashSet<Form>();
        private readonly List<RecordedDialog> dialogs = new List<RecordedDialog>();

        /// <param name="own">The host's own (hidden) main form, never answered.</param>
        public DialogAnswerer(Form own)
        {
            this.own = own;
            timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) => AnswerOpenDialogs();
            timer.Start();
        }

        public IReadOnlyList<RecordedDialog> Dialogs
        {
            get
            {
                lock (dialogs)
                {
                    return dialogs.ToList();
                }
            }
        }

        /// <summary>Called when a dialog has been recorded, before it is answered.</summary>
        public event Action<RecordedDialog> DialogShown;

        /// <summary>Records and answers every dialog on the screen now; the timer calls it while modal loops run.</summary>
        public void AnswerOpenDialogs()
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                if (form == own || answered.Contains(form) || !form.Visible || !form.IsHandleCreated)
                {
                    continue;
                }
                answered.Add(form);
                var dialog = new RecordedDialog
                {
                    Title = form.Text,
                    Text = MessageText(form),
                    FormType = form.GetType().FullName,
                    Buttons = AllControls(form).OfType<Button>().Where(b => b.Visible).Select(b => b.Text).ToList(),
                    CheckBoxes = AllControls(form).OfType<CheckBox>().Where(c => c.Visible).Select(c => c.Text).ToList(),
                };
                lock (dialogs)
                {
                    dialogs.Add(dialog);
                }
                DialogShown?.Invoke(dialog);
                dialog.Answer = PressDefaultButton(form);
            }
            answered.RemoveWhere(f => f.IsDisposed || !f.Visible);
        }

        private static IEnumerable<Control> AllControls(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (Control inner in AllControls(c))
                {
                    yield return inner;
                }
            }
        }

        private static string MessageText(Form form)
        {
            // Mono's message box draws its text itself and keeps it in a field.
            FieldInfo field = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            if (field != null)
            {
                return field.GetValue(form) as string ?? string.Empty;
            }
            IEnumerable<string> texts = AllControls(form)
                .Where(c => c.Visible && (c is Label || c is TextBoxBase))
                .Select(c => c.Text)
                .Where(t => !string.IsNullOrEmpty(t));
            return string.Join(Environment.NewLine, texts);
        }

        private static string PressDefaultButton(Form form)
        {
            Button button = null;
            FieldInfo buttonsField = form.GetType().GetField("buttons", BindingFlags.Instance | BindingFlags.NonPublic);
            FieldInfo defaultField = form.GetType().GetField("msgbox_default", BindingFlags.Instance | BindingFlags.NonPublic);
            if (buttonsField != null && defaultField != null)
            {
                // Mono's message box: buttons in order, the default one by MessageBoxDefaultButton (Button1, 2, 3).
                Button[] buttons = ((buttonsField.GetValue(form) as Button[]) ?? new Button[0]).Where(b => b != null).ToArray();
                int index = (int)(MessageBoxDefaultButton)defaultField.GetValue(form) / (int)MessageBoxDefaultButton.Button2;
                button = index < buttons.Length ? buttons[index] : buttons.FirstOrDefault();
            }
            if (button == null)
            {
                button = form.AcceptButton as Button;
            }
            if (button != null)
            {
                string text = button.Text;
                button.PerformClick();
                if (form.Visible && button.DialogResult != DialogResult.None)
                {
                    form.DialogResult = button.DialogResult;
                }
                return text;
            }
            if (form.AcceptButton != null)
            {
                form.AcceptButton.PerformClick();
                return "(accept)";
            }
            form.DialogResult = DialogResult.OK;
            form.Close();
            return "(closed)";
        }

        public void Dispose()
        {
            timer.Stop();
            timer.Dispose();
        }
    }
}
