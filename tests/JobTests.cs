/*
 * These xUnit tests drive MainForm through Host. Each test writes a desktop file, opens a form and
 * polls with Host.Until until the player's extended style becomes 0x8 | Overlay (locked) or plain
 * 0x8. They then check the state label. The tests click buttons and tray items by caption, and
 * they reach private fields and WndProc through reflection.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class JobTests
{
    [Fact]
    public void RenderWritesThePngOfTheWindow()
    {
        var file = Path.Combine(Path.GetTempPath(), "minitwitch-render.png");
        // The file is deleted first so that an image left by an earlier run cannot pass the test.
        File.Delete(file);
        // The render runs in a separate mono process, and exit code 0 means success.
        Assert.Equal(0, ProgramTests.Run("--render \"" + file + "\""));
        using (var form = new MainForm(true, false))
        using (var image = Image.FromFile(file))
            Assert.Equal(form.Size, image.Size);
    }

    [Fact]
    public void FindsOnlyThePlayerAndKeepsItsSelection()
    {
        using (var host = new Host())
        {
            // The different names give different pids, and only the chrome pid owns the player.
            int chrome = host.Start("chrome"), game = host.Start("game");
            var area = new Rectangle(0, 0, 320, 180);
            // Each window after the player differs from it in a single field: style 0, flags "-",
            // a title without the shared ending, another class, or another pid.
            host.Write(Host.Player(chrome),
                Host.Window(0x1002, chrome, "Chrome_WidgetWin_1", 0, "v", area, "Pas au premier plan — Twitch"),
                Host.Window(0x1003, chrome, "Chrome_WidgetWin_1", 0x8, "-", area, "Caché — Twitch"),
                Host.Window(0x1004, chrome, "Chrome_WidgetWin_1", 0x8, "v", area, "Une vidéo"),
                Host.Window(0x1005, chrome, "Autre_Classe", 0x8, "v", area, "Autre classe — Twitch"),
                Host.Window(0x1006, game, "Chrome_WidgetWin_1", 0x8, "v", area, "Autre processus — Twitch"));
            var form = host.Open();
            var players = Host.Field<ComboBox>(form, "players");
            // The list fills on the form's own schedule, so a non-null selection shows that the
            // scan has run.
            Assert.True(Host.Until(() => players.SelectedItem != null));
            // Assert.Single fails if any of the other windows was listed as well.
            Assert.Equal((IntPtr)Host.PlayerHandle, Assert.IsType<Player>(Assert.Single(players.Items)).Handle);

            // The second player comes first in window order, so only its handle keeps the selection.
            host.Write(Host.Window(0x1007, chrome, "Chrome_WidgetWin_1", 0x8, "v", area, "Deuxième — Twitch"), Host.Player(chrome));
            Host.Click(form, "Actualiser");
            // Both windows now match, and the new one comes first.
            Assert.Equal(2, players.Items.Count);
            Assert.Equal((IntPtr)Host.PlayerHandle, ((Player)players.SelectedItem).Handle);
        }
    }

    [Fact]
    public void GameModeLocksThePlayerAndGivesItBack()
    {
        using (var host = new Host())
        {
            int chrome = host.Start("chrome"), game = host.Start("game");
            // The game is in the foreground with a hidden cursor confined to a clip, so the player
            // is expected to lock.
            host.Write(Host.Player(chrome), game, true, true);
            var form = host.Open();
            Assert.True(Host.Until(Host.Locked));
            Assert.Contains("En jeu", Host.State(form));
            // The cursor is shown and still confined, which should bring the style back to plain
            // 0x8.
            host.Write(Host.Player(chrome), game, false, true);
            Assert.True(Host.Until(() => Host.Style() == 0x8));
            Assert.Contains("Menu / chat", Host.State(form));
        }
    }

    [Fact]
    public void LockRulesCautiousModeSatisfactoryAndBrowsers()
    {
        using (var host = new Host())
        {
            int chrome = host.Start("chrome"), game = host.Start("game"), factory = host.Start("FactoryGame");
            // The cursor is hidden but not confined, and with the form's only checkbox still
            // checked the player must stay unlocked for 1.5 s.
            host.Write(Host.Player(chrome), game, true, false);
            var form = host.Open();
            Host.Pump(1500);
            Assert.False(Host.Locked());
            // Unchecking the checkbox lets the same unconfined state lock the player.
            Host.Controls(form).OfType<CheckBox>().Single().Checked = false;
            Assert.True(Host.Until(Host.Locked));

            // x and y are the centre of the virtual screen.
            int x = host.Screen.Left + host.Screen.Width / 2, y = host.Screen.Top + host.Screen.Height / 2;
            // With FactoryGame in the foreground, a cursor 19 px right of the centre unlocks the
            // player, and the pump checks that it stays unlocked.
            host.Write(Host.Player(chrome), factory, true, false, x + 19, y);
            Assert.True(Host.Until(() => !Host.Locked()));
            Host.Pump(1000);
            Assert.False(Host.Locked());
            // At 18 px right and 18 px up from the centre, the player locks again.
            host.Write(Host.Player(chrome), factory, true, false, x + 18, y - 18);
            Assert.True(Host.Until(Host.Locked));

            // The foreground window now belongs to the player's own process, so the player stays
            // unlocked even with a hidden, confined cursor.
            host.Write(Host.Player(chrome), chrome, true, true);
            Assert.True(Host.Until(() => !Host.Locked()));
            Host.Pump(1000);
            Assert.False(Host.Locked());
        }
    }

    [Fact]
    public void PauseGivesThePlayerBackAndResumeLocksIt()
    {
        using (var host = new Host())
        {
            var form = Playing(host);
            Host.Click(form, "Suspendre la détection");
            // There is no wait here, so pausing must restore the style during the click itself.
            Assert.Equal(0x8, Host.Style());
            // This pump checks that the form's polling does not lock the player again while it is
            // paused.
            Host.Pump(1000);
            Assert.Equal(0x8, Host.Style());
            Assert.Contains("pause", Host.State(form));
            Host.Click(form, "Reprendre la détection");
            Assert.True(Host.Until(Host.Locked));
        }
    }

    [Fact]
    public void ManualChatFromTheHotkeyAndTheTray()
    {
        using (var host = new Host())
        {
            var form = Playing(host);
            var wndProc = typeof(MainForm).GetMethod("WndProc", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // 0x0312 is WM_HOTKEY, with hotkey id 1, sent straight to the private WndProc.
            Action hotkey = () => wndProc.Invoke(form, new object[] { Message.Create(form.Handle, 0x0312, (IntPtr)1, IntPtr.Zero) });
            Action tray = () => Host.Tray(form, "Chat manuel / automatique");
            // Both paths run on the same form, so each must end locked again for the next one to
            // start from a locked player.
            foreach (var chat in new[] { hotkey, tray })
            {
                chat();
                Assert.Equal(0x8, Host.Style());
                Host.Pump(1000);
                Assert.Equal(0x8, Host.Style());
                chat();
                Assert.True(Host.Until(Host.Locked));
            }
        }
    }

    [Fact]
    public void PlayerThatRefusesStylesIsLeftAndDetectionSuspended()
    {
        using (var host = new Host())
        {
            int chrome = host.Start("chrome"), game = host.Start("game");
            // The player's flags are "vr" instead of "v", and the test expects the form to leave
            // its style at 0x8 and suspend detection.
            host.Write(Host.Player(chrome, "vr"), game, true, true);
            var form = host.Open();
            Assert.True(Host.Until(() => Host.State(form).Contains("Détection suspendue")));
            Assert.Equal(0x8, Host.Style());
            Assert.Contains("Reprendre", Host.Field<Label>(form, "hint").Text);
        }
    }

    [Fact]
    public void StartupItemWritesAndRemovesTheRunValue()
    {
        const string key = @"Software\Microsoft\Windows\CurrentVersion\Run";
        // The value is removed first because the tray item toggles it; false means a missing value
        // is no error.
        using (var run = Registry.CurrentUser.CreateSubKey(key)) run.DeleteValue("MiniTwitch", false);
        using (var host = new Host())
        {
            var form = host.Open();
            Func<object> value = () => { using (var run = Registry.CurrentUser.OpenSubKey(key)) return run.GetValue("MiniTwitch"); };
            // Each call shows a message box; the timer closes it from inside its modal loop.
            using (var closer = new System.Windows.Forms.Timer { Interval = 200 })
            {
                // ToList copies the list before closing, because each Close removes a form from
                // Application.OpenForms.
                closer.Tick += delegate { foreach (var box in Application.OpenForms.Cast<Form>().Where(f => !(f is MainForm)).ToList()) box.Close(); };
                closer.Start();
                Host.Tray(form, "Démarrage Windows : activer / désactiver");
                // The first toggle writes the quoted executable path followed by --background, and
                // the second removes the value.
                Assert.Equal("\"" + Application.ExecutablePath + "\" --background", value());
                Host.Tray(form, "Démarrage Windows : activer / désactiver");
                Assert.Null(value());
            }
        }
    }

    [Fact]
    public void BackgroundStartHidesTheShownForm()
    {
        using (var host = new Host())
        {
            // Open(true) still calls Show, so the form must hide itself afterwards.
            var form = host.Open(true);
            Assert.True(Host.Until(() => !form.Visible));
        }
    }

    [Fact]
    public void HideAndShowFromTheTrayAndTheShowEvent()
    {
        using (var host = new Host())
        {
            var form = host.Open();
            // Hiding happens during the click, so no wait is needed.
            Host.Click(form, "Réduire");
            Assert.False(form.Visible);
            Host.Tray(form, "Afficher Mini Twitch");
            Assert.True(form.Visible);
            Host.Click(form, "Réduire");
            // OpenExisting throws if the form has not created the named event, and setting it must
            // show the form again.
            using (var show = EventWaitHandle.OpenExisting(@"Local\MiniTwitch.Show")) show.Set();
            Assert.True(Host.Until(() => form.Visible));
        }
    }

    [Fact]
    public void QuitFromTheTrayAndTheStopEventRestoresThePlayer()
    {
        using (var host = new Host())
        {
            var form = Playing(host);
            Host.Tray(form, "Quitter et restaurer le lecteur");
            // The tray item disposes the form and restores the style before PerformClick returns.
            Assert.True(form.IsDisposed);
            Assert.Equal(0x8, Host.Style());

            // The same desktop file is still in place, so a new form locks the player again.
            form = host.Open();
            Assert.True(Host.Until(Host.Locked));
            // The Stop event works like the tray item, but its effect is checked by polling.
            using (var stop = EventWaitHandle.OpenExisting(@"Local\MiniTwitch.Stop")) stop.Set();
            Assert.True(Host.Until(() => form.IsDisposed));
            Assert.Equal(0x8, Host.Style());
        }
    }

    // A form whose player is locked by a game that holds a hidden, confined cursor.
    static MainForm Playing(Host host)
    {
        // The game window is in the foreground with a hidden cursor confined to a clip, so the
        // player is expected to lock.
        int chrome = host.Start("chrome"), game = host.Start("game");
        host.Write(Host.Player(chrome), game, true, true);
        var form = host.Open();
        Assert.True(Host.Until(Host.Locked));
        return form;
    }
}
