/*
 * Entry point that picks one of three modes from the arguments. A self-test checks Policy
 * decisions and Win style-bit handling, and returns a distinct nonzero code for the first group
 * that fails. A render mode draws a MainForm off-screen into the PNG file named by the second
 * argument. Otherwise the program runs normally, and a session-local named mutex keeps it to one
 * instance.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Drawing;

static class Program {
  const int GwlExStyle = -20;
  const int ExTopmost = 0x8;
  const int ExLayered = 0x80000;
  /// <summary>
  /// Holds the ExLayered bit, so the probe window below is layered when SetLayeredWindowAttributes
  /// is called.
  /// </summary>
  const int OverlayBits = 0x08080020;
  const uint LayeredAlpha = 2u;

  [STAThread]
  static int Main(string[] args) {
    if (args.Length > 0 && args[0] == "--self-test") {
      if (!Policy.WantLock(true, true, true) || Policy.WantLock(false, true, true) || Policy.WantLock(true, false, true) || Policy.WantLock(true, true, false)) return 3;
      // Ready is true once 350 ms have passed: 449-100 gives 349 and fails, 450-100 gives 350 and
      // passes. A start of -1 means not started.
      if (Policy.Ready(-1, 500) || Policy.Ready(100, 449) || !Policy.Ready(100, 450)) return 4;
      if (Policy.CursorAllowsLock(true, 1, false, true, true) || Policy.CursorAllowsLock(true, 3, true, true, true) || Policy.CursorAllowsLock(true, 2, false, true, true)) return 10;
      if (Policy.CursorAllowsLock(false, 0, false, true, true) || Policy.CursorAllowsLock(true, 0, true, false, true) || Policy.CursorAllowsLock(true, 0, true, true, false)) return 11;
      if (!Policy.CursorAllowsLock(true, 0, true, true, true) || !Policy.CursorAllowsLock(true, 0, false, false, false)) return 12;
      if (!Policy.IsSatisfactory("FactoryGameSteam-Win64-Shipping", "") || !Policy.IsSatisfactory("FactoryGameEGS-Win64-Shipping", "") || Policy.IsSatisfactory("chrome", "Satisfactory sur Twitch")) return 13;
      if (!Policy.SatisfactoryAllowsLock(true, 0, true) || Policy.SatisfactoryAllowsLock(true, 1, true) || Policy.SatisfactoryAllowsLock(true, 0, false) || Policy.SatisfactoryAllowsLock(false, 0, true)) return 14;
      long hold = -1;
      // Decide records the first time in hold, then refuses until the delay passes. Hold starts at
      // 0, so 200 gives 200 ms and is refused, and 350 gives 350 ms and is allowed.
      if (Policy.Decide(true,true,true,0,ref hold) || Policy.Decide(true,true,true,200,ref hold) || !Policy.Decide(true,true,true,350,ref hold)) return 5;
      // A false condition must refuse and reset hold to -1, so the sequence at 500 restarts the
      // wait and only passes at 850.
      if (Policy.Decide(true,true,false,400,ref hold) || hold != -1) return 6;
      if (Policy.Decide(true,true,true,500,ref hold) || !Policy.Decide(true,true,true,850,ref hold)) return 7;
      if (Policy.Decide(false,true,true,900,ref hold) || hold != -1) return 8;
      if (Policy.Decide(true,false,true,1000,ref hold) || hold != -1) return 9;
      Win.Playing(true, out _); Win.Playing(false, out _);
      // The -1 case has every bit set, so RestoreBits must give back the exact original even when
      // it already had the overlay bits.
      foreach (int original in new int[] { 0, ExTopmost, ExLayered, OverlayBits, -1 }) {
        if (Win.RestoreBits(original | OverlayBits, original) != original) return 1;
      }
      using (var probe = new Form()) {
        IntPtr handle = probe.Handle;
        int original = Win.GetWindowLong(handle, GwlExStyle);
        Win.SetWindowLong(handle, GwlExStyle, original | OverlayBits);
        bool ok = Win.SetLayeredWindowAttributes(handle, 0, 255, LayeredAlpha);
        int changed = Win.GetWindowLong(handle, GwlExStyle);
        // Restores the style before the check, so the probe is left as it was found even when the
        // test fails.
        Win.SetWindowLong(handle, GwlExStyle, Win.RestoreBits(changed, original));
        if (!ok || (changed & OverlayBits) != OverlayBits || Win.GetWindowLong(handle, GwlExStyle) != original) return 2;
      }
      return 0;
    }
    if (args.Length == 2 && args[0] == "--render") {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      using (var form = new MainForm(true, false)) {
        form.ShowInTaskbar = false;
        form.StartPosition = FormStartPosition.Manual;
        // Far off-screen, so the shown window is not seen while it is captured.
        form.Location = new Point(-20000,-20000);
        form.Show();
        // Forces a paint before DrawToBitmap copies the window.
        form.Refresh();
        using (var bitmap = new Bitmap(form.Width, form.Height))
        {
          form.DrawToBitmap(bitmap, new Rectangle(0, 0, form.Width, form.Height));
          bitmap.Save(args[1], System.Drawing.Imaging.ImageFormat.Png);
        }
        form.Close();
      }
      return 0;
    }
    bool created;
    using (var mutex = new Mutex(true, @"Local\MiniTwitchDesktopPro", out created)) {
      if (!created) {
        try {
          // Wakes the running instance through its named event. If the event cannot be opened, the
          // catch tells the user instead.
          using (var show = EventWaitHandle.OpenExisting(@"Local\MiniTwitch.Show")) show.Set();
        } catch {
          MessageBox.Show("Mini Twitch est déjà ouvert. Son icône est près de l’horloge.", "Mini Twitch");
        }
        return 0;
      }
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      using (var form = new MainForm(false, Array.IndexOf(args, "--background") >= 0)) Application.Run(form);
    }
    return 0;
  }
}
