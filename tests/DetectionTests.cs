/*
 * Detection jobs against the DoH and GitHub-edge stand-ins, through Program and Core as the program
 * joins them. Run under stubs/run: it sets the three settings, GITHUBBOOST_WORK (the work folder,
 * whose drivers\etc\hosts is mounted over /etc/hosts) and the per-user cache folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace GitHubBoost.Tests {

    /// <summary>
    /// Each test runs a whole detection job and then checks the files it leaves behind: the report,
    /// the hosts file under the work folder and the per-user node cache.
    /// </summary>
    public class DetectionTests {
        // 由 stubs/zone.txt、两个种子池和 stubs/edges.txt 的延迟得出：域名 最快可用地址 延迟下限；
        // camo.githubusercontent.com 没有可用节点
        private static readonly string[] Winners = new string[] {
            "github.com 127.0.1.1 50", "api.github.com 127.0.1.4 1000", "codeload.github.com 127.0.1.4 1000",
            "raw.githubusercontent.com 127.0.1.1 50", "objects.githubusercontent.com 127.0.1.2 1500",
            "release-assets.githubusercontent.com 127.0.1.3 2000", "avatars.githubusercontent.com 127.0.1.1 50",
            "github.githubassets.com 127.0.1.2 1500"
        };
        /// <summary>
        /// This is read once, when the class loads. Path.Combine throws on a null argument, so the
        /// tests fail at once if the runner did not set the variable.
        /// </summary>
        private static readonly string Work = Environment.GetEnvironmentVariable("GITHUBBOOST_WORK");

        [Fact]
        public void SelftestReportsTheFastestGoodNodesAndTheCheckRefusesOtherNames() {
            string file = Path.Combine(Work, "report.txt");
            // With "--selftest" and a file name, Main writes its report to that file, and the test
            // then parses the file.
            Program.Main(new string[] { "--selftest", file });
            string[] lines = File.ReadAllLines(file);
            // Lines before the first one starting with "TOTAL " are dropped. That leaves rows[0]
            // as the summary and puts one host per later row, in the same order as Winners.
            string[] rows = lines.SkipWhile(delegate(string l) { return !l.StartsWith("TOTAL "); }).ToArray();
            // Eight of the nine hosts get a node; camo.githubusercontent.com is the one without.
            Assert.Equal("TOTAL 8/9", rows[0]);
            Assert.Equal(Winners.Length, rows.Length - 1);
            for (int i = 0; i < Winners.Length; i++) {
                string[] want = Winners[i].Split(' '), got = rows[i + 1].Split(' ');
                Assert.Equal(want[0] + " " + want[1], got[0] + " " + got[1]);
                Assert.True(int.Parse(got[2]) >= int.Parse(want[2]), rows[i + 1]);
            }
            // github.com 的证书干净，但它不在白名单上：Program 装上的检查拒绝它
            WebException ex = Assert.Throws<WebException>(delegate { Core.HttpGet("https://github.com/", 5000); });
            // The refusal must show up as a WebException with status TrustFailure, not as an HTTP
            // error response.
            Assert.Equal(WebExceptionStatus.TrustFailure, ex.Status);
        }

        [Fact]
        public void BoostWritesTheWinnersAndVerifyResolvesThemThroughHosts() {
            string old = Environment.CurrentDirectory;
            // Core.HostsPath is relative, so making Work the working directory points it at the
            // hosts file mounted over /etc/hosts.
            Environment.CurrentDirectory = Work;
            // The bytes are saved before any write, so the finally block can put them back even if
            // an assertion fails.
            byte[] before = File.ReadAllBytes(Core.HostsPath);
            try {
                List<Node> nodes = Core.DetectAll(null, null);
                string backup;
                Core.ApplyHosts(nodes, out backup);
                // Verify returns a negative value on failure, so zero or more counts as reachable.
                Assert.True(Core.Verify("github.com") >= 0);
                // The system resolver reads the mounted hosts file, so its first address for
                // github.com must be the winner that ApplyHosts wrote.
                Assert.Equal("127.0.1.1", System.Net.Dns.GetHostAddresses("github.com")[0].ToString());
            } finally {
                // 原地写回（同一个 inode），挂载在 /etc/hosts 上的仍是它
                File.WriteAllBytes(Core.HostsPath, before);
                Environment.CurrentDirectory = old;
            }
        }

        [Fact]
        public void SecondDetectionTriesTheCachedWinners() {
            string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GitHubBoost", "nodes.txt");
            // This first run fills the cache. The check on saved[0] ends with a space, so any
            // latency after the address is accepted.
            Core.DetectAll(null, null);
            string[] saved = File.ReadAllLines(cache);
            Assert.Contains("github.com 127.0.1.1 ", saved[0]);
            try {
                // camo 没有 DoH 回答、种子池全坏：只有缓存里的地址能让它测通
                File.AppendAllText(cache, "camo.githubusercontent.com 127.0.1.1 50\r\n");
                List<Node> second = Core.DetectAll(null, null);
                Assert.Contains(second, delegate(Node n) { return n.Host == "camo.githubusercontent.com" && n.Ip == "127.0.1.1"; });
            } finally {
                // The cache is rewritten with the first run's lines, so the extra camo entry does
                // not affect later tests.
                File.WriteAllLines(cache, saved);
            }
        }
    }
}
