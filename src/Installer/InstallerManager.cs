/*
 * Installs Node.js and then OpenClaw in order, skipping each step whose check finds it present.
 * npm is configured only right after a fresh Node.js install, and both installers share the
 * caller's log and progress sink.
 */
using OpenClawInstaller.Views;
using System;
using System.Threading.Tasks;

namespace OpenClawInstaller.Installer
{
    public class InstallerManager
    {
        public async Task InstallAll(Action<string> log, IProgress<ProgressInfo> progress = null)
        {
            if (!await NodeInstaller.Exists(log))
            {
                await NodeInstaller.Install(log, progress);
                await NodeInstaller.Config(log);
            }
            log("检测OpenClaw...");
            if (!await OpenClawNpmInstaller.Exists(log))
            {
                log("安装 OpenClaw...");
                await OpenClawNpmInstaller.Install(log, progress);
            }
            log("OpenClaw就绪");
            // Reports 101 so the window's progress handler hides the bar.
            progress?.Report(new ProgressInfo(101, "就绪"));
            log("完成安装！");
        }

    }
}
