/*
 * Runs a fixed uninstall sequence: stop the gateway, run openclaw's own uninstall, then remove the
 * global npm package, logging every step and output line into the text box. A non-zero exit code
 * is logged but does not stop the later steps.
 */
using OpenClawInstaller.Utils;
using System;
using System.Windows;

namespace OpenClawInstaller.Views;

/// <summary>
/// Stops the gateway and removes openclaw with its service, configuration and workspace; Node.js
/// stays installed.
/// </summary>
public partial class UninstallWindow : Window
{
    private readonly GatewayService _gatewayService;

    public UninstallWindow(GatewayService gatewayService)
    {
        InitializeComponent();
        _gatewayService = gatewayService;
    }

    private async void BtnUninstall_Click(object sender, RoutedEventArgs e)
    {
        // Both buttons stay disabled, so the sequence can't be repeated or cancelled halfway.
        BtnUninstall.IsEnabled = false;
        BtnCancel.IsEnabled = false;

        Log("停止龙虾服务...");
        await _gatewayService.StopAsync();
        Log("龙虾服务已停止");

        Log("删除龙虾服务、配置与工作区...");
        var exitCode = await ProcessRunner.CmdRun("openclaw", "uninstall --all --yes --non-interactive", Log);
        Log(exitCode == 0 ? "龙虾服务、配置与工作区已删除" : $"删除失败，退出码: {exitCode}");

        Log("卸载龙虾...");
        exitCode = await ProcessRunner.CmdRun("npm", "uninstall -g openclaw", Log);
        Log(exitCode == 0 ? "龙虾已卸载" : $"卸载失败，退出码: {exitCode}");

        // Set to true even when a step failed; the results are only in the log.
        DialogResult = true;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void Log(string msg)
    {
        // CmdRun hands its lines over from other threads.
        Dispatcher.Invoke(() =>
        {
            LogBox.AppendText(msg + Environment.NewLine);
            LogBox.ScrollToEnd();
        });
    }
}
