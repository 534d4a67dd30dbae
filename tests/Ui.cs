/*
 * Helpers that run WinForms code on an STA thread and reach private fields and methods by name.
 * They find toolbar items, buttons and property fields by their visible text, and answer modal
 * dialogs from a timer. Editor shows a DesktopEditor and disposes it when the body ends. Files
 * gives each test instance a temporary folder and reads CSV through it. Dialogs must be created on
 * the editor's thread before the action that opens the dialogs, and disposed afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

/// <summary>Drives the editor as WindowsSetup.Main creates it, on a thread of its own.</summary>
static class Ui
{
    /// <summary>
    /// Lets the reflection helpers reach public and private, instance and static members.
    /// </summary>
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    internal static void Sta(Action body)
    {
        Exception error = null;
        // An exception is caught on the thread and rethrown on the caller with its original stack,
        // so assertion failures reach the test runner.
        var thread = new Thread(() => { try { body(); } catch (Exception e) { error = e; } });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    internal static void Editor(string path, Action<DesktopEditor> body)
    {
        Sta(() => {
            using (var editor = new DesktopEditor(path))
            {
                // DoEvents lets the form finish showing, which loads the design, before body
                // inspects the editor.
                editor.Show();
                Application.DoEvents();
                body(editor);
            }
        });
    }

    /// <summary>Runs body with the saved language file's path, then puts back the saved choice and the one in use.</summary>
    internal static void KeepingLanguage(Action<string> body)
    {
        // saved stays null when no choice was stored, and in that case the file is deleted
        // afterwards instead of written back.
        var file = Path.Combine(IxbebexLicense.Folder, "language.txt");
        var saved = File.Exists(file) ? File.ReadAllText(file) : null;
        bool english = IxbebexLanguage.English;
        try { body(file); }
        finally
        {
            if (saved == null) File.Delete(file); else File.WriteAllText(file, saved);
            IxbebexLanguage.Use(english);
        }
    }

    /// <summary>
    /// Tests give texts in Turkish; T turns them into the active language through the same lookup
    /// the editor uses.
    /// </summary>
    internal static string T(string text) { return IxbebexLanguage.Text(text); }
    /// <summary>
    /// Every descendant, with each control followed by its own children.
    /// </summary>
    internal static IEnumerable<Control> All(Control control) { return control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c))); }
    internal static T Get<T>(object target, string name)
    {
        var field = target.GetType().GetField(name, Any);
        // A missing field gives default(T). Dialogs relies on this to tell message boxes, which
        // have a msgbox_text field, from other forms.
        return field == null ? default(T) : (T)field.GetValue(target);
    }
    internal static void Set(object target, string name, object value) { target.GetType().GetField(name, Any).SetValue(target, value); }

    internal static object Call(object target, string name, params object[] args)
    {
        var type = target as Type ?? target.GetType();
        // A Type target calls a static method. The TargetInvocationException is unwrapped so
        // Assert.Throws sees the editor's own exception. Methods are looked up by name alone.
        try { return type.GetMethod(name, Any).Invoke(target is Type ? null : target, args); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
    }

    internal static void Click(DesktopEditor editor, string text)
    {
        // The toolbar is the first ToolStrip that is not the status bar.
        Tools(editor).First(i => i.Text == T(text)).PerformClick();
    }

    internal static IEnumerable<ToolStripItem> Tools(DesktopEditor editor) { return All(editor).OfType<ToolStrip>().First(s => !(s is StatusStrip)).Items.Cast<ToolStripItem>(); }

    /// <summary>
    /// Add buttons show their text after "+  ".
    /// </summary>
    internal static void Button(DesktopEditor editor, string text) { All(editor).OfType<Button>().First(b => b.Text == T(text) || b.Text == "+  " + T(text)).PerformClick(); }

    /// <summary>
    /// Sends the keys straight to the form's OnKeyDown.
    /// </summary>
    internal static void Key(DesktopEditor editor, Keys keys) { Call(editor, "OnKeyDown", new KeyEventArgs(keys)); }

    internal static string Status(DesktopEditor editor)
    {
        // Repaints and pumps messages before reading the status label.
        Get<Control>(editor, "canvas").Refresh();
        Application.DoEvents();
        return Get<ToolStripStatusLabel>(editor, "status").Text;
    }

    internal static List<string> Layers(DesktopEditor editor) { return Get<ListBox>(editor, "layers").Items.Cast<string>().ToList(); }

    /// <summary>The field beside the nth property label with this text.</summary>
    internal static Control Field(DesktopEditor editor, string label, int nth = 0)
    {
        var panel = Get<TableLayoutPanel>(editor, "properties");
        var name = panel.Controls.OfType<Label>().Where(l => l.Text == T(label)).ElementAt(nth);
        // The field is in column 1 of the row that holds the label.
        return panel.GetControlFromPosition(1, panel.GetRow(name));
    }
}

/// <summary>A folder of the test's own for the files it opens.</summary>
public abstract class Files : IDisposable
{
    /// <summary>
    /// Created when the test class is constructed, so each test gets its own folder; xUnit calls
    /// Dispose after the test.
    /// </summary>
    readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    public void Dispose() { Directory.Delete(folder, true); }

    internal string File(string name, string text)
    {
        var path = Path.Combine(folder, name);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// ReadCsv is a static method called by reflection. The text is written to data.csv first,
    /// replacing the previous one.
    /// </summary>
    internal List<Dictionary<string, string>> Csv(string text) { return (List<Dictionary<string, string>>)Ui.Call(typeof(DesktopEditor), "ReadCsv", File("data.csv", text)); }
    internal static DesktopEditor.Design Design(DesktopEditor editor) { return Ui.Get<DesktopEditor.Design>(editor, "design"); }
}

/// <summary>
/// Answers the modal dialogs that open, in order: each answer is a button's text, and "QUEUE|OK"
/// first picks a print queue. Messages keeps what each one said; an unexpected one is closed.
/// </summary>
sealed class Dialogs : IDisposable
{
    readonly Queue<string> answers;
    /// <summary>
    /// A WinForms timer ticks through the thread's message loop, which keeps running inside a modal
    /// dialog, so Answer runs while the dialog is open.
    /// </summary>
    readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
    internal readonly List<string> Messages = new List<string>();

    internal Dialogs(params string[] answers)
    {
        this.answers = new Queue<string>(answers);
        timer.Tick += (s, e) => Answer();
        timer.Start();
    }

    void Answer()
    {
        // Answers the last visible modal form, the most recently opened one.
        var form = Application.OpenForms.Cast<Form>().ToList().LastOrDefault(f => f.Modal && f.Visible);
        if (form == null) return;
        // Message boxes give their text through msgbox_text. Other forms are described by their
        // title and all their label texts.
        var text = Ui.Get<string>(form, "msgbox_text") ?? form.Text + ": " + string.Join("\n", Ui.All(form).OfType<Label>().Select(l => l.Text));
        // Any dialog beyond the listed answers is recorded as unexpected and closed, so the test
        // fails on the message list instead of hanging.
        if (answers.Count == 0) { Messages.Add("unexpected " + text); form.Close(); return; }
        var answer = answers.Dequeue().Split('|');
        // A two-part answer first selects the queue in the form's first combo box.
        if (answer.Length == 2) Ui.All(form).OfType<ComboBox>().First().SelectedItem = answer[0];
        Messages.Add(text);
        var button = Ui.All(form).OfType<Button>().First(b => b.Text == answer.Last());
        // Clicked after this tick returns, so the timer still ticks while a click opens a dialog.
        form.BeginInvoke((Action)button.PerformClick);
    }

    public void Dispose() { timer.Dispose(); }
}
