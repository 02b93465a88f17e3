/*
 * Turns running at Windows logon on or off for the current user through the Run registry key, and
 * tells the user the result.
 */
using Microsoft.Win32;

internal static class Startup
{
    private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run";
    internal static void Toggle(string exe)
    {
        // CreateSubKey opens the key, or creates it if missing.
        using (var run = Registry.CurrentUser.CreateSubKey(Key))
        {
            var enabled = run.GetValue("MiniTwitch") != null;
            // The quoted path survives spaces, and --background makes the app start hidden;
            // DeleteValue with false does not throw if the value is already gone.
            if (enabled) run.DeleteValue("MiniTwitch", false); else run.SetValue("MiniTwitch", "\"" + exe + "\" --background");
            System.Windows.Forms.MessageBox.Show(enabled ? "Démarrage automatique désactivé." : "Mini Twitch se lancera en arrière-plan à l’ouverture de ta session Windows.", "Mini Twitch");
        }
    }
}
