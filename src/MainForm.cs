/*
 * Runs a window that watches whether a game is being played and, when it is, makes a chosen Twitch
 * player window click-through so input reaches the game; when play stops, it puts the window's
 * original behaviour back. A 50 ms timer drives everything: it checks cross-process stop/show
 * signals, refreshes the list of candidate windows, and calls Detect, which asks Policy whether to
 * lock and then locks or restores the player. The fields locked, lockedPlayer and original are
 * shared by LockPlayer, Restore and Detect, and every state change ends in UpdateState so labels,
 * buttons and the tray text stay in step. A Ctrl+Shift+Space hotkey and a tray menu toggle forced
 * chat mode or pause detection, and closing the form restores the player first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

internal sealed class MainForm : Form
{
    /// <summary>
    /// Win32 hotkey values: MOD_CONTROL, MOD_SHIFT, MOD_NOREPEAT (holding the keys does not repeat
    /// the hotkey) and the virtual key code for Space.
    /// </summary>
    private const uint ModControl = 0x0002, ModShift = 0x0004, ModNoRepeat = 0x4000, VkSpace = 0x20;
    private const int GwlExStyle = -20;
    /// <summary>
    /// WS_EX_LAYERED, WS_EX_TRANSPARENT and WS_EX_NOACTIVATE; the player counts as locked only when
    /// all three bits are set on its extended style (GWL_EXSTYLE), so clicks pass through it and it
    /// never takes focus.
    /// </summary>
    private const int ExLayered = 0x80000, ExTransparent = 0x20, ExNoActivate = 0x08000000;
    private const uint LwaAlpha = 2;

    /// <summary>
    /// Named auto-reset events let another process, such as a second launch, ask this instance to
    /// quit or come forward; WaitOne(0) in the timer uses up one signal per set.
    /// </summary>
    private readonly EventWaitHandle stopSignal = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\MiniTwitch.Stop");
    private readonly EventWaitHandle showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\MiniTwitch.Show");
    private bool backgroundStart;
    private readonly Color bg = Color.FromArgb(22, 23, 27), surface = Color.FromArgb(35, 37, 43), muted = Color.FromArgb(166, 170, 180), mint = Color.FromArgb(185, 228, 198);
    private readonly ComboBox players = new ComboBox();
    private readonly Button toggle = new Button();
    private readonly Button refresh = new Button();
    private readonly Button minimize = new Button();
    private readonly CheckBox cautious = new CheckBox();
    private readonly Label state = new Label();
    private readonly Label hint = new Label();
    private readonly Label shortcut = new Label();
    private readonly NotifyIcon tray = new NotifyIcon();
    private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
    /// <summary>
    /// lockedPlayer is the window whose style was changed, and original is its extended style
    /// before the change; Restore needs both, so they are set together in LockPlayer.
    /// </summary>
    private Player selected, lockedPlayer;
    private int original;
    /// <summary>
    /// automatic false means the user paused detection; faulted means a lock failed and detection
    /// was turned off until Toggle clears it; forceChat keeps the player clickable while detection
    /// stays on.
    /// </summary>
    private bool locked, closing, automatic = true, faulted, forceChat, registered;
    /// <summary>
    /// Time in clock milliseconds when play was first seen without a break; -1 means none pending,
    /// and any reset here restarts the 350 ms wait in Policy.Decide.
    /// </summary>
    private long hiddenSince = -1;
    private int ticks;
    private string activity = "";
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly bool previewMode;

    internal MainForm(bool preview = false, bool background = false)
    {
        backgroundStart = background;
        previewMode = preview;
        Text = "Mini Twitch — Mode jeu";
        ClientSize = new Size(560, 510); MinimumSize = MaximumSize = new Size(576, 549);
        StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = bg; ForeColor = Color.White; Font = new Font("Segoe UI", 10);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        var mark = new PictureBox { Image = Icon.ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(28, 26, 44, 44) };
        Controls.Add(mark);
        TextLabel("Mini Twitch", 84, 23, 390, 40, 19, Color.White, FontStyle.Bold);
        TextLabel("Le jeu et le chat. La bascule se fait toute seule.", 86, 65, 405, 24, 9, muted, FontStyle.Regular);

        var card = new Panel { Bounds = new Rectangle(28, 112, 504, 100), BackColor = surface };
        Controls.Add(card);
        state.SetBounds(16, 14, 472, 28); state.Font = new Font("Segoe UI", 12, FontStyle.Bold); state.ForeColor = mint; card.Controls.Add(state);
        hint.SetBounds(16, 50, 472, 42); hint.Font = new Font("Segoe UI", 9); hint.ForeColor = muted; card.Controls.Add(hint);

        TextLabel("LECTEUR TWITCH", 28, 234, 400, 22, 8, muted, FontStyle.Bold);
        players.SetBounds(28, 260, 396, 32); players.DropDownStyle = ComboBoxStyle.DropDownList; players.BackColor = surface; players.ForeColor = Color.White; players.FlatStyle = FlatStyle.Flat; players.DrawMode = DrawMode.OwnerDrawFixed; players.ItemHeight = 24;
        // Owner drawing paints each row on the dark surface colour with an ellipsis for long
        // titles; index -1 is passed when the closed box has no item.
        players.DrawItem += (sender, e) => { using (var b = new SolidBrush(surface)) e.Graphics.FillRectangle(b, e.Bounds); if (e.Index >= 0 && e.Index < players.Items.Count) TextRenderer.DrawText(e.Graphics, players.Items[e.Index].ToString(), Font, new Rectangle(e.Bounds.X + 6, e.Bounds.Y, e.Bounds.Width - 8, e.Bounds.Height), Color.White, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter); if ((e.State & DrawItemState.Focus) != 0) e.DrawFocusRectangle(); };
        players.SelectedIndexChanged += (sender, e) => { selected = players.SelectedItem as Player; UpdateState(); };
        Controls.Add(players);
        StyleButton(refresh, "Actualiser", 434, 258, 98, 34, false); refresh.Click += (sender, e) => RefreshPlayers();
        StyleButton(toggle, "Suspendre la détection", 28, 390, 504, 46, true); toggle.Font = new Font("Segoe UI", 11, FontStyle.Bold); toggle.Click += (sender, e) => Toggle();
        cautious.Text = "Menus à curseur logiciel · mode prudent"; cautious.Checked = true; cautious.ForeColor = Color.White; cautious.BackColor = bg; cautious.SetBounds(28, 308, 504, 26);
        // A change in cautious mode restarts the wait and re-evaluates at once rather than on the
        // next tick.
        cautious.CheckedChanged += (sender, e) => { hiddenSince = -1; Detect(); }; Controls.Add(cautious);
        TextLabel("Profil Satisfactory intégré · Ctrl + Maj + Espace pour le chat", 28, 346, 504, 24, 9, muted, FontStyle.Regular);
        shortcut.SetBounds(28, 460, 380, 24); shortcut.Font = new Font("Segoe UI", 9); shortcut.ForeColor = muted; Controls.Add(shortcut);
        StyleButton(minimize, "Réduire", 430, 452, 102, 32, false);
        minimize.Click += (sender, e) => { Hide(); tray.ShowBalloonTip(2000, "Mini Twitch", "La détection continue près de l’horloge.", ToolTipIcon.Info); };

        var menu = new ContextMenuStrip();
        menu.Items.Add("Afficher Mini Twitch", null, (sender, e) => Reveal());
        menu.Items.Add("Chat manuel / automatique", null, (sender, e) => ForceChat());
        menu.Items.Add("Suspendre / reprendre la détection", null, (sender, e) => Toggle());
        // Starts whatever .exe the user picks as a new installer; the running instance stays open.
        menu.Items.Add("Mise à jour...", null, delegate {
            using (var dialog = new OpenFileDialog { Title = "Choisir le nouvel installateur Mini Twitch", Filter = "Installateur Mini Twitch (*.exe)|*.exe" })
                if (dialog.ShowDialog() == DialogResult.OK) Process.Start(dialog.FileName);
        });
        menu.Items.Add("Démarrage Windows : activer / désactiver", null, delegate { Startup.Toggle(Application.ExecutablePath); });
        menu.Items.Add("Quitter et restaurer le lecteur", null, (sender, e) => Close());
        // The tray icon is hidden in preview so a preview window leaves no trace near the clock.
        tray.Icon = Icon; tray.ContextMenuStrip = menu; tray.Visible = !previewMode; tray.DoubleClick += (sender, e) => Reveal();

        // At 50 ms per tick, the list refresh every 20 ticks happens about once a second, and the
        // 350 ms wait in Policy spans about 7 ticks.
        timer.Interval = 50;
        timer.Tick += delegate {
            // Stop is checked first so a pending show request is ignored when both are set.
            if (stopSignal.WaitOne(0)) { Close(); return; }
            if (showSignal.WaitOne(0)) Reveal();
            // A locked window that closed, or whose handle now belongs to another process, is
            // dropped without Restore since there is no window left to fix.
            if (lockedPlayer != null && !Alive(lockedPlayer)) { locked = false; lockedPlayer = null; }
            if (++ticks % 20 == 0) RefreshPlayers();
            Detect();
        };
        if (!previewMode) timer.Start();
        // Hiding through BeginInvoke lets Show finish before the form disappears; backgroundStart
        // is cleared so later Reveal calls activate the window normally.
        Shown += delegate {
            RefreshPlayers();
            if (backgroundStart) { backgroundStart = false; BeginInvoke((Action)(() => Hide())); }
        };
        // Preview fills the list with a sample entry and never starts the timer, hotkey or window
        // enumeration.
        if (previewMode) { players.Items.Add(new Player { Title = "Torvolin — Twitch" }); players.SelectedIndex = 0; UpdateState(); }
        else RefreshPlayers();
    }
    protected override bool ShowWithoutActivation => previewMode || backgroundStart || base.ShowWithoutActivation;
    private void TextLabel(string text, int x, int y, int w, int h, float size, Color color, FontStyle weight) { Controls.Add(new Label { Text = text, Bounds = new Rectangle(x, y, w, h), ForeColor = color, Font = new Font("Segoe UI", size, weight) }); }
    private void StyleButton(Button b, string text, int x, int y, int w, int h, bool primary)
    {
        b.Text = text; b.SetBounds(x, y, w, h); b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 0;
        b.BackColor = primary ? mint : surface; b.ForeColor = primary ? Color.FromArgb(23, 33, 27) : Color.White; b.Cursor = Cursors.Hand; Controls.Add(b);
    }
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // registered stays false if another program already owns the shortcut, which UpdateState
        // reports in the shortcut label.
        if (!previewMode) registered = Win.RegisterHotKey(Handle, 1, ModNoRepeat | ModControl | ModShift, VkSpace);
        // Window attribute 20 is set through DWM; any exception is swallowed so the form still
        // opens when the call fails.
        int dark = 1; try { Win.DwmSetWindowAttribute(Handle, 20, ref dark, 4); } catch { }
    }
    protected override void WndProc(ref Message m)
    {
        // 0x0312 is WM_HOTKEY; id 1 matches the hotkey registered in OnHandleCreated.
        if (m.Msg == 0x0312 && m.WParam.ToInt32() == 1) ForceChat();
        base.WndProc(ref m);
    }
    private void ForceChat()
    {
        // Switching forced chat on restores the player at once; either way the lock wait starts
        // over.
        forceChat = !forceChat; hiddenSince = -1;
        if (forceChat) Restore();
        UpdateState();
    }
    /// <summary>
    /// Checking the process id as well as IsWindow guards against a handle that was reused by
    /// another process.
    /// </summary>
    private bool Alive(Player p) { return p != null && Win.IsWindow(p.Handle) && Win.Pid(p.Handle) == p.Pid; }
    private void Reveal() { Show(); WindowState = FormWindowState.Normal; Activate(); }
    /// <summary>
    /// Rebuilds the player list only when the enumerated windows differ in count, order, handle,
    /// process id or title, so an unchanged list keeps its selection and does not flicker.
    /// </summary>
    private void RefreshPlayers()
    {
        if (closing || previewMode) return;
        var found = new List<Player>();
        Win.EnumWindows((h, d) => { if (Win.Candidate(h)) found.Add(new Player { Handle = h, Pid = Win.Pid(h), Title = Win.Title(h) }); return true; }, IntPtr.Zero);
        IntPtr keep = selected == null ? IntPtr.Zero : selected.Handle;
        bool changed = found.Count != players.Items.Count;
        for (int index = 0; !changed && index < found.Count; index++) { var existing = (Player)players.Items[index]; changed = existing.Handle != found[index].Handle || existing.Pid != found[index].Pid || existing.Title != found[index].Title; }
        if (changed)
        {
            players.BeginUpdate(); players.Items.Clear(); foreach (var p in found) players.Items.Add(p);
            // The previous selection is kept by handle; if it is gone and exactly one window was
            // found, that one is picked, otherwise nothing is selected. Example: selected window
            // closed, two others found, so index is -1 and selected becomes null.
            int index = -1; for (int i = 0; i < found.Count; i++) if (found[i].Handle == keep) index = i; if (index < 0 && found.Count == 1) index = 0;
            players.SelectedIndex = index; players.EndUpdate(); selected = players.SelectedItem as Player;
        }
        UpdateState();
    }
    private void UpdateState()
    {
        // Conditions are tested in order, so a fault outranks a pause, which outranks having no
        // player.
        state.Text = faulted ? "○  Détection suspendue" : !automatic ? "○  Automatique en pause" : selected == null ? "○  En attente du mini lecteur" : forceChat ? "●  Chat manuel · lecteur cliquable" : locked ? "●  En jeu · clics traversants" : "●  Menu / chat · lecteur cliquable";
        state.ForeColor = selected == null || !automatic ? muted : mint;
        toggle.Text = automatic ? "Suspendre la détection" : "Reprendre la détection"; toggle.Enabled = true;
        // The list and refresh button are locked while a window is click-through so the selection
        // cannot change under it.
        players.Enabled = !locked; refresh.Enabled = !locked;
        hint.Text = faulted ? "Windows n’a pas appliqué le mode jeu. Clique sur Reprendre pour réessayer." : !automatic ? "Le lecteur reste cliquable. Reprends quand tu veux." : selected == null ? "Ouvre un PiP Twitch : il sera sélectionné automatiquement." : locked ? "Curseur visible : le PiP redevient cliquable." : forceChat ? "Le chat reste ouvert. Ctrl + Maj + Espace reprend la détection." : "Curseur visible ou libre : priorité au chat.";
        shortcut.Text = !registered && !previewMode ? "Raccourci occupé · menu près de l’horloge" : locked ? "Jeu détecté · " + activity : "Ctrl + Maj + Espace · chat / automatique";
        shortcut.AutoEllipsis = true;
        tray.Text = locked ? "Mini Twitch · JEU automatique" : automatic ? "Mini Twitch · CHAT automatique" : "Mini Twitch · Détection en pause";
    }
    private void Toggle()
    {
        automatic = !automatic; faulted = false; hiddenSince = -1;
        if (!automatic) Restore();
        UpdateState();
    }

    /// <summary>
    /// Runs every tick: asks Policy whether to lock, then locks, keeps the lock, or restores.
    /// </summary>
    private void Detect()
    {
        if (closing || previewMode) return;
        bool playing = Win.Playing(cautious.Checked, out activity);
        // When Policy says no, any current lock is undone; Decide also resets hiddenSince so the
        // next run of play waits the full 350 ms.
        if (!Policy.Decide(automatic && !forceChat, selected != null, playing, clock.ElapsedMilliseconds, ref hiddenSince)) { if (locked) Restore(); UpdateState(); return; }
        // While already locked, the three style bits are checked again each tick and put back if
        // something cleared them.
        if (!locked) LockPlayer();
        else if (Alive(lockedPlayer) && (Win.GetWindowLong(lockedPlayer.Handle, GwlExStyle) & (ExLayered | ExTransparent | ExNoActivate)) != (ExLayered | ExTransparent | ExNoActivate))
        {
            int current = Win.GetWindowLong(lockedPlayer.Handle, GwlExStyle); Win.ApplyStyle(lockedPlayer.Handle, current | ExLayered | ExTransparent | ExNoActivate);
            // If the layered bit had been lost, the alpha is set again to 255 so the window stays
            // fully visible.
            if ((current & ExLayered) == 0) Win.SetLayeredWindowAttributes(lockedPlayer.Handle, 0, 255, LwaAlpha);
        }
        UpdateState();
    }
    private void LockPlayer()
    {
        // The selected window must still exist and still pass Win.Candidate before its style is
        // touched.
        if (!Alive(selected) || !Win.Candidate(selected.Handle)) return;
        original = Win.GetWindowLong(selected.Handle, GwlExStyle); lockedPlayer = selected;
        Win.ApplyStyle(selected.Handle, original | ExLayered | ExTransparent | ExNoActivate);
        // A window that was not layered before gets full opacity (alpha 255, LWA_ALPHA); without
        // it a newly layered window may not draw.
        bool layered = (original & ExLayered) != 0 || Win.SetLayeredWindowAttributes(selected.Handle, 0, 255, LwaAlpha);
        // When the bits did not stick, the change is undone and detection is paused with faulted
        // set, so it is not retried every tick.
        if (!layered || (Win.GetWindowLong(selected.Handle, GwlExStyle) & (ExLayered | ExTransparent | ExNoActivate)) != (ExLayered | ExTransparent | ExNoActivate))
        { Restore(); automatic = false; faulted = true; return; }
        locked = true;
    }
    private void Restore()
    {
        // Win.RestoreBits combines the current style with the saved original; lock flags are
        // cleared even if the window is gone.
        if (Alive(lockedPlayer)) { int current = Win.GetWindowLong(lockedPlayer.Handle, GwlExStyle); Win.ApplyStyle(lockedPlayer.Handle, Win.RestoreBits(current, original)); }
        lockedPlayer = null; locked = false;
    }
    /// <summary>
    /// closing stops Detect and RefreshPlayers from running again, and the timer is stopped before
    /// Restore so no tick can lock the player after it is restored.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e) { closing = true; timer.Stop(); Restore(); base.OnFormClosing(e); }
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // The hotkey is unregistered only if registration succeeded.
        if (registered && !previewMode) Win.UnregisterHotKey(Handle, 1);
        tray.Visible = false; tray.Dispose(); timer.Dispose(); stopSignal.Dispose(); showSignal.Dispose(); base.OnFormClosed(e);
    }
}
