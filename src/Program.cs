/*
 * Installs a process-wide certificate check, then either runs a windowless probe and writes its
 * report to a file or starts the main window. The check is set first so every later HTTPS request,
 * in either mode, goes through it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
namespace GitHubBoost
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // Replaces the global callback: any chain or name error rejects the connection, and a
            // clean certificate is accepted only when the request's host passes
            // Core.IsWhitelistedCertHost.
            System.Net.ServicePointManager.ServerCertificateValidationCallback =
                delegate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate cert,
                         System.Security.Cryptography.X509Certificates.X509Chain chain,
                         System.Net.Security.SslPolicyErrors errors)
                {
                    if (errors != System.Net.Security.SslPolicyErrors.None) return false;
                    System.Net.HttpWebRequest req = sender as System.Net.HttpWebRequest;
                    // Connections not made through HttpWebRequest have no host to check, so they
                    // are refused.
                    if (req == null) return false;
                    return Core.IsWhitelistedCertHost(req.Address.Host);
                };
            // 自检模式：GitHubBoost.exe --selftest <输出文件>，探测全部域名并写出结果，不启动界面。
            if (args.Length >= 2 && args[0] == "--selftest")
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("GitHubBoost selftest " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                // Progress messages become "#"-prefixed report lines, in call order.
                List<Node> found = Core.DetectAll(delegate(string m) { sb.AppendLine("# " + m); }, null);
                // For example, 3 found nodes against 8 targets writes "TOTAL 3/8".
                sb.AppendLine("TOTAL " + found.Count + "/" + Core.Targets.Length);
                for (int i = 0; i < found.Count; i++)
                    sb.AppendLine(found[i].Host + " " + found[i].Ip + " " + found[i].Ms);
                // Replaces any existing file at that path.
                File.WriteAllText(args[1], sb.ToString(), Encoding.UTF8);
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
