/*
 * Each Host gets its own temp folder, points the USER32_DESKTOP variable at a desktop.txt inside
 * it, and rewrites that file with lines that describe windows, the foreground window, the cursor
 * and the clip. Start runs renamed copies of /bin/sleep so that pids exist under chosen process
 * names. Open and Until show the forms and pump their messages, while the static helpers read
 * private form state by reflection. Dispose undoes the rest in order: it closes the forms, kills
 * the processes, clears the variable and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

// The host's part of a test: the stand-in's desktop file, processes under given names (copies of
// /bin/sleep), and the forms that the test opens and pumps.
sealed class Host : IDisposable
{
    internal const int PlayerHandle = 0x1001, GameHandle = 0x2002, Overlay = 0x08080020;
    /// <summary>
    /// A new GUID per Host keeps the folders and desktop files of different tests apart.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "minitwitch-" + Guid.NewGuid().ToString("N"));
    readonly List<Process> processes = new List<Process>();
    readonly List<MainForm> forms = new List<MainForm>();
    internal readonly Rectangle Screen = SystemInformation.VirtualScreen;

    internal Host()
    {
        Directory.CreateDirectory(folder);
        // The variable is process-wide, so it affects every form in the test process until Dispose
        // sets it back to null.
        Environment.SetEnvironmentVariable("USER32_DESKTOP", Path.Combine(folder, "desktop.txt"));
    }

    internal int Start(string name)
    {
        var exe = Path.Combine(folder, name);
        // A name is copied only once, and later starts under the same name reuse that file.
        if (!File.Exists(exe)) File.Copy("/bin/sleep", exe);
        // The argument 600 makes sleep run for ten minutes unless Dispose kills it first.
        var process = Process.Start(exe, "600");
        processes.Add(process);
        return process.Id;
    }

    /// <summary>
    /// Each call replaces the whole file.
    /// </summary>
    internal void Write(params string[] lines) { File.WriteAllLines(Path.Combine(folder, "desktop.txt"), lines); }

    internal static string Window(int handle, int pid, string name, int style, string flags, Rectangle r, string title)
    {
        // The title goes last so that it can contain spaces, and the rectangle is written twice as
        // left, top, right and bottom; for the player's Rectangle(900, 600, 320, 180) that is 900
        // 600 1220 780.
        return $"window 0x{handle:x} {pid} {name} 0x{style:x} {flags} {r.Left} {r.Top} {r.Right} {r.Bottom} {r.Left} {r.Top} {r.Right} {r.Bottom} {title}";
    }

    internal static string Player(int pid, string flags = "v") { return Window(PlayerHandle, pid, "Chrome_WidgetWin_1", 0x8, flags, new Rectangle(900, 600, 320, 180), "Streamer — Twitch"); }

    // The player line, a full-screen foreground window of pid, and the cursor: hidden or shown, at
    // x, y, confined by the clip rectangle or not.
    internal void Write(string player, int pid, bool hidden, bool confined, int x = 100, int y = 100)
    {
        // The confined clip is the virtual screen inset by one pixel on each side.
        Write(player, Window(GameHandle, pid, "GameWindow", 0, "v", Screen, "Jeu"), $"foreground 0x{GameHandle:x}", $"cursor {(hidden ? 0 : 1)} {x} {y}",
            confined ? $"clip {Screen.Left + 1} {Screen.Top + 1} {Screen.Right - 1} {Screen.Bottom - 1}" : "clip none");
    }

    internal MainForm Open(bool background = false)
    {
        var form = new MainForm(false, background);
        forms.Add(form);
        form.Show();
        return form;
    }

    internal static bool Until(Func<bool> condition, int milliseconds = 5000)
    {
        var clock = Stopwatch.StartNew();
        // DoEvents lets the forms' timers and events run on this thread between checks.
        while (!condition() && clock.ElapsedMilliseconds < milliseconds) { Application.DoEvents(); Thread.Sleep(10); }
        // The condition is checked once more, so one that turns true just at the timeout still
        // counts.
        return condition();
    }

    internal static void Pump(int milliseconds) { Until(() => false, milliseconds); }

    internal static int Style() { return Win.GetWindowLong((IntPtr)PlayerHandle, Win.GwlExStyle); }
    /// <summary>
    /// Equality is exact, so any other bit in the style makes this false.
    /// </summary>
    internal static bool Locked() { return Style() == (0x8 | Overlay); }

    /// <summary>
    /// GetField returns null for an unknown name, which makes this throw a NullReferenceException.
    /// </summary>
    internal static T Field<T>(MainForm form, string name) { return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form); }
    internal static string State(MainForm form) { return Field<Label>(form, "state").Text; }
    /// <summary>
    /// Single throws unless exactly one button anywhere in the form has this caption.
    /// </summary>
    internal static void Click(MainForm form, string text) { Controls(form).OfType<Button>().Single(b => b.Text == text).PerformClick(); }
    internal static void Tray(MainForm form, string text) { Field<NotifyIcon>(form, "tray").ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == text).PerformClick(); }

    internal static IEnumerable<Control> Controls(Control parent)
    {
        // The walk is depth-first, and each parent comes before its children.
        foreach (Control child in parent.Controls) { yield return child; foreach (var inner in Controls(child)) yield return inner; }
    }

    public void Dispose()
    {
        foreach (var form in forms) { if (!form.IsDisposed) form.Close(); form.Dispose(); }
        // Kill throws InvalidOperationException for a process that has already exited.
        foreach (var process in processes) { try { process.Kill(); process.WaitForExit(); } catch (InvalidOperationException) { } }
        Environment.SetEnvironmentVariable("USER32_DESKTOP", null);
        // This runs last because the killed processes were started from files in this folder.
        Directory.Delete(folder, true);
    }
}
