/*
 * Installs or removes an Illustrator CEP extension that ships as a zip resource inside the
 * executable, either silently from the command line or through a setup form. Main reads the
 * switches and, in silent mode, calls InstallerCore.Install or Uninstall directly, turning any
 * exception into exit code 1. Install extracts the resource into a new temp staging folder and
 * finds the folder that holds CSXS\manifest.xml. It then moves any existing extension folder aside
 * as a backup and copies the payload into the per-user CEP extensions folder. Finally it clears
 * matching CEP cache folders, sets debug-mode registry values and writes an uninstall entry that
 * points at a copied maintenance executable. A failure after the backup moves the backup back, and
 * the staging folder is deleted whether or not the install succeeded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MelmeTra
{
    /// <summary>
    /// Product constants used by InstallerCore: BundleId names both the extension folder and the
    /// uninstall registry key, and ResourceName must match the manifest resource name of the
    /// embedded zip.
    /// </summary>
    internal static class Program
    {
        public const string ProductName = "tellanix·智能刀模";
        public const string ProductEn = "Pelravan Smart Dieline";
        public const string Version = "3.2.15";
        public const string Publisher = "示例软件工作室";
        public const string BundleId = "store.pelravan.dieline";
        public const string WebsiteUrl = "https://vendor.example/app/download.html";
        public const string ResourceName = "MelmeTra.payload.zip";

        [STAThread]
        private static int Main(string[] args)
        {
            bool silent = false;
            bool uninstall = false;
            if (args != null)
            {
                foreach (string raw in args)
                {
                    // Each argument is trimmed and lowercased, so "/S", " -s " and "--SILENT" all
                    // match, while a null argument becomes empty and matches nothing; unknown
                    // switches are ignored and the order of switches does not matter.
                    string a = (raw ?? "").Trim().ToLowerInvariant();
                    if (a == "/s" || a == "-s" || a == "--silent" || a == "/silent") silent = true;
                    else if (a == "--uninstall" || a == "/uninstall" || a == "-u") uninstall = true;
                }
            }

            if (silent)
            {
                try
                {
                    // Null callbacks mean no progress reporting, and for Install no retry prompt,
                    // so a running Illustrator makes the silent install throw at once instead of
                    // waiting.
                    if (uninstall) InstallerCore.Uninstall(null);
                    else InstallerCore.Install(null, null);
                    return 0;
                }
                catch (Exception ex)
                {
                    // The message goes to standard error and exit code 1 tells the caller the run
                    // failed.
                    Console.Error.WriteLine(ex.Message);
                    return 1;
                }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Without a silent switch the form is told only whether to uninstall, and the process
            // returns 0 whatever happens inside the form.
            Application.Run(new SetupForm(uninstall));
            return 0;
        }
    }

    /// <summary>
    /// Result of DetectIllustrator: Versions holds registry subkey names or folder names, with no
    /// two equal when compared case-insensitively, and ExecutablePath stays empty when no
    /// Illustrator.exe was found.
    /// </summary>
    internal sealed class IllustratorInfo
    {
        public List<string> Versions = new List<string>();
        public string ExecutablePath = "";
    }

    internal static class InstallerCore
    {
        public static string GetExtensionTargetDir()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Per-user roaming path such as
            // AppData\Roaming\Adobe\CEP\extensions\store.pelravan.dieline; IsAlreadyInstalled,
            // Install and Uninstall all work on this one folder.
            return Path.Combine(appData, "Adobe", "CEP", "extensions", Program.BundleId);
        }

        public static string GetMaintDir()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(local, "PelravanSmartDieline");
        }

        public static string GetMaintExePath()
        {
            return Path.Combine(GetMaintDir(), "MelmeTra.exe");
        }

        public static string GetUninstallRegPath()
        {
            // The path is relative to a hive, and RegisterUninstaller and Uninstall both open it
            // under Registry.CurrentUser, so the entry belongs to the current user.
            return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Program.BundleId;
        }

        public static bool IsAlreadyInstalled()
        {
            // Only the manifest counts: a target folder without CSXS\manifest.xml is treated as
            // not installed.
            return File.Exists(Path.Combine(GetExtensionTargetDir(), "CSXS", "manifest.xml"));
        }

        public static bool IsIllustratorRunning()
        {
            try
            {
                // If listing processes throws, the answer is false, so callers go on as if
                // Illustrator were closed.
                return Process.GetProcessesByName("Illustrator").Length > 0;
            }
            catch
            {
                return false;
            }
        }

        public static IllustratorInfo DetectIllustrator()
        {
            IllustratorInfo info = new IllustratorInfo();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Both registry views are read, and the seen set makes sure a version listed under
            // both views is added only once.
            RegistryView[] views = { RegistryView.Registry64, RegistryView.Registry32 };
            foreach (RegistryView view in views)
            {
                try
                {
                    using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (RegistryKey adobe = hive.OpenSubKey(@"SOFTWARE\Adobe\Illustrator"))
                    {
                        if (adobe == null) continue;
                        foreach (string sub in adobe.GetSubKeyNames())
                        {
                            if (seen.Add(sub)) info.Versions.Add(sub);
                            // A subkey that cannot be opened or read is skipped, and the scan
                            // carries on with the remaining subkeys.
                            try
                            {
                                using (RegistryKey appKey = adobe.OpenSubKey(sub))
                                {
                                    // Only the first subkey whose ApplicationPath leads to an
                                    // existing exe sets ExecutablePath; later subkeys still add
                                    // version names but leave the path unchanged.
                                    if (appKey != null && string.IsNullOrEmpty(info.ExecutablePath))
                                    {
                                        object appPath = appKey.GetValue("ApplicationPath");
                                        if (appPath != null)
                                        {
                                            string exe = Path.Combine(appPath.ToString(), "Support Files", "Contents", "Windows", "Illustrator.exe");
                                            if (File.Exists(exe)) info.ExecutablePath = exe;
                                        }
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }

            // Fallback when the registry gave no usable path: fixed roots are searched for folders
            // matching "Adobe Illustrator*", and the search stops at the first folder that
            // contains the exe.
            if (string.IsNullOrEmpty(info.ExecutablePath))
            {
                string[] roots = { @"C:\Program Files\Adobe", @"C:\Program Files (x86)\Adobe", @"D:\Program Files\Adobe" };
                foreach (string root in roots)
                {
                    if (!Directory.Exists(root)) continue;
                    try
                    {
                        foreach (string dir in Directory.GetDirectories(root, "Adobe Illustrator*"))
                        {
                            string exe = Path.Combine(dir, "Support Files", "Contents", "Windows", "Illustrator.exe");
                            if (File.Exists(exe))
                            {
                                info.ExecutablePath = exe;
                                string name = Path.GetFileName(dir);
                                // The folder name is added as a version only if the registry scan
                                // did not already list the same name.
                                if (seen.Add(name)) info.Versions.Add(name);
                                break;
                            }
                        }
                    }
                    catch { }

                    if (!string.IsNullOrEmpty(info.ExecutablePath)) break;
                }
            }

            return info;
        }

        /// <summary>
        /// The manifest is accepted at the staging root or one folder level below it, which covers
        /// zips packed with or without a top folder; deeper nesting is not searched and ends in
        /// InvalidDataException.
        /// </summary>
        private static string FindPayloadRoot(string stageDir)
        {
            if (File.Exists(Path.Combine(stageDir, "CSXS", "manifest.xml")))
                return stageDir;

            foreach (string dir in Directory.GetDirectories(stageDir))
            {
                if (File.Exists(Path.Combine(dir, "CSXS", "manifest.xml")))
                    return dir;
            }

            throw new InvalidDataException("安装包内部缺少 CSXS\\manifest.xml");
        }

        private static void SafeExtractEmbeddedZip(string stageDir)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            using (Stream resourceStream = asm.GetManifestResourceStream(Program.ResourceName))
            {
                if (resourceStream == null)
                    throw new InvalidOperationException("安装包缺少内置扩展资源：" + Program.ResourceName);

                // The path is normalized to end in exactly one separator, so the StartsWith check
                // below cannot accept a sibling folder whose name only begins with the staging
                // folder's name.
                string fullStage = Path.GetFullPath(stageDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                using (ZipArchive archive = new ZipArchive(resourceStream, ZipArchiveMode.Read))
                {
                    // The entry count is checked before anything is written.
                    if (archive.Entries.Count > 10000)
                        throw new InvalidDataException("压缩包文件数量异常");

                    long total = 0;
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // Both kinds of slash become the platform separator, so the checks below
                        // and the directory test each see a single form.
                        string rel = (entry.FullName ?? "").Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
                        // Any name containing "..", even inside a file name such as "a..b.txt", is
                        // rejected, along with empty and rooted names.
                        if (string.IsNullOrEmpty(rel) || rel.Contains("..") || Path.IsPathRooted(rel))
                            throw new InvalidDataException("发现不安全的压缩条目路径");

                        string target = Path.GetFullPath(Path.Combine(stageDir, rel));
                        // A second guard: the resolved full path must still lie under the staging
                        // folder, compared case-insensitively.
                        if (!target.StartsWith(fullStage, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("压缩条目路径越界");

                        // A name ending in a separator marks a directory entry, which is created
                        // and does not count toward the size limit.
                        if (rel.EndsWith(Path.DirectorySeparatorChar.ToString()))
                        {
                            Directory.CreateDirectory(target);
                            continue;
                        }

                        // entry.Length is the uncompressed size, and the running total is checked
                        // before each file is written, so extraction stops at the first file that
                        // takes the total past 512 MiB (536870912 bytes).
                        total += entry.Length;
                        if (total > 512L * 1024 * 1024)
                            throw new InvalidDataException("安装体积超出限制");

                        string parent = Path.GetDirectoryName(target);
                        if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                        // Overwrite is on, so a later entry with the same path replaces an earlier
                        // one.
                        entry.ExtractToFile(target, true);
                    }
                }
            }
        }

        /// <summary>
        /// Copies recursively and overwrites matching files in dst; in Install, dst has just been
        /// moved away or never existed, so it starts empty.
        /// </summary>
        private static void CopyDirectory(string src, string dst)
        {
            Directory.CreateDirectory(dst);
            foreach (string file in Directory.GetFiles(src))
                File.Copy(file, Path.Combine(dst, Path.GetFileName(file)), true);
            foreach (string dir in Directory.GetDirectories(src))
                CopyDirectory(dir, Path.Combine(dst, Path.GetFileName(dir)));
        }

        private static long DirSizeKb(string dir)
        {
            long total = 0;
            try
            {
                foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                    total += new FileInfo(f).Length;
            }
            catch { }

            // Rounds down to whole KiB but never reports less than 1: 1500 bytes gives 1, and an
            // empty folder also gives 1; after a read error, the bytes counted so far are kept.
            return Math.Max(1, total / 1024);
        }

        private static void ClearCepCache()
        {
            try
            {
                string temp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp", "cep_cache");
                if (!Directory.Exists(temp)) return;
                // Only cache folders whose names start with ILST_ and contain an underscore
                // followed by the BundleId are deleted, and a failed delete is skipped so one
                // locked folder does not stop the others.
                foreach (string item in Directory.GetDirectories(temp, "ILST_*_" + Program.BundleId + "*"))
                {
                    try { Directory.Delete(item, true); } catch { }
                }
            }
            catch { }
        }

        private static void EnablePlayerDebugMode()
        {
            // Writes PlayerDebugMode as the string "1" under CSXS.6 through CSXS.18 in HKCU,
            // creating any missing key; a failure on one version is skipped.
            for (int v = 6; v <= 18; v++)
            {
                try
                {
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Adobe\CSXS." + v))
                    {
                        if (key != null) key.SetValue("PlayerDebugMode", "1", RegistryValueKind.String);
                    }
                }
                catch { }
            }
        }

        private static void RegisterUninstaller(long sizeKb)
        {
            string maintDir = GetMaintDir();
            string maintExe = GetMaintExePath();
            Directory.CreateDirectory(maintDir);
            string self = Assembly.GetExecutingAssembly().Location;
            // The running executable copies itself into the maintenance folder unless it is
            // already running from there; when Location is empty, no copy is made.
            if (!string.IsNullOrEmpty(self) && !string.Equals(Path.GetFullPath(self), Path.GetFullPath(maintExe), StringComparison.OrdinalIgnoreCase))
                File.Copy(self, maintExe, true);

            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(GetUninstallRegPath()))
            {
                if (key == null) return;
                key.SetValue("DisplayName", Program.ProductName + " (Illustrator 插件)");
                key.SetValue("DisplayVersion", Program.Version);
                key.SetValue("Publisher", Program.Publisher);
                key.SetValue("URLInfoAbout", Program.WebsiteUrl);
                key.SetValue("InstallLocation", GetExtensionTargetDir());
                key.SetValue("DisplayIcon", maintExe + ",0");
                // The uninstall command starts that copy with --uninstall, which Main sends to the
                // form in uninstall mode; the quiet variant adds /S to take the silent path.
                key.SetValue("UninstallString", "\"" + maintExe + "\" --uninstall");
                key.SetValue("QuietUninstallString", "\"" + maintExe + "\" --uninstall /S");
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // EstimatedSize is a DWORD in KiB, so sizeKb is capped at int.MaxValue before the
                // cast.
                key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, sizeKb), RegistryValueKind.DWord);
            }
        }

        public static void Install(Action<int, string> progress, Func<bool> checkRetryRunning)
        {
            // A null progress callback becomes a no-op, so report can be called without checks.
            Action<int, string> report = progress ?? delegate { };

            // Each pass asks checkRetryRunning whether to try again; a false answer or a missing
            // callback throws before any file is touched.
            while (IsIllustratorRunning())
            {
                if (checkRetryRunning == null || !checkRetryRunning())
                    throw new InvalidOperationException("检测到 Adobe Illustrator 正在运行，请先保存文档并完全退出 Illustrator 后再试。");
            }

            // The GUID gives every run its own staging folder.
            string stageDir = Path.Combine(Path.GetTempPath(), "xs-setup-" + Guid.NewGuid().ToString("N"));
            string targetDir = GetExtensionTargetDir();
            string backupDir = targetDir + ".bak-" + DateTime.Now.ToString("yyyyMMddHHmmss");
            bool backedUp = false;

            try
            {
                report(15, "正在校验并解压安装文件…");
                Directory.CreateDirectory(stageDir);
                SafeExtractEmbeddedZip(stageDir);
                // Extraction and the manifest lookup run before the existing install is moved, so
                // a bad or missing payload throws while the old extension is still in place.
                string payloadRoot = FindPayloadRoot(stageDir);

                report(45, "正在部署到 Adobe CEP 扩展目录…");
                string extRoot = Path.GetDirectoryName(targetDir);
                if (!string.IsNullOrEmpty(extRoot)) Directory.CreateDirectory(extRoot);

                if (Directory.Exists(targetDir))
                {
                    // backedUp is set only after the move succeeds, and the catch block relies on
                    // it to decide whether a restore is possible.
                    Directory.Move(targetDir, backupDir);
                    backedUp = true;
                }

                CopyDirectory(payloadRoot, targetDir);

                report(72, "正在清理 CEP 缓存与启用扩展加载开关…");
                ClearCepCache();
                EnablePlayerDebugMode();

                report(88, "正在注册 Windows 安装/卸载维护信息…");
                RegisterUninstaller(DirSizeKb(targetDir));

                // The backup is deleted only after every step has succeeded; a failed delete
                // leaves it on disk.
                if (backedUp && Directory.Exists(backupDir))
                {
                    try { Directory.Delete(backupDir, true); } catch { }
                }

                report(100, "安装完成！版本 v" + Program.Version);
            }
            catch
            {
                // The new or half-copied folder is dropped so the backup can take its place again.
                if (backedUp && Directory.Exists(backupDir))
                {
                    try
                    {
                        if (Directory.Exists(targetDir)) Directory.Delete(targetDir, true);
                        Directory.Move(backupDir, targetDir);
                    }
                    catch { }
                }
                // Rethrowing keeps the original exception for Main or the form to report, and
                // because a failed restore is swallowed it cannot replace that exception.
                throw;
            }
            finally
            {
                try
                {
                    // Runs after both success and failure; a staging folder that cannot be deleted
                    // is left behind without error.
                    if (Directory.Exists(stageDir)) Directory.Delete(stageDir, true);
                }
                catch { }
            }
        }

        /// <summary>
        /// Unlike Install, a running Illustrator stops this at once with no retry. It removes the
        /// extension folder, the matching cache folders and the HKCU uninstall key; the maintenance
        /// copy and the PlayerDebugMode values are left in place.
        /// </summary>
        public static void Uninstall(Action<int, string> progress)
        {
            Action<int, string> report = progress ?? delegate { };
            if (IsIllustratorRunning())
                throw new InvalidOperationException("请先保存文档并退出 Adobe Illustrator 后再卸载。");

            report(30, "正在移除 CEP 扩展文件…");
            string targetDir = GetExtensionTargetDir();
            if (Directory.Exists(targetDir)) Directory.Delete(targetDir, true);
            report(65, "正在清理 CEP 缓存与注册表卸载记录…");
            ClearCepCache();
            // With throwOnMissingSubKey set to false, a missing key is not an error, and any other
            // failure is ignored as well.
            try { Registry.CurrentUser.DeleteSubKeyTree(GetUninstallRegPath(), false); }
            catch { }
            report(100, "卸载完成。其他 CEP 插件不受影响。");
        }
    }
}
