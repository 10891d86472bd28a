/*
 * Tests the AlphaVSS_Demo program in two ways: one test starts the built executable under mono and
 * checks its start screen and exit code, and the others reach mMain's non-public static members by
 * reflection and run its copy routine on a temporary file. The helper connects the progress
 * delegate, captures console output under the invariant culture, and returns the copied bytes.
 * Each test then checks the content, the progress lines and any failure messages.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

namespace AlphaVSS_Demo.Tests
{
    public class mMainTests
    {
        /// <summary>
        /// The executable must sit in the test run's base directory, and it is started through mono
        /// rather than directly.
        /// </summary>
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
                // Closing standard input at once leaves the program no answer, and the test
                // expects that to end the start screen the way any key but y would.
                oProcess.StandardInput.Close();
                // Reading all output before waiting keeps a full output pipe from blocking the
                // child while the test waits on it.
                string sOutput = oProcess.StandardOutput.ReadToEnd();
                Assert.True(oProcess.WaitForExit(30000));
                Assert.Contains("** Greetings,", sOutput);
                Assert.Contains("by selecting the file you want to copy? (y/n)", sOutput);
                Assert.Equal(0, oProcess.ExitCode);
            }
        }

        [Fact]
        public void ShadowCopyCopiesTheFileWithItsProgress()
        {
            // Seed 1 makes the data the same on every run.
            byte[] aData = new byte[300000];
            new Random(1).NextBytes(aData);
            byte[] aCopy;
            string sOutput = PerformVSSCopy(aData, out aCopy);
            Assert.Equal(aData, aCopy);
            // The dot in 100.0% relies on the invariant culture that the helper sets.
            Assert.Contains("Copied 300000 of 300000 [100.0%]", sOutput);
            Assert.Contains("Done !", sOutput);
            Assert.Contains("Deleting Snapshot Set.", sOutput);
        }

        [Fact]
        public void ShadowCopyOfAnEmptyFileReportsItDone()
        {
            byte[] aCopy;
            // The test expects 100.0% for 0 of 0 bytes, so the percentage cannot come from a plain
            // 0/0 division.
            Assert.Contains("Copied 0 of 0 [100.0%]", PerformVSSCopy(new byte[0], out aCopy));
            Assert.Empty(aCopy);
        }

        [Fact]
        public void ShadowCopyIntoAMissingFolderReportsNoSuccess()
        {
            byte[] aCopy;
            // Only "copy" is created, so the destination "missing" does not exist; the copy must
            // start and then leave no file behind.
            string sOutput = PerformVSSCopy(new byte[1000], out aCopy, "missing");
            Assert.Null(aCopy);
            Assert.Contains("Copying file using API Routines.", sOutput);
            Assert.DoesNotContain("Done !", sOutput);
        }

        // Joins mMain.PerformVSSCopy and CopyProgressRoutine as Main does, and copies a file of these bytes
        // into the folder "copy", or into sDestName beside it; aCopy is null when no copy is there.
        private static string PerformVSSCopy(byte[] aData, out byte[] aCopy, string sDestName = "copy")
        {
            // A random folder under the temp path keeps runs apart.
            string sFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            string sDestFolder = Path.Combine(sFolder, sDestName);
            // "copy" is always made, so a failing case differs from a passing one only in its
            // destination name.
            Directory.CreateDirectory(Path.Combine(sFolder, "copy"));
            string sSource = Path.Combine(sFolder, "in-use.bin");
            File.WriteAllBytes(sSource, aData);

            Type oMain = Type.GetType("AlphaVSS_Demo.mMain, AlphaVSS_Demo", true);
            FieldInfo oCPR = oMain.GetField("m_oCPR", BindingFlags.NonPublic | BindingFlags.Static);
            // The delegate is built with the field's own type, so CopyProgressRoutine's signature
            // must match it.
            oCPR.SetValue(null, Delegate.CreateDelegate(oCPR.FieldType, oMain.GetMethod("CopyProgressRoutine", BindingFlags.NonPublic | BindingFlags.Static)));

            TextWriter oConsole = Console.Out;
            StringWriter oOutput = new StringWriter();
            // The culture is set on this thread because the invoked copy runs on it and formats
            // its numbers with it.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            Console.SetOut(oOutput);
            try
            {
                // Arguments are the source file and the destination folder, and any exception
                // inside arrives wrapped in TargetInvocationException.
                oMain.GetMethod("PerformVSSCopy", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { sSource, sDestFolder });
            }
            finally
            {
                // Restoring the console in finally keeps later output off the StringWriter even if
                // the copy throws.
                Console.SetOut(oConsole);
            }
            string sCopy = Path.Combine(sDestFolder, "in-use.bin");
            aCopy = File.Exists(sCopy) ? File.ReadAllBytes(sCopy) : null;
            // The whole temporary tree is deleted after the copy's bytes have been read into
            // memory.
            Directory.Delete(sFolder, true);
            return oOutput.ToString();
        }
    }
}
