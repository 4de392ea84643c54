using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Brimeto.FirmwareUpdate.Launcher.Tests
{
    // Each test runs Program.Main in this process as the runtime would, against Mono's registry
    // files in a new temporary folder and the stand-ins copied to the output folder.
    public class ProgramTests
    {
        private const string PcSuite = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Brimeto\\Installations\\{B9B3B0C1-4339-4B04-B627-F712C07E08F7}";
        private const string SnpSlave = "HKEY_CLASSES_ROOT\\CLSID\\{D3894AC5-0B63-49AA-AE8F-8D06863944BC}\\LocalServer32";
        private const string FirmwareUpdate = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Brimeto\\Components\\FirmwareUpdate";
        private const string ProductCode = "{6F2A9C41-8E3B-4D57-A0C2-5B1E7D934F08}";

        private static readonly string OutputFolder = Path.GetDirectoryName(typeof(ProgramTests).Assembly.Location);
        private static readonly string Server = Path.Combine(OutputFolder, "SnpSlave.exe");
        private static readonly string Tool = Path.Combine(OutputFolder, "FlashTool.exe");
        private static readonly string Missing = Path.Combine(OutputFolder, "Missing.exe");
        private static readonly string RanLog = Path.Combine(OutputFolder, "ran.log");
        private static readonly Type Program = Type.GetType("Brimeto.FirmwareUpdate.Launcher.Program, Launcher");

        static ProgramTests()
        {
            // Mono takes the registry folder from the first registry call on, and looks a bare
            // program name up in the current directory and on PATH.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            Environment.SetEnvironmentVariable("PATH", OutputFolder + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Directory.SetCurrentDirectory(OutputFolder);
        }

        // Writes what the components' installer would; a null leaves that entry out.
        private static void Install(string version, string server, string toolPath)
        {
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\Brimeto", false);
            Registry.ClassesRoot.DeleteSubKeyTree("CLSID", false);
            if (version != null)
            {
                Registry.SetValue(PcSuite, "ProductVersion", version);
                Registry.SetValue(PcSuite, "ProductCode", ProductCode);
            }
            Registry.SetValue(SnpSlave, "", server);
            if (toolPath != null)
            {
                Registry.SetValue(FirmwareUpdate, "ToolPath", toolPath);
            }
        }

        // Starts Main as a new process would and gives each message box the answer; returns the
        // boxes shown, each as "caption: message".
        private static List<string> Run(DialogResult answer, params string[] args)
        {
            Program.GetField("triedRepair", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            Program.GetField("flashToolPath", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, "FlashTool.exe");
            File.Delete(RanLog);
            List<string> shown = new List<string>();
            using (Timer timer = new Timer { Interval = 100 })
            {
                timer.Tick += delegate
                {
                    // Main shows one box at a time, and the answer closes it at once.
                    if (Application.OpenForms.Count > 0)
                    {
                        Form box = Application.OpenForms[0];
                        shown.Add(box.Text + ": " + box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                        box.DialogResult = answer;
                    }
                };
                timer.Start();
                Program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
            }
            return shown;
        }

        // What the stand-ins were started with.
        private static string Ran()
        {
            return File.Exists(RanLog) ? File.ReadAllText(RanLog).Trim() : "";
        }

        [Fact]
        public void NoArgumentEndsAtOnce()
        {
            Install("4.2.0", Server, Tool);
            Assert.Empty(Run(DialogResult.OK));
            Assert.Equal("", Ran());
        }

        [Fact]
        public void MissingPackageAsksForInstallation()
        {
            Install(null, Server, Tool);
            Assert.Contains("needs to be installed/updated", Assert.Single(Run(DialogResult.OK, "4.2.0")));
            Assert.Equal("", Ran());
        }

        [Fact]
        public void CorruptedInstallationOffersOneRepair()
        {
            Install("4.2.0", Missing, Tool);
            Assert.Contains("is corrupted.\nTry to repair?", Assert.Single(Run(DialogResult.No, "4.2.0")));
            Assert.Equal("", Ran());

            List<string> shown = Run(DialogResult.Yes, "4.2.0");
            Assert.Equal("msiexec.exe /fum " + ProductCode, Ran());
            Assert.Equal(2, shown.Count);
            Assert.Contains("Try to repair?", shown[0]);
            Assert.Contains("is still corrupted", shown[1]);

            // The stand-in script has no product version, so it counts as below 4.
            Install("4.2.0", Tool, Tool);
            Assert.Contains("Try to repair?", Assert.Single(Run(DialogResult.No, "4.2.0")));

            // Without a product code there is nothing to repair with, so the check is skipped.
            Registry.SetValue(PcSuite, "ProductCode", "");
            Assert.Empty(Run(DialogResult.No, "4.2.0"));
            Assert.Equal("FlashTool.exe", Ran());
        }

        [Fact]
        public void UnreadableVersionShowsParseMessage()
        {
            Install("4.2.0", Server, Tool);
            string parseMessage = Assert.Throws<ArgumentException>(() => new Version("3")).Message;
            Assert.Equal("Firmware Update Preparation: " + parseMessage, Assert.Single(Run(DialogResult.OK, "3")));
            Assert.Equal("", Ran());
        }

        [Fact]
        public void OlderPackageAsksBeforeFlashing()
        {
            Install("4.2.0", Server, Tool);
            Assert.Contains("is old and should be updated", Assert.Single(Run(DialogResult.No, "4.2.1")));
            Assert.Equal("", Ran());
            Assert.Contains("is old and should be updated", Assert.Single(Run(DialogResult.Yes, "4.2.1")));
            Assert.Equal("FlashTool.exe", Ran());

            Install("4.2.0", Server, "\"" + Tool + "\"");
            Assert.Empty(Run(DialogResult.No, "4.2.0"));
            Assert.Equal("FlashTool.exe", Ran());
        }

        [Fact]
        public void FlashToolIsFoundOrReported()
        {
            // Without ToolPath the tool is looked for in the current directory.
            Install("4.2.0", Server, null);
            Assert.Empty(Run(DialogResult.OK, "4.2.0"));
            Assert.Equal("FlashTool.exe", Ran());

            Install("4.2.0", Server, Missing);
            Assert.Contains("Could not find firmware update tool", Assert.Single(Run(DialogResult.OK, "4.2.0")));

            string notRunnable = Path.Combine(OutputFolder, "NotRunnable.exe");
            File.WriteAllText(notRunnable, "");
            Install("4.2.0", Server, notRunnable);
            string shown = Assert.Single(Run(DialogResult.OK, "4.2.0"));
            Assert.StartsWith("An error occurred: ", shown);
            Assert.EndsWith("(Command: " + notRunnable + " )", shown);
            Assert.Equal("", Ran());
        }
    }
}
