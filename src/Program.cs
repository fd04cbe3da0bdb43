/*
 * Installs an application for the current user: it stops running copies, unpacks a zip embedded as
 * the manifest resource "Payload" into a folder under Local AppData, adds Desktop and Start Menu
 * shortcuts through the WScript.Shell COM object, launches the installed executable and reports
 * the result in a message box. Main runs these steps in order inside one try, so an exception from
 * any step skips the remaining steps and shows an error box instead of the success message.
 * CreateShortcut swallows its own errors, so a failed shortcut never aborts the install.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Windows.Forms;
using System.Reflection;

namespace IndependentBooksSetup
{
    class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                // Names are given without ".exe", the form GetProcessesByName matches against.
                string[] appNames = new[] { "IndependentBooks", "app_server" };
                foreach (var appName in appNames)
                {
                    try
                    {
                        foreach (var process in Process.GetProcessesByName(appName))
                        {
                            // Kill can throw if the process has already exited or cannot be
                            // accessed; the empty catch lets the loop continue with the other
                            // processes.
                            try
                            {
                                process.Kill();
                                // Waits at most 3 seconds; if the process is still running after
                                // that, setup continues anyway.
                                process.WaitForExit(3000);
                            }
                            catch { }
                        }
                    }
                    catch { }
                }

                // Setup target install directory in Local AppData
                string installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "IndependentBooks");
                if (!Directory.Exists(installDir))
                {
                    Directory.CreateDirectory(installDir);
                }

                // Extract embedded payload zip
                string installDirFullPath = Path.GetFullPath(installDir);
                // The trailing separator makes the prefix check below match only paths inside the
                // folder. Without it, "...\IndependentBooksX\a.dll" would pass a StartsWith test
                // against "...\IndependentBooks".
                if (!installDirFullPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    installDirFullPath += Path.DirectorySeparatorChar;
                }

                // The data folder sits beside the install folder rather than inside it, and
                // nothing here writes into it.
                string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IndependentBooks", "data");
                if (!Directory.Exists(dataDir))
                {
                    Directory.CreateDirectory(dataDir);
                }

                Assembly assembly = Assembly.GetExecutingAssembly();
                // The name must match the embedded resource's logical name exactly. A mismatch
                // yields null, which ends setup through the exception in the else branch.
                using (Stream stream = assembly.GetManifestResourceStream("Payload"))
                {
                    if (stream != null)
                    {
                        using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
                        {
                            foreach (var entry in archive.Entries)
                            {
                                // If FullName is rooted, Path.Combine returns it unchanged, and
                                // the prefix check then rejects it. GetFullPath also resolves ".."
                                // segments before the check.
                                string destinationPath = Path.Combine(installDir, entry.FullName);
                                string fullDestinationPath = Path.GetFullPath(destinationPath);

                                // Zip Slip path traversal protection
                                if (!fullDestinationPath.StartsWith(installDirFullPath, StringComparison.OrdinalIgnoreCase))
                                {
                                    // Entries extracted before this one stay on disk, because the
                                    // whole setup stops here.
                                    throw new InvalidOperationException("Zip Slip path traversal blocked: " + entry.FullName);
                                }

                                // Zip directory entries end in "/", so their Name is empty.
                                if (string.IsNullOrEmpty(entry.Name))
                                {
                                    // Directory entry
                                    Directory.CreateDirectory(destinationPath);
                                }
                                else
                                {
                                    // File entry
                                    Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
                                    // Overwrite is true, so files from an earlier install are
                                    // replaced.
                                    entry.ExtractToFile(destinationPath, true);
                                }
                            }
                        }
                    }
                    else
                    {
                        throw new Exception("Installation package is corrupted: payload stream not found.");
                    }
                }

                // Create Desktop shortcut
                string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                string shortcutPath = Path.Combine(desktopPath, "Independent Books.lnk");
                // Both shortcuts point at the executable path even if extraction did not produce
                // it.
                CreateShortcut(shortcutPath, Path.Combine(installDir, "IndependentBooks.exe"), installDir, "Independent Books - 1:1 Tally Prime Accounting Application");

                // Create Start Menu shortcut
                string startMenuDir = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                string appStartMenuFolder = Path.Combine(startMenuDir, "Independent Books");
                Directory.CreateDirectory(appStartMenuFolder);
                CreateShortcut(Path.Combine(appStartMenuFolder, "Independent Books.lnk"), Path.Combine(installDir, "IndependentBooks.exe"), installDir, "Independent Books");

                // Auto-launch Independent Books
                string exePath = Path.Combine(installDir, "IndependentBooks.exe");
                // Launches without waiting, so the success box appears while the app starts.
                if (File.Exists(exePath))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = exePath,
                        WorkingDirectory = installDir
                    });
                }

                // The Desktop shortcut is mentioned only if CreateShortcut actually made it.
                MessageBox.Show("Independent Books has been successfully installed!" + (File.Exists(shortcutPath) ? "\n\nA shortcut has been created on your Desktop." : ""),
                    "Independent Books Setup",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Only the exception's message is shown; no stack trace or log is written.
                MessageBox.Show("Installation failed:\n" + ex.Message, "Installation Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static void CreateShortcut(string shortcutPath, string targetPath, string workingDir, string description)
        {
            try
            {
                // Returns null when the ProgID is not registered on the machine.
                Type wshType = Type.GetTypeFromProgID("WScript.Shell");
                // Without WScript.Shell no shortcut is made; the install still reports
                // success, without the shortcut line.
                if (wshType == null) return;

                // The dynamic calls are bound at run time against the COM object, so a misspelled
                // member fails only when it runs, and the catch below swallows that failure.
                dynamic wshShell = Activator.CreateInstance(wshType);
                dynamic shortcut = wshShell.CreateShortcut(shortcutPath);

                shortcut.TargetPath = targetPath;
                shortcut.WorkingDirectory = workingDir;

                // Try to set icon if exists in install directory
                string iconPath = Path.Combine(workingDir, "app.ico");
                if (File.Exists(iconPath))
                {
                    // ",0" selects the first icon in the file.
                    shortcut.IconLocation = iconPath + ",0";
                }

                shortcut.Description = description;
                // The .lnk file is written only here. An error before this point, swallowed by the
                // catch, leaves no shortcut, and the caller then omits the shortcut line.
                shortcut.Save();
            }
            catch { }
        }
    }
}
