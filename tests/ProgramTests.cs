using System.Diagnostics;
using System.IO;
using Xunit;

public class ProgramTests
{
    [Fact]
    public void SelfTestPasses()
    {
        Assert.Equal(0, Run("--self-test"));
    }

    // The built program as users start it: mono App.exe, with the stand-in libuser32.so beside it.
    internal static int Run(string arguments)
    {
        var exe = Path.Combine(Path.GetDirectoryName(typeof(ProgramTests).Assembly.Location), "App.exe");
        using (var process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false }))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
