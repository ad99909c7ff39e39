/*
 * Hosts-file jobs through Core, as the window calls them. Under Mono Core.HostsPath is the relative
 * path drivers\etc\hosts, so each test works in its own temporary folder made the working directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

// 工作目录是进程级的，测试不能并行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GitHubBoost.Tests {

    // 临时目录作为工作目录，结束时还原并删除
    public class TempFolder : IDisposable {
        /// <summary>
        /// This is the unique folder. It is the working directory from construction until Dispose.
        /// </summary>
        public readonly string Dir;
        private readonly string old;
        /// <summary>
        /// The GUID in "N" format gives 32 hex digits, so every instance gets a folder name that no
        /// earlier or leftover folder shares.
        /// </summary>
        public TempFolder() {
            old = Environment.CurrentDirectory;
            Dir = Path.Combine(Path.GetTempPath(), "gbb-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            Environment.CurrentDirectory = Dir;
        }
        /// <summary>
        /// The previous working directory is restored before the recursive delete, so the process
        /// is no longer inside the folder being removed.
        /// </summary>
        public void Dispose() {
            Environment.CurrentDirectory = old;
            Directory.Delete(Dir, true);
        }
    }

    public class HostsFileTests : IDisposable {
        /// <summary>
        /// xUnit creates a new class instance for each test and disposes it afterwards, so every
        /// test starts in an empty folder.
        /// </summary>
        private readonly TempFolder tmp = new TempFolder();
        public void Dispose() { tmp.Dispose(); }

        /// <summary>
        /// The expected hosts lines below follow this order: github.com first, then api.github.com.
        /// </summary>
        private static List<Node> Nodes() {
            return new List<Node> { new Node("github.com", "127.0.1.1", 50), new Node("api.github.com", "127.0.1.2", 90) };
        }

        [Fact]
        public void ApplyDisablesOldMappingBacksUpAndReplacesTheBlock() {
            // The github.com mapping is indented and names a host that is in Nodes(), so
            // ApplyHosts has to disable it.
            string old = "127.0.0.1 localhost\r\n  140.82.112.3 github.com\r\n";
            File.WriteAllText(Core.HostsPath, old);
            string backup;
            Core.ApplyHosts(Nodes(), out backup);
            // The backup from the first apply must hold the original text unchanged.
            Assert.Equal(old, File.ReadAllText(backup));
            // Applying a second time to an already boosted file must still leave one block and a
            // single "#GBBoost-old#" prefix.
            Core.ApplyHosts(Nodes(), out backup);
            // The prefix is followed by one space and then the line's own two leading spaces,
            // which gives three spaces. Each nine-character address is followed by eight spaces.
            Assert.Equal(new string[] {
                "127.0.0.1 localhost",
                "#GBBoost-old#   140.82.112.3 github.com",
                "",
                Core.BeginMark,
                "127.0.1.1        github.com",
                "127.0.1.2        api.github.com",
                Core.EndMark
            }, File.ReadAllLines(Core.HostsPath));
        }

        [Fact]
        public void ApplyWithNoNodesThrowsAndTouchesNothing() {
            File.WriteAllText(Core.HostsPath, "127.0.0.1 localhost\r\n");
            string backup;
            // Assert.Throws needs the exact type, so ApplyHosts must throw a plain Exception and
            // not a subclass.
            Assert.Throws<Exception>(delegate { Core.ApplyHosts(new List<Node>(), out backup); });
            Assert.Equal("127.0.0.1 localhost\r\n", File.ReadAllText(Core.HostsPath));
            // Under Mono the backslashes are part of one file name. The single entry is therefore
            // the hosts file itself, which shows no backup was created.
            Assert.Single(Directory.GetFileSystemEntries(tmp.Dir));
        }

        [Fact]
        public void RestoreRemovesTheBlockAndBringsBackDisabledLines() {
            File.WriteAllText(Core.HostsPath, "127.0.0.1 localhost\r\n140.82.112.3 github.com\r\n");
            string backup;
            Core.ApplyHosts(Nodes(), out backup);
            string msg = Core.RestoreHosts(out backup);
            // The message counts restored lines. Here only the disabled github.com line is brought
            // back.
            Assert.Contains("还原 1 条", msg);
            string[] lines = File.ReadAllLines(Core.HostsPath);
            Assert.Contains("140.82.112.3 github.com", lines);
            Assert.DoesNotContain(Core.BeginMark, lines);
            Assert.DoesNotContain("127.0.1.1        github.com", lines);
            // 再恢复一次，文件不再变化（不会多出空行）
            Core.RestoreHosts(out backup);
            Assert.Equal("127.0.0.1 localhost\r\n140.82.112.3 github.com\r\n", File.ReadAllText(Core.HostsPath));
        }

        [Fact]
        public void ReadBlockReadsTheWrittenNodesWithoutTime() {
            File.WriteAllText(Core.HostsPath, "127.0.0.1 localhost\r\n");
            string backup;
            Core.ApplyHosts(Nodes(), out backup);
            List<Node> read = Core.ReadBlock();
            // The block holds no timings, so every node read back has Ms equal to -1.
            Assert.Equal(new string[] { "github.com 127.0.1.1 -1", "api.github.com 127.0.1.2 -1" },
                read.Select(delegate(Node n) { return n.Host + " " + n.Ip + " " + n.Ms; }));
        }

        // UTF-8 带 BOM 保留 BOM；非 UTF-8（GBK 的“中文”）按系统 ANSI 代码页原样保留
        [Theory]
        [InlineData(new byte[] { 0xEF, 0xBB, 0xBF, 0x23, 0x20, 0xE4, 0xB8, 0xAD, 0x0D, 0x0A })]
        [InlineData(new byte[] { 0x23, 0x20, 0xD6, 0xD0, 0xCE, 0xC4, 0x0D, 0x0A })]
        public void ApplyKeepsTheFileEncoding(byte[] head) {
            File.WriteAllBytes(Core.HostsPath, head);
            string backup;
            Core.ApplyHosts(Nodes(), out backup);
            // Only the first head.Length bytes are compared, so the appended block is ignored.
            // Equality shows the existing bytes were not re-encoded.
            Assert.Equal(head, File.ReadAllBytes(Core.HostsPath).Take(head.Length));
        }
    }
}
