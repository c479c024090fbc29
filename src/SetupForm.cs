/*
 * Builds and drives the setup window for the add-in, offering install, uninstall, launching the
 * detected application and opening the website. The constructor probes the environment once
 * (detected versions, executable path, install state, DPI) and bakes the results into a
 * single-column layout of five auto-sized rows: header, environment text, progress bar, status
 * line and buttons. All pixel sizes pass through D so the whole dialog scales with the monitor
 * DPI. RunInstall and RunUninstall call InstallerCore synchronously on the UI thread and report
 * progress through SetStatus, which repaints and resizes the form between steps. When constructed
 * in uninstall mode, the form asks for confirmation once it is shown and then runs the uninstall
 * itself.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MelmeTra
{
    internal sealed class SetupForm : Form
    {
        private readonly Label lblStatus;
        private readonly Label lblEnv;
        private readonly ProgressBar bar;
        private readonly TableLayoutPanel root;
        private readonly Button btnInstall;
        private readonly Button btnUninstall;
        private readonly Button btnLaunchAi;
        private readonly Button btnWebsite;
        /// <summary>
        /// Detection result captured once at construction; the button layout and the launch
        /// button's target both depend on it and are never refreshed.
        /// </summary>
        private readonly IllustratorInfo aiInfo;
        private readonly bool startUninstall;
        /// <summary>
        /// Multiplier applied by D to every hard-coded size; always at least 1 after the
        /// constructor.
        /// </summary>
        private readonly float dpiScale;
        /// <summary>
        /// Client width in scaled pixels, shared by the constructor's layout and SyncFormHeight so
        /// later height recalculations keep the same width.
        /// </summary>
        private readonly int formWidth;

        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hwnd);

        /// <summary>
        /// Returns DPI divided by 96, so 96 gives 1.0 and 144 gives 1.5. The per-window API is
        /// tried first, with any exception swallowed, for instance when the entry point is
        /// unavailable. Next comes the device context's horizontal DPI, and 1.0 is the last resort.
        /// </summary>
        private float DetectDpiScale()
        {
            try
            {
                if (!IsHandleCreated)
                {
                    // GetDpiForWindow needs a real window handle, and the constructor calls this
                    // before the form is shown, so the handle is forced into existence here.
                    CreateHandle();
                }
                var dpi = GetDpiForWindow(Handle);
                // Only values from 96 to 480 (scale 1.0 to 5.0) are trusted; anything else falls
                // through to the Graphics probe.
                if (dpi >= 96 && dpi <= 480)
                {
                    return dpi / 96f;
                }
            }
            catch
            {
                // Fall through to Graphics-based detection.
            }

            try
            {
                using (var g = CreateGraphics())
                {
                    if (g.DpiX >= 96f)
                    {
                        return g.DpiX / 96f;
                    }
                }
            }
            catch
            {
                // Default scale 1.0.
            }

            return 1f;
        }

        public SetupForm(bool uninstallMode)
        {
            startUninstall = uninstallMode;
            aiInfo = InstallerCore.DetectIllustrator();
            dpiScale = DetectDpiScale();
            if (dpiScale < 1f)
            {
                dpiScale = 1f;
            }

            // Disables WinForms auto-scaling because sizes are already multiplied by dpiScale
            // through D; letting both apply would scale twice.
            AutoScaleMode = AutoScaleMode.None;
            Text = Program.ProductName + " v" + Program.Version + " · 安装向导";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            BackColor = Color.FromArgb(21, 24, 25);
            ForeColor = Color.FromArgb(234, 239, 247);
            Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Regular);

            try
            {
                var exe = Assembly.GetExecutingAssembly().Location;
                var icon = Icon.ExtractAssociatedIcon(exe);
                if (icon != null)
                {
                    Icon = icon;
                }
            }
            catch
            {
                // Keep default icon.
            }

            // At scale 1.5 this gives formWidth 930, padH 33 and contentWidth 864. Labels use
            // contentWidth as their MaximumSize so long text wraps instead of widening the form.
            formWidth = D(620);
            var padH = D(22);
            var contentWidth = formWidth - (padH * 2);

            root = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 5,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = BackColor,
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (var i = 0; i < 5; i++)
            {
                root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }

            var header = new Panel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Color.FromArgb(28, 32, 32),
                Padding = new Padding(padH, D(16), padH, D(14)),
                Margin = Padding.Empty,
            };

            var headerLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 2,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
            };
            headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            headerLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            headerLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var title = new Label
            {
                Text = Program.ProductName + "  v" + Program.Version,
                AutoSize = true,
                MaximumSize = new Size(contentWidth, 0),
                Font = new Font("Microsoft YaHei UI", 14f, FontStyle.Bold),
                ForeColor = Color.FromArgb(195, 238, 223),
                Margin = new Padding(0, 0, 0, D(4)),
            };
            var subtitle = new Label
            {
                Text = "Adobe Illustrator 2021–2027 插件 · 纯净官方安装程序（支持安装与控制面板卸载）",
                AutoSize = true,
                MaximumSize = new Size(contentWidth, 0),
                Font = new Font("Microsoft YaHei UI", 8.8f, FontStyle.Regular),
                ForeColor = Color.FromArgb(169, 179, 194),
                Margin = Padding.Empty,
            };
            headerLayout.Controls.Add(title, 0, 0);
            headerLayout.Controls.Add(subtitle, 0, 1);
            header.Controls.Add(headerLayout);

            // Falls back to a message saying nothing was detected when the version list is empty,
            // so the line is never blank.
            var verText = aiInfo.Versions.Count > 0 ? string.Join("、", aiInfo.Versions) : "未检测到已安装目录（仍会预先部署到通用 CEP 扩展目录）";
            var installedStatus = InstallerCore.IsAlreadyInstalled() ? "当前本机状态：已安装（再次安装将平滑覆盖升级）" : "当前本机状态：尚未安装";

            lblEnv = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(contentWidth, 0),
                Padding = new Padding(padH, D(16), padH, D(10)),
                Margin = Padding.Empty,
                ForeColor = Color.FromArgb(210, 218, 228),
                Text =
                    "安装目录：" + InstallerCore.GetExtensionTargetDir() + "\r\n" +
                    "检测到 Illustrator：" + verText + "\r\n" +
                    installedStatus + "\r\n" +
                    "功能亮点：1,033 款目录入框 · Clipper 合并外出血 · Win/Mac 跨平台 · 防失焦输入",
            };

            bar = new ProgressBar
            {
                Dock = DockStyle.Fill,
                Height = D(18),
                Margin = new Padding(padH, D(4), padH, D(6)),
                Minimum = 0,
                Maximum = 100,
                Value = 0,
            };

            lblStatus = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(contentWidth, 0),
                MinimumSize = new Size(contentWidth, D(46)),
                Padding = new Padding(padH, D(4), padH, D(10)),
                Margin = Padding.Empty,
                ForeColor = Color.FromArgb(134, 216, 189),
                Text = uninstallMode ? "已进入卸载模式：点击下方「卸载插件」移除扩展。" : "准备就绪，请点击「立即安装」完成部署。",
            };

            root.Controls.Add(header, 0, 0);
            root.Controls.Add(lblEnv, 0, 1);
            root.Controls.Add(bar, 0, 2);
            root.Controls.Add(lblStatus, 0, 3);

            // The launch button is only placed in the layout when an executable path was detected,
            // which also decides between four and three button columns.
            var hasAi = !string.IsNullOrEmpty(aiInfo.ExecutablePath);
            var buttonRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = hasAi ? 4 : 3,
                RowCount = 1,
                Padding = new Padding(padH, D(6), padH, D(20)),
                Margin = Padding.Empty,
            };
            if (hasAi)
            {
                // Each set of percentages sums to 100. The widths are split among install,
                // uninstall, launch and website, or among install, uninstall and website when
                // there is no launch button.
                buttonRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28));
                buttonRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 24));
                buttonRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
                buttonRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 18));
            }
            else
            {
                buttonRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
                buttonRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34));
                buttonRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 24));
            }
            buttonRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            btnInstall = MakeBtn("立即安装", Color.FromArgb(134, 216, 189), Color.FromArgb(16, 30, 24), D(40), D(8));
            btnInstall.Font = new Font("Microsoft YaHei UI", 9.8f, FontStyle.Bold);
            btnInstall.Click += (s, e) => RunInstall();
            buttonRow.Controls.Add(btnInstall, 0, 0);

            btnUninstall = MakeBtn("卸载插件", Color.FromArgb(36, 41, 41), Color.FromArgb(234, 239, 247), D(40), D(8));
            // In uninstall mode the button is enabled even if no installation is detected, so an
            // uninstall can still be attempted.
            btnUninstall.Enabled = uninstallMode || InstallerCore.IsAlreadyInstalled();
            btnUninstall.Click += (s, e) => RunUninstall();
            buttonRow.Controls.Add(btnUninstall, 1, 0);

            // The button is created whether or not an executable was found, but it is only added
            // to the row and reachable when hasAi is true.
            btnLaunchAi = MakeBtn("打开 Illustrator", Color.FromArgb(36, 41, 41), Color.FromArgb(234, 239, 247), D(40), D(8));
            btnLaunchAi.Click += (s, e) =>
            {
                try
                {
                    Process.Start(aiInfo.ExecutablePath);
                }
                catch
                {
                    // Ignore.
                }
            };
            if (hasAi)
            {
                buttonRow.Controls.Add(btnLaunchAi, 2, 0);
            }

            // The right margin is 0 because this is always the last column, unlike the others,
            // which keep a D(8) gap.
            btnWebsite = MakeBtn("官网", Color.FromArgb(36, 41, 41), Color.FromArgb(201, 164, 92), D(40), 0);
            btnWebsite.Click += (s, e) =>
            {
                try
                {
                    Process.Start(Program.WebsiteUrl);
                }
                catch
                {
                    // Ignore.
                }
            };
            // Column index follows the column count chosen above: 3 with the launch button, 2
            // without.
            buttonRow.Controls.Add(btnWebsite, hasAi ? 3 : 2, 0);

            root.Controls.Add(buttonRow, 0, 4);
            Controls.Add(root);
            // Sets the initial client height from the finished layout; it must run after root is
            // added so the preferred size includes every row.
            SyncFormHeight();

            if (startUninstall)
            {
                // The confirmation is deferred to Shown so the message box has a visible owner
                // window. Answering No leaves the form open with the buttons available.
                Shown += (s, e) =>
                {
                    if (MessageBox.Show(this, "确定要卸载「tellanix·智能刀模」吗？\r\n请确认已退出 Adobe Illustrator。", Program.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        RunUninstall();
                    }
                };
            }
        }

        /// <summary>
        /// Measures root at the fixed form width and sets the client height to that measurement,
        /// but never below D(340). This runs again whenever the status text changes, since wrapping
        /// can add or remove lines.
        /// </summary>
        private void SyncFormHeight()
        {
            root.PerformLayout();
            var preferred = root.GetPreferredSize(new Size(formWidth, 0));
            ClientSize = new Size(formWidth, Math.Max(D(340), preferred.Height));
        }

        private void SetStatus(int pct, string msg)
        {
            // ProgressBar.Value throws outside Minimum..Maximum, so callers' percentages are
            // clamped to 0–100; for example, 120 becomes 100 and -5 becomes 0.
            bar.Value = Math.Max(0, Math.Min(100, pct));
            lblStatus.Text = msg;
            SyncFormHeight();
            // The install and uninstall run on the UI thread, so messages are pumped here to
            // repaint the bar and label between steps. Because queued clicks can be processed at
            // this point, the Run methods disable the action buttons first.
            Application.DoEvents();
        }

        /// <summary>
        /// Scales a design-time pixel value to the current DPI. Math.Round uses round-half-to-even,
        /// so 18 at scale 1.25 gives 22.5, which becomes 22.
        /// </summary>
        private int D(int px)
        {
            return (int)Math.Round(px * dpiScale);
        }

        /// <summary>
        /// Buttons fill their table cell horizontally. The minimum height stops them from shrinking
        /// below the requested scaled height, while a minimum width of 0 leaves the width to the
        /// column percentage.
        /// </summary>
        private Button MakeBtn(string text, Color bg, Color fg, int minHeight, int rightMargin)
        {
            var btn = new Button
            {
                Text = text,
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(0, minHeight),
                Margin = new Padding(0, 0, rightMargin, 0),
                Padding = new Padding(D(8), D(4), D(8), D(4)),
                FlatStyle = FlatStyle.Flat,
                BackColor = bg,
                ForeColor = fg,
                Cursor = Cursors.Hand,
            };
            btn.FlatAppearance.BorderColor = Color.FromArgb(66, 76, 82);
            return btn;
        }

        private void RunInstall()
        {
            btnInstall.Enabled = false;
            btnUninstall.Enabled = false;
            try
            {
                // The second callback runs when the installer reports the target application as
                // running. It returns true only when the user picks Retry; Cancel returns false
                // and leaves the outcome to InstallerCore.
                InstallerCore.Install(
                    (pct, msg) => SetStatus(pct, msg),
                    () => MessageBox.Show(this, "检测到 Adobe Illustrator 正在运行。\r\n请先保存设计稿并完全退出 Illustrator，然后点击「重试」。", Program.ProductName, MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) == DialogResult.Retry
                );
                // Uninstall is re-enabled after a successful install; a failed one checks below.
                btnUninstall.Enabled = true;
                SetStatus(100, "安装成功！请重启 Illustrator：窗口 → 扩展功能（旧版）→ tellanix·智能刀模。");
                MessageBox.Show(this, "安装完成！\r\n\r\n请打开 Adobe Illustrator：\r\n菜单栏「窗口 → 扩展功能（旧版）→ tellanix·智能刀模」即可使用。", Program.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // After a failed install, uninstall follows whatever install state is detected now.
                btnUninstall.Enabled = InstallerCore.IsAlreadyInstalled();
                SetStatus(0, "安装未完成：" + ex.Message);
                MessageBox.Show(this, ex.Message, Program.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // Install is re-enabled on both success and failure, so the user can always rerun
                // it.
                btnInstall.Enabled = true;
            }
        }

        private void RunUninstall()
        {
            btnInstall.Enabled = false;
            btnUninstall.Enabled = false;
            try
            {
                // On success the uninstall button stays disabled until a later install re-enables
                // it; only the failure path re-queries the install state.
                InstallerCore.Uninstall((pct, msg) => SetStatus(pct, msg));
                SetStatus(100, "已卸载tellanix·智能刀模，请重启 Illustrator 生效。");
                MessageBox.Show(this, "卸载完成。", Program.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                btnUninstall.Enabled = InstallerCore.IsAlreadyInstalled();
                SetStatus(0, "卸载未完成：" + ex.Message);
                MessageBox.Show(this, ex.Message, Program.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                btnInstall.Enabled = true;
            }
        }
    }
}
