/*
 * Drives the installer end to end as a child process and checks what it leaves on disk and in
 * Mono's file-backed registry: the extension files, a copy of the executable in a maintenance
 * folder, the uninstall entry and the PlayerDebugMode keys. The path properties and the Registry
 * helper read from the same home the child was given, so they see exactly what it wrote. Run is
 * the only launcher, Install wraps it for the success case, and Backups looks for leftover backup
 * folders beside the extension. A test has to install first before it breaks the setup or
 * uninstalls.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace MelmeTra.Tests
{
    // Runs the built MelmeTra.exe under mono, each run with a HOME and registry of its own.
    public class SilentTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own home folder and
        /// registry.
        /// </summary>
        private readonly string home = Sandbox.NewFolder();

        private string ExtensionDir => Path.Combine(home, ".config", "Adobe", "CEP", "extensions", Program.BundleId);
        private string MaintDir => Path.Combine(home, ".local", "share", "PelravanSmartDieline");
        private string CacheDir => Path.Combine(home, ".local", "share", "Temp", "cep_cache");

        private string Registry(string key)
        {
            // Mono stores each key as a values.xml under a lowercased, slash-separated path. For
            // example, Software\Adobe\CSXS.6 becomes
            // .mono/registry/CurrentUser/software/adobe/csxs.6/values.xml. A null result means the
            // key was never written.
            string file = Path.Combine(home, ".mono", "registry", "CurrentUser", key.Replace('\\', '/').ToLowerInvariant(), "values.xml");
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }

        private int Run(string args, out string stderr)
        {
            // The assembly path is quoted so a folder with spaces stays one argument. args is
            // appended as given, so tests can pass padded or differently spelled switches.
            var start = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardError = true,
            };
            start.EnvironmentVariables["HOME"] = home;
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(home, "machine");
            // With the XDG variables removed, the child builds its config and data folders from
            // HOME, which is what the path properties expect.
            start.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            start.EnvironmentVariables.Remove("XDG_DATA_HOME");
            using (Process process = Process.Start(start))
            {
                // Standard error is read to the end before waiting. Waiting first could block if
                // the child fills the pipe.
                stderr = process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private void Install(string args = "/S")
        {
            string stderr;
            // A clean install must exit with 0 and write nothing to standard error.
            Assert.Equal(0, Run(args, out stderr));
            Assert.Equal("", stderr);
        }

        private string[] Backups()
        {
            // Backups are named after the bundle id with a .bak- suffix and sit in the same parent
            // folder. None should remain after a success or after a failure that was rolled back.
            return Directory.GetDirectories(Path.GetDirectoryName(ExtensionDir), Program.BundleId + ".bak-*");
        }

        [Fact]
        public void SilentInstallDeploysRegistersAndReplacesAnEarlierInstall()
        {
            Install();

            Assert.True(File.Exists(Path.Combine(ExtensionDir, "CSXS", "manifest.xml")));
            Assert.True(File.Exists(Path.Combine(ExtensionDir, "index.html")));
            Assert.Contains("3.2.15", File.ReadAllText(Path.Combine(ExtensionDir, "CSXS", "manifest.xml")));
            Assert.True(File.Exists(Path.Combine(MaintDir, "MelmeTra.exe")));
            Assert.Contains("--uninstall /S", Registry(InstallerCore.GetUninstallRegPath()));
            // These checks fix the range of CSXS versions that get PlayerDebugMode: versions 6 and
            // 18 are written, and 5 and 19 are not.
            Assert.Null(Registry(@"Software\Adobe\CSXS.5"));
            Assert.Contains("PlayerDebugMode", Registry(@"Software\Adobe\CSXS.6"));
            Assert.Contains("PlayerDebugMode", Registry(@"Software\Adobe\CSXS.18"));
            Assert.Null(Registry(@"Software\Adobe\CSXS.19"));

            // A file that is not in the package shows that the second install replaces the folder
            // instead of merging into it.
            File.WriteAllText(Path.Combine(ExtensionDir, "stale.js"), "");
            // Surrounding spaces and a different spelling check that the silent switch is
            // recognized in more than one form.
            Install(" --SILENT ");

            Assert.False(File.Exists(Path.Combine(ExtensionDir, "stale.js")));
            Assert.True(File.Exists(Path.Combine(ExtensionDir, "CSXS", "manifest.xml")));
            Assert.Empty(Backups());
        }

        [Fact]
        public void SilentInstallRefusesWhileIllustratorRuns()
        {
            Process illustrator = Sandbox.StartIllustrator();
            try
            {
                string stderr;
                // Exit code 1 with no extension folder shows the running-Illustrator check happens
                // before anything is deployed.
                Assert.Equal(1, Run("-s", out stderr));
                Assert.Contains("Illustrator 正在运行", stderr);
                Assert.False(Directory.Exists(ExtensionDir));
            }
            finally
            {
                Sandbox.Stop(illustrator);
            }
        }

        [Fact]
        public void FailedInstallRestoresThePreviousExtension()
        {
            Install();
            File.WriteAllText(Path.Combine(ExtensionDir, "previous.txt"), "kept");
            // A plain file where the maintenance folder goes makes the registration step fail.
            Directory.Delete(MaintDir, true);
            File.WriteAllText(MaintDir, "");

            string stderr;
            // The earlier extension has already been moved aside when registration fails, so
            // finding the marker file again proves it was restored.
            Assert.Equal(1, Run("/silent", out stderr));

            Assert.NotEqual("", stderr);
            Assert.Equal("kept", File.ReadAllText(Path.Combine(ExtensionDir, "previous.txt")));
            Assert.Empty(Backups());
        }

        [Fact]
        public void SilentUninstallRemovesTheExtensionItsCacheAndTheEntry()
        {
            Install();
            // Cache folders are named host, version and bundle id. Only the one carrying this
            // panel's id may be removed.
            string ownCache = Path.Combine(CacheDir, "ILST_28.0_store.pelravan.dieline.panel");
            string otherCache = Path.Combine(CacheDir, "ILST_28.0_com.other.panel");
            Directory.CreateDirectory(ownCache);
            Directory.CreateDirectory(otherCache);

            string stderr;
            Assert.Equal(0, Run("--uninstall /S", out stderr));

            Assert.False(Directory.Exists(ExtensionDir));
            Assert.False(Directory.Exists(ownCache));
            Assert.True(Directory.Exists(otherCache));
            Assert.Null(Registry(InstallerCore.GetUninstallRegPath()));
        }
    }
}
