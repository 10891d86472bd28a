using System.Diagnostics;
using System.IO;
using Xunit;

namespace AlphaVSS_Demo.Tests
{
    public class mMainTests
    {
        private static readonly string sProgram = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "AlphaVSS_Demo.exe");

        [Fact]
        public void StartScreenEndsOnAnyKeyButY()
        {
            ProcessStartInfo oStart = new ProcessStartInfo("mono", "\"" + sProgram + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (Process oProcess = Process.Start(oStart))
            {
                oProcess.StandardInput.Close();
                string sOutput = oProcess.StandardOutput.ReadToEnd();
                Assert.True(oProcess.WaitForExit(30000));
                Assert.Contains("** Greetings,", sOutput);
                Assert.Contains("by selecting the file you want to copy? (y/n)", sOutput);
                Assert.Equal(0, oProcess.ExitCode);
            }
        }
    }
}
