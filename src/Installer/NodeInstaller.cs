/*
 * Makes sure a Node.js with a major version above 22 is available on Windows. Exists reads the
 * version from node --version. Install downloads a fixed-version MSI to a temp file, checks its
 * SHA-256 against the checksum list in the same download directory, and runs msiexec silently with
 * elevation. Config then points npm at a mirror registry. Exists and Config both reload PATH
 * first, so they see changes made by an install that ran in this same process.
 */
using OpenClawInstaller.Utils;
using OpenClawInstaller.Views;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace OpenClawInstaller.Installer;

public class NodeInstaller
{
    public static async Task<bool> Exists(Action<string> log)
    {
        ProcessRunner.RefreshEnvironmentPath();
        try
        {
            log("node环境检查");
            var (exitCode, output, error) = await ProcessRunner.RunAndCapture("node", "--version");
            if (exitCode != 0)
            {
                log($"node --version 执行失败，退出码: {exitCode}");
                return false;
            }
            string version = output?.Trim();
            if (string.IsNullOrEmpty(version))
            {
                log("无法获取node版本信息");
                return false;
            }
            // 去掉可能的 'v' 前缀
            if (version.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            {
                version = version.Substring(1);
            }
            // 只取第一个数字部分
            var parts = version.Split('.');
            if (parts.Length == 0)
            {
                log("无法解析版本号: " + version);
                return false;
            }
            // Example: "v24.14.0" becomes "24.14.0", parts[0] is "24", and major 24 > 22 gives
            // true; "v22.11.0" gives major 22 and false, so InstallAll runs Install.
            if (int.TryParse(parts[0], out int major))
            {
                bool result = major > 22;
                log($"检测到Node版本: v{version}, major={major}, 需要>22: {result}");
                return result;
            }
            else
            {
                log("无法解析major版本号: " + parts[0]);
                return false;
            }
        }
        catch (Exception ex)
        {
            // Failing to start node, for example when it is not on PATH, counts as not installed
            // rather than as an error.
            log("node环境检查异常: " + ex.Message);
            return false;
        }
    }


    public static async Task Install(Action<string> log, IProgress<ProgressInfo> progress = null)
    {
        string version = "v24.14.0";
        string baseUrl = $"https://npmmirror.com/mirrors/node/{version}/";
        string msiName = $"node-{version}-x64.msi";
        string url = baseUrl + msiName;
        // A GUID in the temp file name keeps repeated runs from colliding with an earlier
        // download.
        string file = Path.Combine(Path.GetTempPath(), $"node-{Guid.NewGuid():N}.msi");
        string expectedHash = null;
        log("  ⏳ 下载Node.js中，耐心等待...");
        using (var client = new WebClient())
        {
            // Turns WebClient's event-based download into an awaitable task: the completed event
            // sets the result, passes on the error, or cancels.
            var tcs = new TaskCompletionSource<bool>();
            client.DownloadProgressChanged += (s, e) => { 
                progress?.Report(new ProgressInfo(e.ProgressPercentage, $"正在下载 Node.js {e.ProgressPercentage}%"));
            };
            client.DownloadFileCompleted += (s, e) => {
                if (e.Error != null) tcs.SetException(e.Error);
                else if (e.Cancelled) tcs.SetCanceled();
                else tcs.SetResult(true);
            };
            client.DownloadFileAsync(new Uri(url), file);
            await tcs.Task;

            // The checksum list is fetched only after the MSI has finished downloading, reusing
            // the same client.
            string sums = await client.DownloadStringTaskAsync(new Uri(baseUrl + "SHASUMS256.txt"));
            expectedHash = FindExpectedHash(sums, msiName);
        }

        // Without a checksum for this exact MSI name, the installer is never run.
        if (string.IsNullOrEmpty(expectedHash))
        {
            throw new Exception("无法获取Node.js安装包校验值");
        }

        // 以共享只读方式持有安装包，安装结束前不允许其他进程修改
        using var msiStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Convert.ToHexString returns uppercase hex, so the comparison ignores case when matching
        // the list's entry.
        string actualHash = Convert.ToHexString(SHA256.HashData(msiStream));
        if (!string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
        {
            throw new Exception("Node.js 安装包校验失败");
        }

        progress?.Report(new ProgressInfo(-1, "安装Node.js.."));
        log("  ⏳ 安装Node.js...");

        // 静默安装并生成日志文件，便于定位失败原因
        string logFile = Path.Combine(Path.GetTempPath(), "node_install.log");
        // runas with UseShellExecute asks Windows for elevation; /qn runs with no UI and
        // /norestart suppresses a reboot.
        var startInfo = new ProcessStartInfo()
        {
            FileName = "msiexec",
            Arguments = $"/i \"{file}\" /qn /norestart /log \"{logFile}\"",
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden
        };
        try
        {
            using (var process = Process.Start(startInfo))
            {
                if (process == null)
                {
                    throw new Exception("无法启动安装进程。");
                }

                await process.WaitForExitAsync();

                // Any nonzero exit is treated as failure, and the whole MSI log text goes to the
                // log callback before the throw.
                if (process.ExitCode != 0)
                {
                    // 安装失败，读取日志文件内容以便进一步诊断
                    string detail = File.Exists(logFile) ? File.ReadAllText(logFile) : "日志文件未生成";
                    log($"安装失败，退出代码: {process.ExitCode}\n日志内容: {detail}");
                    throw new Exception($"Node.js 安装失败，退出代码: {process.ExitCode}");
                }
                else
                {
                    log("Node 安装成功");
                    // MainWindow.UpdateProgress matches exactly this percentage and message to
                    // refresh its status lines, so both must change together.
                    progress?.Report(new ProgressInfo(100, "Node安装成功！"));
                    return;
                }
            }
        }catch(Exception ex)
        {
            log("安装过程中出现异常：" + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Parses lines of the form "hash  filename". Trim drops a trailing carriage return,
    /// RemoveEmptyEntries collapses the double space, and the first line whose name equals fileName
    /// exactly supplies the hash. Returns null when no line matches.
    /// </summary>
    private static string FindExpectedHash(string sums, string fileName)
    {
        foreach (var line in sums.Split('\n'))
        {
            var parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2 && parts[1] == fileName)
            {
                return parts[0];
            }
        }
        return null;
    }

    public static async Task Config(Action<string> log)
    {
        // Reloads PATH first so the npm that the MSI just installed is found.
        ProcessRunner.RefreshEnvironmentPath();
        log("配置node npm...");
        // npm 使用淘宝源（提升国内安装速度）
        int exitCode = await ProcessRunner.CmdRun("npm", "config set registry https://registry.npmmirror.com", log);
        // A nonzero npm exit code stops the install chain with an exception.
        if(exitCode != 0)
            throw new Exception("npm 配置失败");
        log("npm 配置成功 ！");
    }
}
