// Stand-in for the host application's message, task and file dialogs (see README).
// No dialog shows anything: each returns the answer that a caller set beforehand in its static
// Answer, or by default its first button (message and task dialogs) or Cancel (file dialogs).
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DRAVEVIOInternal.GUISupport
{
    public class ShellTaskDialog
    {
        public static DialogResult? Answer { get; set; }

        public string Message { get; set; }

        public MessageBoxIcon Icon { get; set; }

        public bool CanHide { get; set; }

        public string Id { get; set; }

        public DialogResult Show()
        {
            return Answer ?? DialogResult.OK;
        }

        public static DialogResult ShowQuestionYesNo(string message)
        {
            return Answer ?? DialogResult.Yes;
        }

        public static DialogResult ShowMessage(string message, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return Answer ?? FirstButton(buttons);
        }

        public static void ShowErrorMessage(string message)
        {
        }

        public static void ShowInfoMessage(string message)
        {
        }

        static DialogResult FirstButton(MessageBoxButtons buttons)
        {
            switch (buttons)
            {
                case MessageBoxButtons.AbortRetryIgnore:
                    return DialogResult.Abort;
                case MessageBoxButtons.RetryCancel:
                    return DialogResult.Retry;
                case MessageBoxButtons.YesNo:
                case MessageBoxButtons.YesNoCancel:
                    return DialogResult.Yes;
                default:
                    return DialogResult.OK;
            }
        }
    }

    public static class Messages
    {
        public static DialogResult? Answer { get; set; }

        public static DialogResult MessageBoxQuestionYesNoCancel(string message)
        {
            return Answer ?? DialogResult.Yes;
        }
    }

    // The buttons of a MessageBoxEx, and its answer.
    public enum MessageBoxExButtons
    {
        Yes,
        No,
        Cancel,
        YesToAll,
        YesNo,
        YesNoCancelAll,
    }

    public static class MessageBoxEx
    {
        public static MessageBoxExButtons? Answer { get; set; }

        public static MessageBoxExButtons Show(IWin32Window owner, string text, string caption, MessageBoxExButtons buttons, Icon icon)
        {
            return Answer ?? MessageBoxExButtons.Yes;
        }
    }

    public interface IDialogPageBase
    {
        string Caption { get; }

        Bitmap Icon { get; }

        bool CanApply { get; }

        event EventHandler CanApplyChanged;
    }

    public interface IDialogPageAsync
    {
        bool WaitForApply { get; }

        Task<bool> ApplyAsync();
    }

    // Shows a dialog page: User plays the user on the page, then Answer closes it. OK is only
    // taken while the page can apply, and then applies the page as the host's OK button does.
    public static class DialogBox
    {
        public static DialogResult? Answer { get; set; }

        public static Action<Control> User { get; set; }

        public static DialogResult Show(Control page)
        {
            User?.Invoke(page);
            var result = Answer ?? DialogResult.OK;
            if (result == DialogResult.OK && page is IDialogPageBase basePage && !basePage.CanApply)
            {
                return DialogResult.Cancel;
            }
            var asyncPage = page as IDialogPageAsync;
            if (result == DialogResult.OK && asyncPage != null && !asyncPage.ApplyAsync().GetAwaiter().GetResult())
            {
                return DialogResult.Cancel;
            }
            return result;
        }
    }

    public abstract class DialogControl
    {
        protected DialogControl(string text)
        {
            Text = text;
        }

        public string Text { get; set; }
    }

    public class DialogLabel : DialogControl
    {
        public DialogLabel(string text)
            : base(text)
        {
        }
    }

    public class DialogTextBox : DialogControl
    {
        public DialogTextBox(string text)
            : base(text)
        {
        }
    }

    public class FileDialogPlace
    {
        public FileDialogPlace(string path)
        {
            Path = path;
        }

        public FileDialogPlace(System.Environment.SpecialFolder folder)
            : this(System.Environment.GetFolderPath(folder))
        {
        }

        public string Path { get; }
    }

    // The host's file and folder dialogs. Answer and AnswerFileNames are the answer of the next
    // file dialog of any kind; on OK, FileName(s) and SelectedPath take the answered names.
    public abstract class ShellFileDialog
    {
        public static DialogResult Answer { get; set; } = DialogResult.Cancel;

        public static string[] AnswerFileNames { get; set; } = new string[0];

        public string Title { get; set; }

        public string Filter { get; set; }

        public string DefaultExt { get; set; }

        public string DefaultFileName { get; set; }

        public string InitialDirectory { get; set; }

        public bool MultiSelect { get; set; }

        public string FileName { get; set; } = string.Empty;

        public string[] FileNames { get; private set; } = new string[0];

        public string SelectedPath { get; set; } = string.Empty;

        public void SetFilter(params string[] filters)
        {
            Filter = string.Join("|", filters);
        }

        public void AddPlaces(params string[] paths)
        {
        }

        public void AddControl(DialogControl control)
        {
        }

        public void AddControls(DialogControl[] controls)
        {
        }

        public DialogResult ShowDialog()
        {
            if (Answer == DialogResult.OK)
            {
                FileNames = AnswerFileNames;
                FileName = AnswerFileNames.FirstOrDefault() ?? string.Empty;
                SelectedPath = FileName;
            }
            return Answer;
        }

        public DialogResult ShowDialog(IWin32Window owner)
        {
            return ShowDialog();
        }
    }

    public class ShellOpenFileDialog : ShellFileDialog
    {
    }

    public class ShellSaveFileDialog : ShellFileDialog
    {
    }

    public class ShellFolderBrowser : ShellFileDialog
    {
    }

    public class ExtendedSaveFileDialog : ShellFileDialog
    {
        public bool AcceptDirectory { get; set; }

        public Control BottomExtension { get; set; }

        public FileDialogPlace[] Places { get; set; }
    }

    // The colour dialog: the stand-in shows none, so it is always cancelled.
    public static class Services
    {
        public static bool ShowColorDialog(Control control, bool fullOpen)
        {
            return false;
        }
    }
}
