// 提供 OpenClaw 的 npm 安装能力。
using OpenClawInstaller.Statu;
using OpenClawInstaller.Utils;
using OpenClawInstaller.Views;
using System;
using System.IO;
using System.Threading.Tasks;

namespace OpenClawInstaller.Installer;

/// <summary>
/// Installs the OpenClaw npm package from a bundled tarball, runs its non-interactive onboarding,
/// and judges success through the shared daemon state.
/// </summary>
public class OpenClawNpmInstaller
{
    /// <summary>
    /// Only a zero refresh result counts as installed; any exception counts as absent.
    /// </summary>
    public static async Task<bool> Exists(Action<string> log)
    {
        log("龙虾版本检查");
        try
        {
            return await OpenClawDaemonState.Instance.RefreshAsync() == 0;
        }catch(Exception)
        {
            log("未检测到版本");
            return false;
        }
    }

    public static async Task Install(Action<string> log, IProgress<ProgressInfo> progress = null)
    {
        // If the openclaw command already exists (-v exits 0), the package install is skipped, but
        // onboarding still runs.
        int exitCode = await ProcessRunner.CmdRun("openclaw", $"-v");

        if (exitCode != 0)
        {
            log($"  ⏳ 安装龙虾中，这个过程较长，耐心等待...");
            progress?.Report(new ProgressInfo(-1, "安装龙虾.."));
            // 直接使用程序目录下的openclaw.tgz文件
            string tgzPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "openclaw.tgz");
            if (!File.Exists(tgzPath))
            {
                throw new FileNotFoundException("本地资源丢失: " + tgzPath);
            }
            // Passes the whole cmd line as the command with empty arguments. set applies the
            // variable to the npm call chained with &, and --ignore-scripts skips the package's
            // install scripts.
            exitCode = await ProcessRunner.CmdRun($@"set NODE_LLAMA_CPP_SKIP_DOWNLOAD=true & npm install -g ""{tgzPath}"" --ignore-scripts", "", log);

            if (exitCode != 0)
            {
                throw new Exception("龙虾npm安装失败");
            }            
        }
        log("执行初始化配置...（可忽略Error）");
        progress?.Report(new ProgressInfo(-1, "配置OpenClaw.."));
        // The onboarding exit code is ignored; success is judged only by the state refresh that
        // follows.
        await ProcessRunner.CmdRun("openclaw", "onboard --non-interactive --accept-risk --mode local --auth-choice skip --gateway-port 18789 --gateway-bind loopback --skip-skills", log);

        exitCode = await OpenClawDaemonState.Instance.RefreshAsync();
        if(exitCode != 0)
        {
            throw new Exception($"openclaw 安装失败{exitCode}");
        }

        log("设置龙虾能力...");
        // A failed profile setting is only logged and does not fail the install.
        var ok = await OpenClawConfigService.Instance.cmdConfigSetAsync("tools.profile", "full");
        log(ok ? "龙虾能力配置成功" : "龙虾能力配置失败，后续可设置中配置");
    }

}
