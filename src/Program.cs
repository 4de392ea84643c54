/*
 * Checks that a required component package is installed, intact and not older than the version
 * passed on the command line, then runs a flashing tool whose path comes from the registry. Main
 * reads the installed version and product code, and SnpSanityCheck validates a registered local
 * server executable. If that check fails, the user may repair through msiexec, after which Main
 * calls itself once; the static triedRepair flag keeps this from repeating. After the version
 * comparison, FindFirmwareUpdateTool resolves the shared static flashToolPath, and
 * FireExternalProcess runs it and waits for it to finish. Helpers to install from an MSI and to
 * copy an installer into the common application data folder sit alongside.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO;
using System.Diagnostics;
using System.Reflection;

namespace Brimeto.FirmwareUpdate.Launcher
{
    class Program
    {
        /// <summary>
        /// Registry.GetValue needs the full key name including the hive root, so these paths start
        /// with the hive name.
        /// </summary>
        private const string RegKeyPcSuite = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Brimeto\\Installations\\{B9B3B0C1-4339-4B04-B627-F712C07E08F7}";
        private const string RegKeySnpSlave = "HKEY_CLASSES_ROOT\\CLSID\\{D3894AC5-0B63-49AA-AE8F-8D06863944BC}";
        private const string RegkeyFirmwareUpdate = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Brimeto\\Components\\FirmwareUpdate";

        private const string DialogTitle = "Firmware Update Preparation";

        private const string InstallationFile = "optical_pos_c_components.msi";
        /// <summary>
        /// Serves as the default for the registry lookup and is overwritten with the resolved,
        /// quote-trimmed path by FindFirmwareUpdateTool.
        /// </summary>
        private static string flashToolPath = "FlashTool.exe";
        /// <summary>
        /// Set before Main re-enters itself, so a second failed check shows an error instead of
        /// offering repair again.
        /// </summary>
        private static bool triedRepair = false;

        static void Main(string[] args)
        {
            // Any argument count other than exactly one exits silently.
            if (args.GetLength(0) != 1)
            {
                //Needs one argument (currently running version)
                return;
            }

            string currentVersionNumber = args[0];

            //Get installed version number from registry
            string currentInstalledVersionNumber = (string)Registry.GetValue(RegKeyPcSuite, "ProductVersion", "");
            // Registry.GetValue returns the "" default when the value is missing but null when the
            // key is missing; both fail IsNullOrEmpty below.
            string productcode = (string)Registry.GetValue(RegKeyPcSuite, "ProductCode", "");
            // The integrity check runs only when both values are present; a missing version falls
            // through to the not-installed message.
            if (!String.IsNullOrEmpty(currentInstalledVersionNumber) && !String.IsNullOrEmpty(productcode))
            {
                //Sanity check the current installation
                if (!SnpSanityCheck())
                {
                    if (triedRepair)
                    {
                        MessageBox.Show("Installation of required package 'Brimeto Optical Positioning Communication Components' is still corrupted.\n" +
                            "Try to uninstall/reinstall it before continuing.", DialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    else
                    {
                        //Registry keys or dll vere not properly installed
                        DialogResult result = MessageBox.Show("Current installation of required package 'Brimeto Optical Positioning Communication Components' is corrupted.\n" +
                            "Try to repair?", DialogTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                        if (result == DialogResult.Yes)
                        {
                            // The /f repair option with u and m rewrites user and machine registry
                            // entries for the product. The exit code is not checked.
                            FireExternalProcess("msiexec.exe", "/fum " + productcode);
                            triedRepair = true;
                            // The recursive call re-reads the registry and repeats the check; the
                            // return that follows stops the outer call from continuing.
                            Main(args);
                        }
                        return;
                    }
                }
            }

            if (String.IsNullOrEmpty(currentInstalledVersionNumber))
            {
                //Required package not installed. Display info and exit
                System.Windows.Forms.MessageBox.Show("To run this application, required package 'Brimeto Optical Positioning Communication Components' needs to be installed/updated.", DialogTitle, System.Windows.Forms.MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }


            //Parse version numbers...
            Version current;
            Version installed;
            // The Version constructor throws on malformed text such as "abc" or a single component
            // like "4", and the message is shown.
            try
            {
                current = new Version(currentVersionNumber);
                installed = new Version(currentInstalledVersionNumber);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, DialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // For example, argument "4.2.0" against installed "4.1.5" gives current > installed,
            // so the user is asked whether to proceed.
            if (current > installed)
            {
                String msgUpdate = "The installed version of 'Brimeto Optical Positioning Communication Components' is old and should be updated.\n\n" +
                    "Do you want to continue anyway?";

                DialogResult result = MessageBox.Show(msgUpdate, DialogTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (result == DialogResult.No)
                {
                    return;
                }
            }

            // On success this also leaves flashToolPath holding the path that is run next.
            if (FindFirmwareUpdateTool())
            {
                FireExternalProcess(flashToolPath);
            }
            else
            {
                MessageBox.Show("Could not find firmware update tool. You may need a newer version of 'Brimeto Optical Positioning Communication Components'.", DialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        static bool FindFirmwareUpdateTool()
        {
            // The current field value is the default, so if the key exists without ToolPath the
            // relative name "FlashTool.exe" is checked.
            flashToolPath = (string)Registry.GetValue(RegkeyFirmwareUpdate, "ToolPath", flashToolPath);
            if (String.IsNullOrEmpty(flashToolPath))
            {
                return false;
            }

            try
            {
                // Registry paths may be stored in quotes, which File.Exists would not match.
                flashToolPath = flashToolPath.Trim(new char[] { '"' });
                if (!System.IO.File.Exists(flashToolPath))
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs msiexec /i on the MSI file name; passive mode shows only progress with no prompts.
        /// Returns false on a non-zero exit code, but a launch failure yields 0 from
        /// FireExternalProcess and is reported only by that method's dialog.
        /// </summary>
        static bool InstallComponents(bool passive)
        {
            string installerPath = InstallationFile;
            if (String.IsNullOrEmpty(installerPath))
            {
                return false;
            }

            string arguments;
            if (passive)
            {
                arguments = String.Format("/i \"{0}\" /passive", installerPath);
            }
            else
            {
                arguments = String.Format("/i \"{0}\"", installerPath);
            }

            int exitcode = FireExternalProcess("msiexec.exe", arguments);
            if (exitcode != 0)
            {
                MessageBox.Show("Installation of required component 'Brimeto Optical Positioning Communication Components' failed.\n" +
                    "Try to install it separately.", DialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies installerFile from currentPath into an installer folder under the common
        /// application data folder and returns the copy's path, or "" after showing an error.
        /// </summary>
        static string CopyInstallerLocal(string installerFile, string currentPath)
        {
            string brimetoInstallerPath = "Brimeto AB\\Installer";
            string commondata = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
            string installerPath = System.IO.Path.Combine(commondata, brimetoInstallerPath);

            string origFile = System.IO.Path.Combine(currentPath, installerFile);
            string destFile = System.IO.Path.Combine(installerPath, installerFile);

            try
            {
                System.IO.FileInfo fi = new System.IO.FileInfo(destFile);
                if (fi.Exists)
                {
                    // Resets attributes such as read-only on an existing copy so that the Delete
                    // below can remove it.
                    fi.Attributes = FileAttributes.Normal;
                }

                // CreateDirectory does nothing if the folder already exists, and Delete does
                // nothing if the file is missing, so these steps work on a first run.
                System.IO.Directory.CreateDirectory(installerPath);
                System.IO.File.Delete(destFile);
                System.IO.File.Copy(origFile, destFile, true);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Installation of required component 'Brimeto Optical Positioning Communication Components' failed.\n\n" +
                    ex.Message, DialogTitle, System.Windows.Forms.MessageBoxButtons.OK, MessageBoxIcon.Error);
                return "";
            }

            return destFile;
        }

        /// <summary>
        /// Passes only if the LocalServer32 default value under the class ID names a file whose
        /// product major version is at least 4. For example, 3.9 fails and 4.0 passes.
        /// </summary>
        static bool SnpSanityCheck()
        {
            string localserver = RegKeySnpSlave + "\\LocalServer32";
            // An empty value name reads the key's default value.
            string localserverPath = (string)Registry.GetValue(localserver, "", "");
            if (String.IsNullOrEmpty(localserverPath))
            {
                return false;
            }

            try
            {
                localserverPath = localserverPath.Trim(new char[] { '"' });
                // A missing file makes GetVersionInfo throw, which the catch turns into false.
                FileVersionInfo vi = FileVersionInfo.GetVersionInfo(localserverPath);
                if (vi.ProductMajorPart < 4)
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs the file with no arguments.
        /// </summary>
        static int FireExternalProcess(string fileToRun)
        {
            return FireExternalProcess(fileToRun, "");
        }

        static int FireExternalProcess(string fileToRun, string arguments)
        {
            try
            {
                ProcessStartInfo pi = new ProcessStartInfo(fileToRun);
                pi.Arguments = arguments;
                // The child starts in the launcher's own directory, not the caller's current
                // directory.
                pi.WorkingDirectory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                Process updateProcess = System.Diagnostics.Process.Start(pi);
                // Blocks until the child exits so its exit code can be returned.
                updateProcess.WaitForExit();
                return updateProcess.ExitCode;
            }
            catch (Exception ex)
            {
                string message = String.Format(
                      "{0}" +
                      "\n\n(Command: {1} {2})",
                      ex.Message, fileToRun, arguments);
                MessageBox.Show(message, "An error occurred", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // After showing the error, returns 0, the same value as a successful run.
                return 0;
            }
        }
    }
}
