/*
 * Runs SetupForm and the InstallerCore detection inside the test process. Tests read private
 * controls through reflection and dismiss message boxes with a timer. A test seeds an Illustrator
 * entry in the LocalMachine registry, can start a fake Illustrator through Sandbox, then clicks
 * buttons and checks labels, the progress bar, the installed state and the recorded order of
 * message boxes in boxes. The constructor wipes the Software keys only after its asserts confirm
 * that HOME and the registry path lie under the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace MelmeTra.Tests
{
    // The window runs in this process, whose HOME and MONO_REGISTRY_PATH the README's test
    // command points at temporary folders; each test gets fresh folders and registry keys.
    public class WindowTests
    {
        /// <summary>
        /// Button captions of every message box answered, in the order they appeared, across all
        /// Answering calls within one test.
        /// </summary>
        private readonly List<string> boxes = new List<string>();

        public WindowTests()
        {
            // The appended slash lets a value equal to the temp folder itself pass when
            // GetTempPath ends with a slash.
            Assert.StartsWith(Path.GetTempPath(), Environment.GetEnvironmentVariable("HOME") + "/");
            Assert.StartsWith(Path.GetTempPath(), Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") + "/");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Sandbox.NewFolder());
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Sandbox.NewFolder());
            // Passing false means a missing key is ignored instead of throwing.
            Registry.CurrentUser.DeleteSubKeyTree("Software", false);
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
        }

        private static T Get<T>(SetupForm form, string field)
        {
            // Reads a private instance field by name. If the field is renamed, GetField returns
            // null and this line throws.
            return (T)typeof(SetupForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static string ListIllustrator()
        {
            // Registers Illustrator 28.0 with ApplicationPath set to a fresh folder, and returns
            // where the executable would sit under it. The file itself is not created here.
            string appPath = Sandbox.NewFolder();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Adobe\Illustrator\28.0"))
                key.SetValue("ApplicationPath", appPath);
            return Path.Combine(appPath, "Support Files", "Contents", "Windows", "Illustrator.exe");
        }

        // Runs action while answering each message box the window opens: choose gets its
        // buttons, as "Retry|Cancel", and names the one to press.
        private void Answering(SetupForm form, Func<string, string> choose, Action action)
        {
            // A WinForms timer ticks on the UI thread and keeps firing while a modal box runs its
            // own message loop. That lets it click boxes opened during action, every 50 ms.
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    // ToArray takes a snapshot, because clicking closes a box and changes
                    // OpenForms while the loop runs.
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != form && f.Visible).ToArray())
                    {
                        List<Button> buttons = box.Controls.OfType<Button>().ToList();
                        string shown = string.Join("|", buttons.Select(b => b.Text));
                        boxes.Add(shown);
                        // First throws if choose names a caption that is not on the box, which
                        // fails the test.
                        buttons.First(b => b.Text == choose(shown)).PerformClick();
                    }
                };
                timer.Start();
                action();
            }
        }

        [Fact]
        public void WindowInstallsWithProgressAndAsksToRetryWhileIllustratorRuns()
        {
            ListIllustrator();
            using (var form = new SetupForm(false))
            {
                form.Show();
                Label env = Get<Label>(form, "lblEnv");
                Label status = Get<Label>(form, "lblStatus");
                Button install = Get<Button>(form, "btnInstall");
                Assert.Contains("安装目录：" + InstallerCore.GetExtensionTargetDir(), env.Text);
                Assert.Contains("检测到 Illustrator：28.0\r\n当前本机状态：尚未安装", env.Text);
                Assert.False(Get<Button>(form, "btnUninstall").Enabled);
                Assert.Null(Get<Button>(form, "btnLaunchAi").Parent);

                var statuses = new List<string>();
                status.TextChanged += (s, e) => statuses.Add(status.Text);
                Process illustrator = Sandbox.StartIllustrator();
                try
                {
                    // Choosing the last button presses Cancel on the Retry|Cancel prompt and then
                    // OK on the notice that follows.
                    Answering(form, buttons => buttons.Split('|').Last(), install.PerformClick);
                    Assert.StartsWith("安装未完成：检测到 Adobe Illustrator 正在运行", status.Text);
                    Assert.False(InstallerCore.IsAlreadyInstalled());

                    Answering(form, buttons =>
                    {
                        // Illustrator is stopped before Retry is pressed, so the retried check
                        // passes. Each later box gets its first button.
                        if (buttons == "Retry|Cancel") Sandbox.Stop(illustrator);
                        return buttons.Split('|')[0];
                    }, install.PerformClick);
                }
                finally
                {
                    Sandbox.Stop(illustrator);
                }

                // The expected sequence is Cancel then OK for the first attempt, and Retry then OK
                // for the second.
                Assert.Equal(new[] { "Retry|Cancel", "OK", "Retry|Cancel", "OK" }, boxes);
                Assert.True(InstallerCore.IsAlreadyInstalled());
                Assert.Contains("正在部署到 Adobe CEP 扩展目录…", statuses);
                Assert.StartsWith("安装成功", status.Text);
                Assert.Equal(100, Get<ProgressBar>(form, "bar").Value);
                Assert.True(Get<Button>(form, "btnUninstall").Enabled);
            }
        }

        [Fact]
        public void UninstallModeAsksOnceShownAndRemovesTheExtension()
        {
            // Installs directly, without the window, so the uninstall-mode form has something to
            // remove.
            InstallerCore.Install(null, null);
            using (var form = new SetupForm(true))
            {
                Answering(form, buttons => buttons.Split('|')[0], () =>
                {
                    form.Show();
                    // The confirmation appears only after Show, so events are pumped up to 50
                    // times until both the Yes|No question and the OK result have been answered.
                    for (int i = 0; i < 50 && boxes.Count < 2; i++) Application.DoEvents();
                });

                Assert.Equal(new[] { "Yes|No", "OK" }, boxes);
                Assert.False(InstallerCore.IsAlreadyInstalled());
                Assert.Equal("已卸载" + Program.ProductName + "，请重启 Illustrator 生效。", Get<Label>(form, "lblStatus").Text);
                Assert.Null(Registry.CurrentUser.OpenSubKey(InstallerCore.GetUninstallRegPath()));
            }
        }

        [Fact]
        public void LaunchButtonStartsTheIllustratorFoundInTheRegistry()
        {
            string exe = ListIllustrator();
            Sandbox.WriteScript(exe);
            using (var form = new SetupForm(false))
            {
                form.Show();
                Button launch = Get<Button>(form, "btnLaunchAi");
                Assert.NotNull(launch.Parent);
                launch.PerformClick();
                // The script written at exe records its own start, which is how the click is seen
                // to launch the registered path.
                Assert.True(Sandbox.Started(exe));
            }
        }

        // Under Mono the Windows folder names below are plain relative names, so they are looked
        // for in the current directory.
        private static string InCurrentDirectory(string relative, Action<string> action)
        {
            // The old directory is restored in finally so later relative paths in the process are
            // not affected.
            string old = Environment.CurrentDirectory;
            Environment.CurrentDirectory = Sandbox.NewFolder();
            try
            {
                string path = Path.Combine(Environment.CurrentDirectory, relative);
                action(path);
                return path;
            }
            finally
            {
                Environment.CurrentDirectory = old;
            }
        }

        [Fact]
        public void DetectionDeduplicatesTheRegistryViewsThenScansTheProgramFilesFolders()
        {
            const string found = @"C:\Program Files\Adobe/Adobe Illustrator 2025/Support Files/Contents/Windows/Illustrator.exe";
            ListIllustrator();
            IllustratorInfo info = null;
            InCurrentDirectory(found, path =>
            {
                Sandbox.WriteScript(path);
                // Detection runs while the sandbox is the current directory, so the Program Files
                // scan finds the script.
                info = InstallerCore.DetectIllustrator();
            });

            // 28.0 appears once even though several registry views list it, followed by the
            // version name taken from the scanned folder.
            Assert.Equal(new[] { "28.0", "Adobe Illustrator 2025" }, info.Versions);
            // EndsWith is used because the detected path is absolute, rooted in the sandbox
            // directory.
            Assert.EndsWith(found, info.ExecutablePath);
        }

        [Fact]
        public void WebsiteButtonHandsTheDownloadPageToTheSystem()
        {
            using (var form = new SetupForm(false))
            {
                form.Show();
                // A script at the address, read as a relative path, records that it was started.
                string page = InCurrentDirectory("https://vendor.example/app/download.html", path =>
                {
                    Sandbox.WriteScript(path);
                    Get<Button>(form, "btnWebsite").PerformClick();
                });
                // page was built as an absolute path, so it stays valid after the current
                // directory is restored.
                Assert.True(Sandbox.Started(page));
            }
        }
    }
}
