/*
 * Finds, for each target domain, the fastest address that completes a TLS handshake with a
 * certificate valid for that name and also answers HTTP, then writes those pairs into a marked
 * block of the system hosts file. Core gathers candidates from a per-user cache, DoH lookups and
 * fixed seed pools, probes them in parallel and saves the winners back to the cache. Before
 * rewriting hosts it makes a timestamped backup and comments out conflicting lines with a tag, so
 * that restore can undo them. MainForm runs detection and restore on background threads and sends
 * log lines and result rows to the UI thread through one helper. A busy flag keeps only one job
 * running at a time.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace GitHubBoost {

    // 一个候选节点
    public class Node {
        public string Host; // 域名
        public string Ip;   // 优选 IP
        /// <summary>
        /// Round-trip time of a successful probe in milliseconds; ReadBlock uses -1 for entries
        /// read back from hosts, which the table shows as "-".
        /// </summary>
        public int Ms;      // 探测耗时
        public Node(string host, string ip, int ms) {
            Host = host; Ip = ip; Ms = ms;
        }
    }

    // 核心逻辑
    public static class Core {

        /// <summary>
        /// Apply, restore and ReadBlock find the block by comparing each trimmed line with these
        /// exact strings, so changing either text leaves blocks already in hosts unrecognized.
        /// </summary>
        public const string BeginMark = "# ==== GitHubBoost BEGIN (本段自动生成, 请勿手工修改) ====";
        public const string EndMark   = "# ==== GitHubBoost END ====";
        /// <summary>
        /// Prefixed to outside hosts lines that map a target domain; the leading '#' turns the line
        /// into a comment, and RestoreHosts strips exactly this prefix to bring it back.
        /// </summary>
        public const string DisabledTag = "#GBBoost-old# ";

        /// <summary>
        /// Resolves to the drivers\etc\hosts file under the Windows system directory; writing it
        /// normally needs administrator rights.
        /// </summary>
        public static readonly string HostsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"drivers\etc\hosts");

        // 环境变量（以 ; 分隔）设置且不为空时替换内置列表；未设置时用内置列表
        private static string[] Setting(string name, string[] builtIn) {
            string v = Environment.GetEnvironmentVariable(name);
            if (string.IsNullOrEmpty(v)) return builtIn;
            return v.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        // 需要加速的 GitHub 域名
        public static readonly string[] Targets = new string[] {
            "github.com",
            "api.github.com",
            "codeload.github.com",
            "raw.githubusercontent.com",
            "objects.githubusercontent.com",
            "release-assets.githubusercontent.com",
            "avatars.githubusercontent.com",
            "camo.githubusercontent.com",
            "github.githubassets.com"
        };

        // 兜底候选池 A：github.com / avatars / api 系列
        private static readonly string[] PoolGithub = Setting("GITHUBBOOST_POOL_GITHUB", new string[] {
            "140.82.112.3", "140.82.113.3", "140.82.114.3", "140.82.116.3", "140.82.121.3",
            "20.205.243.166", "20.205.243.168", "20.27.177.113", "20.247.166.65", "20.6.7.17"
        });
        // 兜底候选池 B：raw / objects / assets
        private static readonly string[] PoolContent = Setting("GITHUBBOOST_POOL_CONTENT", new string[] {
            "185.199.108.133", "185.199.109.133", "185.199.110.133", "185.199.111.133",
            "185.199.108.215", "185.199.109.215", "185.199.110.215", "185.199.111.215"
        });

        /// <summary>
        /// Each template takes the domain as {0} and asks for type 1 (A) records as JSON; Dns tries
        /// them in this order and stops early once it has enough addresses.
        /// </summary>
        private static readonly string[] DohTemplates = Setting("GITHUBBOOST_DOH", new string[] {
            "https://dns.alidns.com/resolve?name={0}&type=1",
            "https://doh.pub/dns-query?name={0}&type=1",
            "https://223.5.5.5/resolve?name={0}&type=1",
            "https://1.1.1.1/dns-query?name={0}&type=1"
        });

        private static readonly string[] CertWhitelist = new string[] {
            "dns.alidns.com", "doh.pub", "223.5.5.5", "1.1.1.1", "cloudflare-dns.com", "dns.google"
        };

        /// <summary>
        /// Compares against the list ignoring case; a null host never matches.
        /// </summary>
        public static bool IsWhitelistedCertHost(string host) {
            if (host == null) return false;
            for (int i = 0; i < CertWhitelist.Length; i++) {
                if (string.Equals(CertWhitelist[i], host, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        // ----- 简单 HTTP GET -----
        public static string HttpGet(string url, int timeoutMs) {
            // The same value bounds both getting the response and reading the stream, so a stalled
            // body read fails like a stalled connect.
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.UserAgent = "GitHubBoost/1.0";
            // Asks for the JSON form of the DoH answer, which is what Dns scans.
            req.Accept = "application/dns-json";
            // Each lookup uses its own connection instead of reusing one; a failed request or
            // error status throws to the caller, and Dns catches it.
            req.KeepAlive = false;
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var stream = resp.GetResponseStream())
            using (var reader = new StreamReader(stream, Encoding.UTF8)) {
                // The whole body is decoded as UTF-8 and returned unparsed.
                return reader.ReadToEnd();
            }
        }

        // DoH 解析（阿里 / 腾讯 / Cloudflare 三家，只取 A 记录）
        public static List<string> Dns(string host) {
            // Insertion order is kept and duplicates are skipped, so addresses from earlier
            // providers come first.
            var ips = new List<string>();
            for (int i = 0; i < DohTemplates.Length; i++) {
                try {
                    // With "api.github.com" the first template becomes
                    // ...resolve?name=api.github.com&type=1.
                    string url = string.Format(DohTemplates[i], host);
                    // Each provider gets 5 seconds; any failure falls into the empty catch and the
                    // next provider is tried.
                    string body = HttpGet(url, 5000);
                    if (string.IsNullOrEmpty(body)) continue;
                    // {"Status":0,"Answer":[{"type":1,"data":"x.x.x.x"}]}
                    MatchCollection ms = Regex.Matches(body, "\"data\"\\s*:\\s*\"([0-9]{1,3}\\.[0-9]{1,3}\\.[0-9]{1,3}\\.[0-9]{1,3})\"");
                    // Only dotted-quad values under a "data" key match, so name values such as
                    // CNAME targets and all other JSON fields are ignored.
                    foreach (Match m in ms) {
                        string ip = m.Groups[1].Value;
                        if (!ips.Contains(ip)) ips.Add(ip);
                    }
                } catch { }
                // Stops once four unique addresses exist: for example 2 from the first provider
                // plus 3 new from the second gives 5, and the rest are skipped. The check also
                // runs after a failed provider.
                if (ips.Count >= 4) break;
            }
            // Empty when every provider fails or returns no A records.
            return ips;
        }

        // ====== 探测 + 证书校验 ======
        // 1) TCP 连上 <ip>:443
        // 2) TLS 握手：SNI=<host>
        // 3) 服务器证书必须有效且能匹配 <host>（否则 hosts 指进去会证书报错）
        // 4) 发 HEAD / 拿到 HTTP 响应
        // 返回 true 且给出 ms = 完整往返耗时
        private static bool Probe(string host, string ip, int timeoutMs, out int ms) {
            // Stays int.MaxValue on every failure path; callers look at ms only when the method
            // returns true.
            ms = int.MaxValue;
            var tc = new TcpClient();
            // Started before connecting, so the reported time covers TCP connect, TLS handshake
            // and the first HTTP bytes.
            var sw = Stopwatch.StartNew();
            try {
                // TCP 连接（带超时）
                IAsyncResult ar;
                try {
                    ar = tc.BeginConnect(ip, 443, null, null);
                    // On timeout it returns at once; the outer finally still closes the client.
                    if (!ar.AsyncWaitHandle.WaitOne(timeoutMs, false)) return false;
                    tc.EndConnect(ar);
                    if (!tc.Connected) return false;
                } catch {
                    return false;
                }

                // Socket timeouts match the probe timeout so that the later blocking Write and
                // Read cannot hang indefinitely.
                tc.ReceiveTimeout = timeoutMs;
                tc.SendTimeout = timeoutMs;

                // 证书校验回调：记录校验结果，握手后再判断
                SslPolicyErrors[] holder = new SslPolicyErrors[] { (SslPolicyErrors)(-1) };
                // Always accepts so the handshake finishes even with a bad certificate; the errors
                // are stored in the one-element array and checked only after authentication.
                RemoteCertificateValidationCallback cb = delegate(object s, X509Certificate cert, X509Chain chain, SslPolicyErrors errs) {
                    holder[0] = errs;
                    return true;
                };

                // TLS 握手（SNI = host）
                using (var ssl = new SslStream(tc.GetStream(), false, cb)) {
                    ssl.ReadTimeout = timeoutMs;
                    ssl.WriteTimeout = timeoutMs;
                    try {
                        // Passing host as the target name sends it as SNI and is the name the
                        // certificate is checked against; only TLS 1.0 to 1.2 are offered, with no
                        // client certificates and no revocation check.
                        var aar = ssl.BeginAuthenticateAsClient(host, new X509CertificateCollection(), SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, false, null, null);
                        if (!aar.AsyncWaitHandle.WaitOne(timeoutMs, false)) return false;
                        ssl.EndAuthenticateAsClient(aar);

                        // 证书 CN/SAN 必须能匹配 host，否则 IP 再快也不能用
                        if (holder[0] == (SslPolicyErrors)(-1)) return false;
                        // 名称不匹配、证书链错误一律不接受
                        if (holder[0] != SslPolicyErrors.None) return false;

                        // 发一个极简 HEAD 请求，拿到 HTTP 响应才算真正能用
                        byte[] req = System.Text.Encoding.ASCII.GetBytes(
                            "HEAD / HTTP/1.1\r\nHost: " + host + "\r\nUser-Agent: GitHubBoost/1.0\r\nAccept: */*\r\nConnection: close\r\n\r\n");
                        // The HEAD request with Connection: close asks only for headers, so the
                        // reply is small.
                        ssl.Write(req);
                        ssl.Flush();

                        byte[] buf = new byte[512];
                        // A single read of up to 512 bytes is enough, because only the opening of
                        // the reply is inspected.
                        int len = ssl.Read(buf, 0, buf.Length);
                        if (len <= 0) return false;
                        string head = System.Text.Encoding.ASCII.GetString(buf, 0, len);
                        // Any status counts, for example a 301 reply still starts with "HTTP/" and
                        // passes.
                        if (!head.StartsWith("HTTP/")) return false; // 不是 HTTP 响应就丢弃

                        // Set only on full success: the time from just before the connect until
                        // the first response bytes arrive.
                        ms = (int)sw.ElapsedMilliseconds;
                        return true;
                    } finally {
                        ssl.Dispose();
                    }
                }
            } catch {
                // Any exception, such as an IOException from a socket timeout during the handshake
                // or read, counts as a failed probe.
                return false;
            } finally {
                // The client is closed on every path, including the early returns inside the try.
                try { tc.Close(); } catch { }
            }
        }

        // 按域名选择兜底候选池
        private static string[] SeedsFor(string host) {
            // For example "raw.githubusercontent.com" ends with this suffix and gets the content
            // pool.
            if (host.EndsWith("githubusercontent.com", StringComparison.OrdinalIgnoreCase)) return PoolContent;
            if (string.Equals(host, "github.githubassets.com", StringComparison.OrdinalIgnoreCase)) return PoolContent;
            // Every other target, including api and codeload, falls back to the main pool.
            return PoolGithub;
        }

        // 候选：历史缓存 -> 本次 DoH 解析 -> 兜底池
        public static Node DetectOne(string host, int timeoutMs) {
            // Priority is cache, then this run's DoH answers, then seeds; the first occurrence
            // fixes an address's position.
            var candidates = new List<string>();
            foreach (var ip in LoadCache(host)) if (!candidates.Contains(ip)) candidates.Add(ip);
            foreach (var ip in Dns(host)) if (!candidates.Contains(ip)) candidates.Add(ip);
            foreach (var ip in SeedsFor(host)) if (!candidates.Contains(ip)) candidates.Add(ip);
            // Only the first nine are probed. For example, 1 cached + 4 DoH + 10 seeds gives 15
            // unique addresses, and the last six seeds are never tried.
            if (candidates.Count > 9) candidates = candidates.GetRange(0, 9);

            var ok = new ConcurrentBag<Node>();
            // Parallelism equals the cap, so all candidates are probed at the same time.
            Parallel.ForEach(candidates, new ParallelOptions { MaxDegreeOfParallelism = 9 }, delegate(string ip) {
                int ms;
                if (!Probe(host, ip, timeoutMs, out ms)) return;
                // 复核一次取更快的
                int ms2;
                int fin = ms;
                // The second probe can only lower the time: 180 then 140 gives 140, and a failed
                // second probe keeps 180.
                if (Probe(host, ip, timeoutMs, out ms2)) { if (ms2 < fin) fin = ms2; }
                ok.Add(new Node(host, ip, fin));
            });

            Node best = null;
            // Picks the smallest Ms; ties go to whichever comes first in the bag's enumeration.
            foreach (var n in ok) if (best == null || n.Ms < best.Ms) best = n;
            // Null when no candidate passed, which DetectAll reports as leaving that domain
            // unchanged.
            return best;
        }

        // ====== 全域名并发测速 ======
        public static List<Node> DetectAll(Action<string> log, Action<Node> onRow) {
            var results = new List<Node>();
            if (log != null) log("正在通过 DoH 解析 GitHub 域名（阿里 / 腾讯 / Cloudflare）...");
            var bag = new ConcurrentBag<Node>();
            // Up to five domains run at once, each with up to nine probes, so as many as 45
            // connections can be open together.
            Parallel.ForEach(Targets, new ParallelOptions { MaxDegreeOfParallelism = 5 }, delegate(string host) {
                var n = DetectOne(host, 3000);
                if (n != null) {
                    bag.Add(n);
                    // Both callbacks are invoked from worker threads, so callers must marshal to
                    // the UI themselves.
                    if (onRow != null) onRow(n);
                } else {
                    if (log != null) log("  × " + host + " 没有可用节点，保持原样");
                }
            });

            // Rebuilds the list in Targets order because the bag's order is arbitrary; each host
            // has at most one node.
            foreach (var host in Targets) {
                Node hit = null;
                foreach (var n in bag) if (n.Host == host) { hit = n; break; }
                if (hit != null) results.Add(hit);
            }
            // The cache is overwritten with this run's winners only; a run with no results leaves
            // it empty.
            SaveCache(results);
            return results;
        }

        // ====== 用系统解析结果复测某一个 host（hosts 已生效时做复核用）======
        public static int Verify(string host) {
            try {
                // Uses the system resolver, so once hosts is written it returns the addresses from
                // the block.
                var addrs = System.Net.Dns.GetHostAddresses(host);
                if (addrs.Length == 0) return -1;
                int ms;
                // Tries at most the first three addresses with a 4-second timeout and returns the
                // first successful time; -1 means none worked.
                for (int i = 0; i < addrs.Length && i < 3; i++) {
                    if (Probe(host, addrs[i].ToString(), 4000, out ms)) return ms;
                }
                return -1;
            } catch {
                return -1;
            }
        }

        // ====== 编码自适应读写 hosts ======
        public static string[] ReadLines(string path, out Encoding enc) {
            byte[] raw = File.ReadAllBytes(path);
            string text = null;
            Encoding withBom = new System.Text.UTF8Encoding(true);
            Encoding noBom = new System.Text.UTF8Encoding(false);
            enc = noBom;
            // EF BB BF is the UTF-8 byte order mark; it is skipped for decoding and remembered so
            // writing keeps it.
            if (raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF) {
                text = withBom.GetString(raw, 3, raw.Length - 3);
                enc = withBom;
            } else {
                try {
                    // throwOnInvalidBytes makes any non-UTF-8 byte throw, which selects the
                    // fallback below.
                    var strict = new System.Text.UTF8Encoding(false, true);
                    text = strict.GetString(raw);
                    enc = noBom;
                } catch {
                    // Encoding.Default is the system ANSI code page on .NET Framework, so
                    // legacy-encoded hosts files survive a rewrite.
                    text = System.Text.Encoding.Default.GetString(raw);
                    enc = System.Text.Encoding.Default;
                }
            }
            // Accepts CRLF, LF or CR endings; text ending with a newline yields a trailing empty
            // element.
            return Regex.Split(text, "\r\n|\n|\r");
        }

        public static void WriteLines(string path, List<string> lines, Encoding enc) {
            // Resets attributes such as read-only first, since a read-only file would refuse the
            // write; hidden or system flags are cleared as well.
            File.SetAttributes(path, FileAttributes.Normal);
            // Lines are always joined with CRLF plus a final CRLF; a BOM is written only when enc
            // is the BOM-emitting UTF-8 instance from ReadLines.
            File.WriteAllText(path, string.Join("\r\n", lines.ToArray()) + "\r\n", enc);
        }

        public static void FlushDns() {
            try {
                // Runs ipconfig /flushdns with no window so the resolver cache stops serving old
                // answers for the rewritten names.
                var psi = new ProcessStartInfo("ipconfig", "/flushdns");
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                var p = Process.Start(psi);
                // Waits up to 6 seconds; a missing process or any failure is ignored.
                if (p != null) p.WaitForExit(6000);
            } catch { }
        }

        // 写入：先备份 -> 去掉旧块 -> 禁用其中目标域名的外部行 -> 写入新块 -> 刷新 DNS
        public static string ApplyHosts(List<Node> nodes, out string backupPath) {
            backupPath = null;
            // Throws before reading or backing up, so an empty result never touches the file.
            if (nodes.Count == 0) throw new Exception("本次没有测出可用节点，已放弃写入（hosts 未改动）。");
            if (!File.Exists(HostsPath)) throw new Exception("找不到 hosts 文件：" + HostsPath);

            Encoding enc;
            var raw = ReadLines(HostsPath, out enc);
            // The backup sits next to hosts, named with a second-resolution timestamp; a second
            // call within the same second overwrites it.
            backupPath = HostsPath + ".ghboost_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".bak";
            // Copied from the file on disk before any change, so the backup holds hosts exactly as
            // it was.
            File.Copy(HostsPath, backupPath, true);

            var targetSet = new HashSet<string>(Targets, StringComparer.OrdinalIgnoreCase);
            var kept = new List<string>();
            bool inBlock = false;
            foreach (var line in raw) {
                var t = line.Trim();
                // Drops the old block, markers included; a BEGIN with no END drops everything
                // after it.
                if (t == BeginMark) { inBlock = true; continue; }
                if (t == EndMark)   { inBlock = false; continue; }
                if (inBlock) continue;
                kept.Add(line);
            }

            var newLines = new List<string>();
            foreach (var line in kept) {
                var t = line.Trim();
                bool isTarget = false;
                // Only active mapping lines are examined; comments, including lines already
                // disabled earlier, pass through unchanged.
                if (t.Length > 0 && !t.StartsWith("#")) {
                    var parts = Regex.Split(t, @"\s+");
                    // Token 0 is the address, and every later token is a host name.
                    for (int i = 1; i < parts.Length; i++) {
                        var host = parts[i];
                        int hash = host.IndexOf('#');
                        // Cuts an inline comment glued to a name, e.g. "github.com#x" becomes
                        // "github.com"; a token starting with '#' stays whole and never matches.
                        if (hash > 0) host = host.Substring(0, hash);
                        if (targetSet.Contains(host)) { isTarget = true; break; }
                    }
                }
                // The whole original line, indentation included, is kept after the tag, so it can
                // be restored.
                if (isTarget) newLines.Add(DisabledTag + line);
                else newLines.Add(line);
            }

            while (newLines.Count > 0 && newLines[newLines.Count - 1].Trim().Length == 0) newLines.RemoveAt(newLines.Count - 1);
            // One blank line always separates the rest of the file from the new block.
            newLines.Add("");
            newLines.Add(BeginMark);
            for (int i = 0; i < nodes.Count; i++) {
                newLines.Add(nodes[i].Ip.PadRight(16) + " " + nodes[i].Host);
            }
            newLines.Add(EndMark);

            WriteLines(HostsPath, newLines, enc);
            // Flushing after the write makes the new mappings take effect without waiting for
            // cached entries to expire.
            FlushDns();
            return "已写入 " + nodes.Count + " 条 GitHub 映射";
        }

        // 恢复：删掉本工具写的整段，并把被禁用的原行恢复
        public static string RestoreHosts(out string backupPath) {
            backupPath = null;
            if (!File.Exists(HostsPath)) throw new Exception("找不到 hosts 文件：" + HostsPath);
            Encoding enc;
            var raw = ReadLines(HostsPath, out enc);
            // Restore also makes a backup first, with the same naming as ApplyHosts.
            backupPath = HostsPath + ".ghboost_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".bak";
            File.Copy(HostsPath, backupPath, true);

            var outLines = new List<string>();
            bool inBlock = false;
            int restored = 0;
            foreach (var line in raw) {
                var t = line.Trim();
                // The whole block between the markers is removed, whatever it holds.
                if (t == BeginMark) { inBlock = true; continue; }
                if (t == EndMark) { inBlock = false; continue; }
                if (inBlock) continue;
                // The tag is tested on the trimmed line, so indentation before it doesn't matter.
                if (t.StartsWith(DisabledTag)) {
                    // The restored line is the trimmed text after the tag, so any indentation the
                    // line had before it was disabled is not kept.
                    outLines.Add(t.Substring(DisabledTag.Length));
                    restored++;
                } else {
                    outLines.Add(line);
                }
            }
            // Trailing blank lines (the split's last empty element, the blank line before the block)
            // are dropped as in ApplyHosts, since WriteLines ends the file with its own CRLF.
            while (outLines.Count > 0 && outLines[outLines.Count - 1].Trim().Length == 0) outLines.RemoveAt(outLines.Count - 1);
            WriteLines(HostsPath, outLines, enc);
            FlushDns();
            return "已移除 GitHubBoost 规则块，并还原 " + restored + " 条原有映射";
        }

        // 读当前块内容（用于界面显示）
        public static List<Node> ReadBlock() {
            var list = new List<Node>();
            try {
                if (!File.Exists(HostsPath)) return list;
                // Decodes as UTF-8 directly instead of going through ReadLines, since the block
                // written by this tool is plain ASCII.
                var raw = File.ReadAllText(HostsPath, System.Text.Encoding.UTF8);
                var lines = Regex.Split(raw, "\r\n|\n|\r");
                bool inBlock = false;
                foreach (var line in lines) {
                    var t = line.Trim();
                    if (t == BeginMark) { inBlock = true; continue; }
                    if (t == EndMark) { inBlock = false; continue; }
                    // Blank lines and comments inside the block are skipped.
                    if (!inBlock || t.Length == 0 || t.StartsWith("#")) continue;
                    var parts = Regex.Split(t, @"\s+");
                    // Address first, name second, as ApplyHosts writes them; Ms is -1 because no
                    // probe was made.
                    if (parts.Length >= 2) list.Add(new Node(parts[1], parts[0], -1));
                }
            } catch { }
            return list;
        }

        // ====== 历史最优 IP 缓存（下次测速优先尝试）======
        private static string CacheDir { get {
            // A per-user folder under local application data; SaveCache creates it when missing.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GitHubBoost");
        } }
        private static string CacheFile { get { return Path.Combine(CacheDir, "nodes.txt"); } }

        private static List<string> LoadCache(string host) {
            var list = new List<string>();
            try {
                if (!File.Exists(CacheFile)) return list;
                foreach (var line in File.ReadAllLines(CacheFile, System.Text.Encoding.UTF8)) {
                    var p = line.Split(' ');
                    // Each line is "host ip ms"; the host must match exactly and case-sensitively,
                    // and the ms field is ignored.
                    if (p.Length >= 2 && p[0] == host && !list.Contains(p[1])) list.Add(p[1]);
                }
            } catch { }
            return list;
        }

        private static void SaveCache(List<Node> nodes) {
            try {
                if (!Directory.Exists(CacheDir)) Directory.CreateDirectory(CacheDir);
                var lines = new List<string>();
                for (int i = 0; i < nodes.Count; i++) lines.Add(nodes[i].Host + " " + nodes[i].Ip + " " + nodes[i].Ms);
                // Rewrites the whole file; write errors are ignored and the next run simply starts
                // without a cache.
                File.WriteAllLines(CacheFile, lines.ToArray(), System.Text.Encoding.UTF8);
            } catch { }
        }
    }

    // 界面
    public class MainForm : Form {
        private Button btnBoost;
        private Button btnTest;
        private Button btnRestore;
        private Button btnOpen;
        private Button btnHostsDir;
        private ListView lv;
        private TextBox txtLog;
        private ToolStripStatusLabel status;
        /// <summary>
        /// Set only through SetBusy and read by the click handlers on the UI thread, so a second
        /// job cannot start while one runs.
        /// </summary>
        private bool busy;

        public MainForm() {
            Text = "GitHub 加速小工具  v1.0";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(880, 600);
            MinimumSize = new Size(780, 540);
            Font = new Font("Microsoft YaHei UI", 9f);
            BackColor = Color.White;

            var root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.ColumnCount = 1;
            root.RowCount = 3;
            root.Padding = new Padding(14);
            // Fixed 104 px for the button area, the table takes the rest, and the log keeps a
            // fixed 200 px.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 104));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 200));
            Controls.Add(root);

            // 顶部按钮区
            var topPanel = new Panel();
            topPanel.Dock = DockStyle.Fill;
            root.Controls.Add(topPanel, 0, 0);

            btnBoost = new Button();
            btnBoost.Text = "一键加速\r\n(自动测速 + 写入最优 IP)";
            btnBoost.Location = new Point(0, 0);
            btnBoost.Size = new Size(300, 62);
            btnBoost.Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold);
            btnBoost.BackColor = Color.FromArgb(31, 111, 235);
            btnBoost.ForeColor = Color.White;
            btnBoost.FlatStyle = FlatStyle.Flat;
            btnBoost.FlatAppearance.BorderSize = 0;
            btnBoost.Cursor = Cursors.Hand;
            btnBoost.Click += new EventHandler(OnBoost);
            topPanel.Controls.Add(btnBoost);

            btnTest = MakeButton("仅测速（不改 hosts）", 314, 0, 150);
            btnTest.Click += new EventHandler(OnTestOnly);
            topPanel.Controls.Add(btnTest);

            btnRestore = MakeButton("恢复默认 hosts", 314, 32, 150);
            btnRestore.Click += new EventHandler(OnRestore);
            topPanel.Controls.Add(btnRestore);

            btnOpen = MakeButton("打开 GitHub", 474, 0, 130);
            // Process.Start with a URL opens it in the default handler; failures are logged.
            btnOpen.Click += new EventHandler(delegate { OpenUrl("https://github.com"); });
            topPanel.Controls.Add(btnOpen);

            btnHostsDir = MakeButton("hosts 所在目录", 474, 32, 130);
            btnHostsDir.Click += new EventHandler(delegate {
                try {
                    Process.Start("explorer.exe", Path.GetDirectoryName(Core.HostsPath));
                } catch (Exception ex) { Log("打开目录失败：" + ex.Message); }
            });
            topPanel.Controls.Add(btnHostsDir);

            var tip = new Label();
            tip.Text = "原理：用 DoH 解析 GitHub 各域名 → 并发实测 TCP+TLS+HTTP 往返耗时 → 把最快且证书匹配的 IP 写入 hosts 并刷新 DNS 缓存。首次使用会请求管理员权限。";
            tip.Location = new Point(0, 66);
            tip.Size = new Size(840, 34);
            tip.ForeColor = Color.FromArgb(90, 90, 90);
            topPanel.Controls.Add(tip);

            // 结果表
            lv = new ListView();
            lv.Dock = DockStyle.Fill;
            lv.View = View.Details;
            lv.FullRowSelect = true;
            lv.GridLines = false;
            lv.HideSelection = false;
            lv.Columns.Add("域名", 230);
            lv.Columns.Add("最优 IP", 160);
            lv.Columns.Add("延迟 (ms)", 90);
            lv.Columns.Add("状态", 150);
            root.Controls.Add(lv, 0, 1);

            txtLog = new TextBox();
            txtLog.Dock = DockStyle.Fill;
            txtLog.Multiline = true;
            txtLog.ReadOnly = true;
            txtLog.ScrollBars = ScrollBars.Vertical;
            txtLog.BackColor = Color.FromArgb(246, 248, 250);
            txtLog.Font = new Font("Consolas", 9f);
            root.Controls.Add(txtLog, 0, 2);

            // 底部状态栏
            var bar = new StatusStrip();
            status = new ToolStripStatusLabel("就绪");
            bar.Items.Add(status);
            // Added to the form itself rather than the table, so it stays at the bottom below the
            // layout.
            Controls.Add(bar);

            // 初始加载已经写入的状态
            Load += new EventHandler(OnLoaded);
        }

        /// <summary>
        /// Buttons are 26 px tall; the y values 0 and 32 stack two of them in one column.
        /// </summary>
        private Button MakeButton(string text, int x, int y, int w) {
            var b = new Button();
            b.Text = text;
            b.Location = new Point(x, y);
            b.Size = new Size(w, 26);
            b.FlatStyle = FlatStyle.System;
            b.Cursor = Cursors.Hand;
            return b;
        }

        private void OnLoaded(object sender, EventArgs e) {
            var cur = Core.ReadBlock();
            if (cur.Count > 0) {
                // Rows read from hosts show "-" latency because ReadBlock sets Ms to -1.
                for (int i = 0; i < cur.Count; i++) AddRow(cur[i], "已生效");
                Log("检测到 hosts 中已有 " + cur.Count + " 条 GitHubBoost 规则。");
            } else {
                Log("尚未写入任何规则，点击左上方蓝色按钮即可开始。");
            }
        }

        // 切到界面线程执行
        private void UI(MethodInvoker d) {
            // Calls made before the window handle exists are dropped silently.
            if (!IsHandleCreated) return;
            try {
                // BeginInvoke queues the call without waiting, so worker threads never block on
                // the UI; calls from one thread run in the order they were made.
                if (InvokeRequired) { BeginInvoke(d); }
                else { d(); }
            } catch { }
        }

        private void Log(string msg) {
            // The timestamp is taken on the calling thread, when the event happens, not when the
            // UI shows it.
            var line = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + msg + "\r\n";
            UI(delegate() {
                txtLog.AppendText(line);
                // The status bar always shows the latest message.
                status.Text = msg;
            });
        }

        private void AddRow(Node n, string state) {
            UI(delegate() {
                var it = new ListViewItem(n.Host);
                it.SubItems.Add(n.Ip);
                it.SubItems.Add(n.Ms > 0 ? n.Ms.ToString() : "-");
                it.SubItems.Add(state);
                if (n.Ms > 0) {
                    // Colours by latency: 250 ms is green, 500 amber and 900 red; rows without a
                    // time stay default.
                    if (n.Ms <= 300) it.ForeColor = Color.FromArgb(22, 130, 60);
                    else if (n.Ms <= 800) it.ForeColor = Color.FromArgb(180, 110, 0);
                    else it.ForeColor = Color.FromArgb(180, 40, 40);
                }
                // 同一 host 覆盖：先移除旧行
                for (int i = lv.Items.Count - 1; i >= 0; i--) {
                    // Keeps one row per host; iterating backwards lets RemoveAt run without
                    // skipping items.
                    if (lv.Items[i].Text == n.Host) lv.Items.RemoveAt(i);
                }
                lv.Items.Add(it);
            });
        }

        private void SetBusy(bool b) {
            busy = b;
            UI(delegate() {
                btnBoost.Enabled = !b;
                btnTest.Enabled = !b;
                btnRestore.Enabled = !b;
                // The label is restored to the same text the constructor sets.
                btnBoost.Text = b ? "正在处理，请稍候..." : "一键加速\r\n(自动测速 + 写入最优 IP)";
                Cursor = b ? Cursors.WaitCursor : Cursors.Default;
            });
        }

        private void RunWork(bool apply) {
            // Checked on the UI thread, where busy is set right away, so a double click can't
            // start two workers.
            if (busy) return;
            SetBusy(true);
            // Queued before the worker's first log, so the clearing runs before any new row or
            // line appears.
            UI(delegate() { lv.Items.Clear(); txtLog.Clear(); });

            var th = new System.Threading.Thread(delegate() {
                try {
                    Log(apply ? "开始检测并写入最优节点 ..." : "开始测速（不修改 hosts）...");
                    var sw = Stopwatch.StartNew();
                    // Log and AddRow are safe to call from the parallel workers because both go
                    // through UI.
                    var nodes = Core.DetectAll(new Action<string>(Log), delegate(Node n) {
                        AddRow(n, apply ? "测速通过" : "可用");
                    });
                    sw.Stop();
                    Log("测速完成，用时 " + sw.Elapsed.TotalSeconds.ToString("0.0") + " 秒，可用域名 " + nodes.Count + "/" + Core.Targets.Length);

                    if (apply) {
                        string backup;
                        // Throws when no node passed, which ends up in the catch below with hosts
                        // untouched.
                        var msg = Core.ApplyHosts(nodes, out backup);
                        Log(msg);
                        Log("hosts 已备份到：" + backup);
                        // 复核：重新解析 github.com 看是否已配好
                        int ms = Core.Verify("github.com");
                        if (ms >= 0) Log("校验通过：github.com 当前往返 " + ms + " ms");
                        else Log("校验失败：请检查网络，或点击「恢复默认 hosts」还原。");
                        string finalText = ms >= 0 ? "加速完成，github.com 往返 " + ms + " ms" : "加速完成，但校验未通过";
                        // Set after the Log calls so the final summary replaces the last log text
                        // in the status bar.
                        UI(delegate() { status.Text = finalText; });
                    } else {
                        Log("本次仅测速，hosts 未做任何修改。");
                    }
                } catch (Exception ex) {
                    Log("出错：" + ex.Message);
                } finally {
                    // Runs even after an exception, so the buttons are always re-enabled.
                    SetBusy(false);
                }
            });
            // A background thread doesn't keep the process alive after the form closes.
            th.IsBackground = true;
            th.Start();
        }

        private void OnBoost(object sender, EventArgs e) { RunWork(true); }
        private void OnTestOnly(object sender, EventArgs e) { RunWork(false); }

        /// <summary>
        /// Unlike RunWork this leaves the table and log as they are, and only appends the result.
        /// </summary>
        private void OnRestore(object sender, EventArgs e) {
            if (busy) return;
            SetBusy(true);
            var th = new System.Threading.Thread(delegate() {
                try {
                    string backup;
                    Log(Core.RestoreHosts(out backup));
                    Log("还原前 hosts 已备份到：" + backup);
                } catch (Exception ex) {
                    Log("还原失败：" + ex.Message);
                } finally {
                    SetBusy(false);
                }
            });
            th.IsBackground = true;
            th.Start();
        }

        private void OpenUrl(string url) {
            try { Process.Start(url); } catch (Exception ex) { Log("打开失败：" + ex.Message); }
        }
    }
}
