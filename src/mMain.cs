/*
 * Copies a file that may be locked by another process by taking a Volume Shadow Copy snapshot of
 * the file's volume and copying the file's twin from the snapshot device. Main runs a console menu
 * loop, picks a destination folder and source file through WinForms dialogs, then calls
 * PerformVSSCopy. PerformVSSCopy drives the VSS backup sequence in a fixed order and only then
 * hands the snapshot path to CopyFileEx. CopyFileEx reports progress through the delegate kept in
 * m_oCPR, which redraws a single console line.
 */
using System;
using System.Runtime.InteropServices;
using Alphaleonis.Win32.Vss;
using System.Windows.Forms;
using System.IO;
using Microsoft.VisualBasic;

namespace AlphaVSS_Demo
{
    static class mMain
    {
        /// <summary>
        /// Returns nonzero on success; SetLastError lets the zero case be turned into a
        /// Win32Exception that carries the native error code.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern int CopyFileEx([MarshalAs(UnmanagedType.VBByRefStr)] ref string lpExistingFileName, [MarshalAs(UnmanagedType.VBByRefStr)] ref string lpNewFileName, CopyProgressRoutine_Delegate lpProgressRoutine, int lpData, int lpBool, int dwCopyFlags);

        /// <summary>
        /// Shape of the native progress callback; returning 0 tells the copy to continue.
        /// </summary>
        private delegate long CopyProgressRoutine_Delegate(long totalFileSize, long totalBytesTransferred, long streamSize, long streamBytesTransferred, int dwStreamNumber, int dwCallbackReason, int hSourceFile, int hDestinationFile, int lpData);

        /// <summary>
        /// Kept in a static field so the delegate stays reachable, and is not garbage collected,
        /// while native code still calls it during the copy.
        /// </summary>
        private static CopyProgressRoutine_Delegate m_oCPR;

        /// <summary>
        /// WinForms common dialogs such as FolderBrowserDialog need a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main()
        {

            Console.BackgroundColor = ConsoleColor.White;
            Console.Clear();
            Console.SetWindowSize(90,30);
            Console.SetWindowPosition(0, 0);
            Console.ForegroundColor = ConsoleColor.DarkGreen;
            // Ctrl+C now arrives as an ordinary key press instead of ending the process, so at any
            // prompt it counts as "any other key".
            Console.TreatControlCAsInput = true;
            while (true)
            {
                Console.Clear();
                Console.WriteLine("*******************************************************************");
                Console.WriteLine("**                                                               **");
                Console.WriteLine("** Greetings,                                                    **");
                Console.WriteLine("**                                                               **");
                Console.WriteLine("** This small app is only for primary basic Testing              **");
                Console.WriteLine("** of VSS using Dot.Net Technology                               **");
                Console.WriteLine("** The app is base on the AlphaVSS open project:                 **");
                Console.Write("** ");
                Console.ForegroundColor = System.ConsoleColor.Blue;
                Console.Write("http://www.codeplex.com/alphavss");
                Console.ForegroundColor = System.ConsoleColor.DarkGreen;
                Console.WriteLine("                              **");
                Console.WriteLine("**                                                               **");
                Console.WriteLine("** The application is designed only for internal purposes!!      **");
                Console.WriteLine("** In no way use on production servers.                          **");
                Console.Write("** ");
                Console.ForegroundColor = System.ConsoleColor.DarkRed;
                Console.Write("Any use is at your own risk!!!");
                Console.ForegroundColor = System.ConsoleColor.DarkGreen;
                Console.WriteLine("                                **");
                Console.WriteLine("**                                                               **");
                Console.WriteLine("** Have Fun,                                                     **");
                Console.WriteLine("** Altetix Galdania                                                  **");
                Console.WriteLine("** ____________________________________________________________  **");
                Console.WriteLine("**                                                               **");
                Console.WriteLine("** Do you want to start the TEST                                 **");
                Console.WriteLine("** by selecting the file you want to copy? (y/n)                 **");
                Console.WriteLine("**                                                               **");
                Console.WriteLine("*******************************************************************");

                DialogResult oResult;
                var keyInfo = Console.ReadKey();
                // Both lowercase and uppercase y give ConsoleKey.Y; any other key ends the
                // program.
                if (keyInfo.Key.ToString() == "Y")
                {
                    // Option 2 jumps here, skipping the banner but choosing the folder and the
                    // file again.
                    Start_Point:

                    Console.Clear();
                    Console.Write("Starting Test Ver 0.01");
                    string sSourceFilename;

                    FolderBrowserDialog oFolderDlg = new FolderBrowserDialog();
                    string sDestFolder;

                    oFolderDlg.Description = "Select a destination folder (where the file will be copy to).";
                    oFolderDlg.ShowNewFolderButton = false;

                    // Cancelling the folder dialog does not abort; the destination falls back to
                    // the user's documents folder.
                    oResult = oFolderDlg.ShowDialog();
                    if (oResult == DialogResult.OK)
                        sDestFolder = oFolderDlg.SelectedPath;
                    else
                        sDestFolder = My.MyProject.Computer.FileSystem.SpecialDirectories.MyDocuments;

                    OpenFileDialog oFileDlg = new OpenFileDialog();
                    m_oCPR = new CopyProgressRoutine_Delegate(CopyProgressRoutine);

                    // The dialog does not validate the typed file name.
                    oFileDlg.ValidateNames = false;
                    oFileDlg.Title = "Select an in-use file you would like to copy.";
                    oFileDlg.Filter = "All files (*.*)|*.*";

                    // If the file dialog is cancelled, nothing is copied and control goes straight
                    // to the menu prompt.
                    if (oFileDlg.ShowDialog() == DialogResult.OK)
                    {
                        sSourceFilename = oFileDlg.FileName;
                        Console.Clear();
                        Console.WriteLine("File to Copy: ");
                        Console.WriteLine(sSourceFilename);
                        Console.WriteLine();
                        Console.WriteLine("The file will be copy to:");
                        Console.WriteLine(sDestFolder);
                        Console.WriteLine();
                        Console.WriteLine("Press any key to continue.");
                        Console.ReadKey();
                        Console.Clear();
                        PerformVSSCopy(sSourceFilename, sDestFolder);

                    }

                    Console.WriteLine();
                    Console.WriteLine("Press 1 to go to Start Point,2 to go to Select new File To Copy, any other key to exit.");
                    keyInfo = Console.ReadKey();
                    // "D1" and "D2" are the key names of the top-row digits, so numeric-keypad 1
                    // gives NumPad1 and exits through default.
                    switch (keyInfo.Key.ToString())
                    {
                        case "D1":
                            // Restarts the outer loop, which redraws the banner and asks y/n
                            // again.
                            continue;
                        case "D2":
                            goto Start_Point;
                        default:
                            return;
                    }


                }
                else
                {
                    return;
                }

            }
        }

        /// <summary>
        /// Example: 512 of 2048 bytes gives (512/2048)*100 = 25.0%; a zero-byte file skips the
        /// division and shows 100%. Resetting CursorLeft to 0 overwrites the same line on each
        /// callback.
        /// </summary>
        private static long CopyProgressRoutine(long totalFileSize, long totalBytesTransferred, long streamSize, long streamBytesTransferred, int dwStreamNumber, int dwCallbackReason, int hSourceFile, int hDestinationFile, int lpData)
        {
            double lPercent;
            lPercent = 100;
            if (totalFileSize != 0)
                lPercent = (totalBytesTransferred / (double)totalFileSize) * 100;

            Console.CursorLeft = 0;
            Console.Write("Copied " + totalBytesTransferred + " of " + totalFileSize
                 + " [" + Strings.Format(lPercent, "0.0") + "%]");


            return 0;
        }

        /// <summary>
        /// Each VSS step depends on the one before it: initialize, set backup state, gather writer
        /// metadata, start the set, add the volume, prepare, snapshot, read the properties. Only
        /// then does the snapshot path exist.
        /// </summary>
        private static void PerformVSSCopy(string sFilename, string sDestFolder)
        {
            Guid oSnapShotsetId;
            Guid oSnapShotId;
            FileInfo oFileInfo;
            oFileInfo = new FileInfo(sFilename);



            VssSnapshotProperties oSnapProp;

            IVssBackupComponents oVSSComponents = null;
            try
            {

                string sVolume;
                string sSnapshotFilename;
                string sBackupDestFile;
                IVssAsync oAsync;
                IVssImplementation oVSSImplementation;



                oVSSImplementation = VssUtils.LoadImplementation();
                Console.WriteLine("Initializing VssBackupComponents Object");
                oVSSComponents = oVSSImplementation.CreateVssBackupComponents();
                // Null means no earlier backup state document is loaded.
                oVSSComponents.InitializeForBackup(null);
                Console.WriteLine("Setting Backup State");
                // Declares a Full backup type before writers are asked for metadata.
                oVSSComponents.SetBackupState(false, true, VssBackupType.Full, false);

                Console.WriteLine("Gat Writers Metadata");
                // Each asynchronous VSS call must finish before the next step; Wait blocks until
                // then, and using disposes the async handle.
                using (oAsync = oVSSComponents.GatherWriterMetadata())
                {
                    oAsync.Wait();

                }
                Console.WriteLine("Starting Snapshot Set");
                oSnapShotsetId = oVSSComponents.StartSnapshotSet();
                // For "C:\Data\db.mdf" this gives "C:\", the root that is snapshotted.
                sVolume = oFileInfo.Directory.Root.Name;
                Console.WriteLine("Add To Snapshot Set the Volume: " + sVolume);
                // Guid.Empty leaves the choice of snapshot provider to VSS.
                oSnapShotId = oVSSComponents.AddToSnapshotSet(sVolume, System.Guid.Empty);
                Console.WriteLine("VSS Writers Prepare For Backup .");
                using (oAsync = oVSSComponents.PrepareForBackup())
                {
                    oAsync.Wait();

                }
                Console.WriteLine("Do Snapshot Set [this can take some time]");
                using (oAsync = oVSSComponents.DoSnapshotSet())
                {
                    oAsync.Wait();

                }
                // The snapshot device object is only available after DoSnapshotSet has completed.
                oSnapProp = oVSSComponents.GetSnapshotProperties(oSnapShotId);

                // Example: "C:\Data\db.mdf" with volume "C:\" becomes the device object +
                // "\Data\db.mdf", the same file as seen inside the snapshot.
                sSnapshotFilename = sFilename.Replace(sVolume, oSnapProp.SnapshotDeviceObject + "\\");
                // The copy keeps the original file name inside the chosen folder; with copy flags
                // 0, an existing file of that name is overwritten.
                sBackupDestFile = Path.Combine(sDestFolder, Path.GetFileName(sFilename));
                Console.WriteLine("Copying file using API Routines.");
                Console.WriteLine();
                // m_oCPR is passed so the progress routine is called as bytes are written.
                if (CopyFileEx(ref sSnapshotFilename, ref sBackupDestFile, m_oCPR, 0, 0, 0) == 0)
                    throw new System.ComponentModel.Win32Exception();


                Console.WriteLine();
                Console.WriteLine("Done !");
                Console.WriteLine("Deleting Snapshot Set.");
                // Reached only when the copy succeeded; the second argument forces the deletion.
                oVSSComponents.DeleteSnapshotSet(oSnapShotsetId, true);



            }
            catch (Exception ex)
            {
                // Errors are printed, not rethrown, so Main goes on to its menu prompt.
                Console.WriteLine();

                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
                Console.WriteLine();

            }
            finally
            {
                // Still null if loading the implementation or creating the components threw first.
                if (oVSSComponents != null)
                    oVSSComponents.Dispose();
            }
        }
        /// <summary>
        /// Opens the file for reading while sharing read access; if another process holds it with
        /// write access or an exclusive lock, the open throws and false is returned. Any other
        /// failure, such as a missing file, also returns false.
        /// </summary>
        private static bool CanOpenFileNormaly(string sFileName)
        {
            System.IO.FileStream oFS;

            // Purpose of Function is to Check if the file is in use
            // if the file is not in use then return True

            try
            {
                oFS = new System.IO.FileStream(sFileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                oFS.Close();

                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }


    }
}
