/*
 * The main window under Xvfb (stubs/run gives it a display and the stand-ins): buttons found by
 * their text and clicked, the UI thread pumped with Application.DoEvents until the job is done.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace GitHubBoost.Tests {

    public class WindowTests : IDisposable {
        private readonly TempFolder tmp = new TempFolder();
        public void Dispose() { tmp.Dispose(); }

        /// <summary>
        /// The search goes depth-first through the control tree and returns the first match; a null
        /// text matches any control of type T. It returns null if nothing matches.
        /// </summary>
        private static T Find<T>(Control root, string text) where T : Control {
            foreach (Control c in root.Controls) {
                if (c is T && (text == null || c.Text == text)) return (T)c;
                T inner = Find<T>(c, text);
                if (inner != null) return inner;
            }
            return null;
        }

        // 点击后按钮先被禁用，任务结束时 SetBusy(false) 再启用它
        private static void ClickAndWait(Button b) {
            b.PerformClick();
            Stopwatch sw = Stopwatch.StartNew();
            // The wait ends when the button is re-enabled or after 30 seconds. DoEvents lets the
            // form handle updates posted to the UI thread in the meantime.
            while (!b.Enabled && sw.ElapsedMilliseconds < 30000) {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            // One last DoEvents applies any updates that were posted just before the button was
            // re-enabled.
            Application.DoEvents();
            // This fails if the job did not finish within the 30-second limit.
            Assert.True(b.Enabled);
        }

        [Fact]
        public void TestOnlyFillsTheTableAndRestoreRemovesTheBlock() {
            // The file starts out boosted: one disabled github.com line, then a block that maps
            // github.com.
            string hosts = "127.0.0.1 localhost\r\n#GBBoost-old# 127.0.1.3 github.com\r\n\r\n" + Core.BeginMark
                + "\r\n127.0.1.1        github.com\r\n" + Core.EndMark + "\r\n";
            File.WriteAllText(Core.HostsPath, hosts);
            using (MainForm form = new MainForm()) {
                form.Show();
                Application.DoEvents();
                ListView lv = Find<ListView>(form, null);
                // On load, the first row's fourth column shows the existing block as active.
                Assert.Equal("已生效", lv.Items[0].SubItems[3].Text);

                ClickAndWait(Find<Button>(form, "仅测速（不改 hosts）"));
                Assert.Equal(8, lv.Items.Count);
                Assert.Equal("可用", lv.Items[0].SubItems[3].Text);
                // Testing alone must leave the hosts file byte-for-byte unchanged.
                Assert.Equal(hosts, File.ReadAllText(Core.HostsPath));

                ClickAndWait(Find<Button>(form, "恢复默认 hosts"));
                // The restore result appears in the form's text box and reports one line brought
                // back.
                Assert.Contains("还原 1 条", Find<TextBox>(form, null).Text);
                string[] lines = File.ReadAllLines(Core.HostsPath);
                Assert.Contains("127.0.1.3 github.com", lines);
                Assert.DoesNotContain(Core.BeginMark, lines);
            }
        }
    }
}
