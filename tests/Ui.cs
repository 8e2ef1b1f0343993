// Runs the launcher's own Main in this process, as RageMate.exe does, and answers the windows it opens.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

static class Ui
{
    public static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly string Stubs = Path.GetFullPath(Path.Combine(Root, "../../../../stubs"));
    static readonly MethodInfo main = typeof(Updates).Assembly.GetType("Launcher").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
    static readonly FieldInfo message = typeof(Form).Assembly.GetType("System.Windows.Forms.MessageBox+MessageBoxForm").GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);

    static Ui()
    {
        // runtime/node.exe is the machine's node, as the start command lays it out.
        Directory.CreateDirectory(Path.Combine(Root, "runtime"));
        if (!File.Exists(Path.Combine(Root, "runtime", "node.exe")))
            Process.Start("ln", "-s /usr/bin/node \"" + Path.Combine(Root, "runtime", "node.exe") + "\"").WaitForExit();
        Environment.SetEnvironmentVariable("ProgramFiles", Path.Combine(Stubs, "browser"));
        // One UI thread for every Main, as in the program: Mono posts Application.ExitThread's quit
        // to the thread that first used the display.
        var thread = new Thread(() => { foreach (Action a in work.GetConsumingEnumerable()) a(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

    /// <summary>A message box's message, else the window title.</summary>
    public static string Text(Form f) { return message.DeclaringType.IsInstanceOfType(f) ? (string)message.GetValue(f) : f.Text; }

    public static void Close(Form f) { f.Close(); }

    public static Action<Form> Click(string button)
    {
        return f => { if (!Press(f, button)) f.Close(); };
    }

    static bool Press(Control c, string text)
    {
        foreach (Control child in c.Controls)
            if ((child is Button && child.Text == text && child.Enabled) || Press(child, text)) { if (child is Button) ((Button)child).PerformClick(); return true; }
        return false;
    }

    /// <summary>Calls Main with args on the calling thread, for launches that show no window.</summary>
    public static void Main(params string[] args) { main.Invoke(null, new object[] { args }); }

    /// <summary>Frees the folder's mutex if Main left it owned, as the end of the launcher's process does.</summary>
    static void EndLaunch()
    {
        string key = (string)main.DeclaringType.GetMethod("InstanceKey", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { Root });
        try { using (var held = Mutex.OpenExisting(@"Local\RageMatePlatform." + key)) held.ReleaseMutex(); }
        catch (WaitHandleCannotBeOpenedException) { }
    }

    /// <summary>Runs Main with args on the UI thread until it returns, handing each window it shows to
    /// answer; returns the windows' texts in order.</summary>
    public static List<string> Run(Action<Form> answer, params string[] args) { return Run(answer, () => Main(args)); }

    /// <summary>Runs launch on the UI thread in the same way.</summary>
    public static List<string> Run(Action<Form> answer, Action launch)
    {
        var seen = new List<string>();
        Exception failed = null;
        var finished = new ManualResetEvent(false);
        work.Add(() => { try { launch(); } catch (Exception e) { failed = e; } finally { EndLaunch(); finished.Set(); } });
        var done = new HashSet<Form>();
        var clock = Stopwatch.StartNew();
        while (!finished.WaitOne(100))
        {
            if (clock.Elapsed.TotalSeconds > 60) throw new TimeoutException(string.Join(" | ", seen));
            Form[] open;
            try { open = Application.OpenForms.Cast<Form>().ToArray(); } catch (InvalidOperationException) { continue; }
            foreach (Form f in open)
                if (f.Visible && f.IsHandleCreated && done.Add(f))
                {
                    seen.Add(Text(f));
                    f.BeginInvoke(new Action(() => answer(f)));
                }
        }
        if (failed != null) throw failed;
        return seen;
    }

    /// <summary>Sets an environment variable for one test and restores it when disposed.</summary>
    public static IDisposable Env(string name, string value)
    {
        string old = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
        return new Restore(() => Environment.SetEnvironmentVariable(name, old));
    }

    /// <summary>Replaces a file's text for one test and puts the old text back when disposed.</summary>
    public static IDisposable Swap(string path, string text)
    {
        string old = File.ReadAllText(path);
        File.WriteAllText(path, text);
        return new Restore(() => File.WriteAllText(path, old));
    }

    sealed class Restore : IDisposable
    {
        readonly Action undo;
        public Restore(Action undo) { this.undo = undo; }
        public void Dispose() { undo(); }
    }
}
