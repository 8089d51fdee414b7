/*
 * Drives the gateway lifecycle through the shared OpenClawDaemonState and GatewayService
 * instances. The tests cover status refresh before and after onboarding, the order of
 * StatusChanged events for start, stop, restart and an external kill, a start that cannot launch,
 * stopping without WMI, the npm installer's config result and the Node version check. Tests that
 * change PATH or subscribe to events undo this in finally blocks, because the singletons and the
 * environment outlive each test.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using OpenClawInstaller.Installer;
using OpenClawInstaller.Statu;
using OpenClawInstaller.Utils;
using Xunit;

namespace OpenClawInstaller.Tests;

public class GatewayTests : OpenClawTest
{
    /// <summary>
    /// Local, loopback-bound gateway on port 18789; the later asserts on Port, Host and
    /// gateway.port depend on this value.
    /// </summary>
    private const string OnboardArguments = "onboard --non-interactive --accept-risk --mode local --auth-choice skip --gateway-port 18789 --gateway-bind loopback --skip-skills";

    [Fact]
    public async Task StatusCheckSeesOpenClawInstalledButNotRunning()
    {
        var state = OpenClawDaemonState.Instance;
        // Refresh succeeds with 0 even before onboarding, and still yields a status object.
        Assert.Equal(0, await state.RefreshAsync());
        Assert.NotNull(state.CurrentStatus);
        Assert.False(state.IsRunning);

        await ProcessRunner.CmdRun("openclaw", OnboardArguments);

        Assert.Equal(0, await state.RefreshAsync());
        Assert.False(state.IsRunning);
        Assert.Equal(18789, state.Port);
        Assert.Equal("127.0.0.1", state.Host);
        Assert.Equal("未安装", state.StatusDisplay);
        // Onboarding configures the gateway but installs no daemon, so the status display shows
        // the not-installed text.
        Assert.False(GatewayService.IsDaemonInstalled());
    }

    /// <summary>
    /// Start launches "FetchedNodePath\node.exe FetchedNpmPath\node_modules\openclaw\dist\index.js"
    /// when no daemon is installed. Off Windows those are plain names holding a backslash, so
    /// links under those names lead to the tests' Node and openclaw.
    /// </summary>
    [Fact]
    public async Task StartRestartAndStopTheGateway()
    {
        var node = Path.Combine(TestEnvironment.ToolsBin, "node");
        // nodeDir/bin is put first on PATH below, so both links resolve to the test tools' node.
        var nodeDir = Directory.CreateTempSubdirectory("node-").FullName;
        Directory.CreateDirectory(Path.Combine(nodeDir, "bin"));
        File.CreateSymbolicLink(Path.Combine(nodeDir, "bin", "node.exe"), node);
        File.CreateSymbolicLink(Path.Combine(nodeDir, "bin\\node.exe"), node);
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
        var script = Path.Combine(appData, "npm\\node_modules\\openclaw\\dist\\index.js");
        File.CreateSymbolicLink(script, Path.GetFullPath(Path.Combine(TestEnvironment.ToolsBin, "../openclaw/dist/index.js")));

        // Binding port 0 gets a free port from the OS; the listener is stopped again so the
        // gateway can take it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Assert.True(await OpenClawConfigService.Instance.cmdConfigSetAsync("gateway.port", port.ToString()));
        var state = OpenClawDaemonState.Instance;
        await state.RefreshAsync();

        var service = GatewayService.Instance;
        var statuses = new List<GatewayStatus>();
        // Completes on the first Running or StartError, and TrySetResult ignores later ones, so a
        // fresh source is made before each start that awaits it.
        var ended = new TaskCompletionSource<GatewayStatus>();
        void OnStatus(GatewayStatus status)
        {
            // Locked because StatusChanged callbacks may run concurrently.
            lock (statuses) statuses.Add(status);
            if (status is GatewayStatus.Running or GatewayStatus.StartError) ended.TrySetResult(status);
        }
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", Path.Combine(nodeDir, "bin") + Path.PathSeparator + path);
        service.StatusChanged += OnStatus;
        try
        {
            // Without gateway.mode the gateway refuses to start and exits.
            service.Start();
            // Without gateway.mode, the process exits with code 1 and LastError starts with the
            // unexpected-exit message.
            Assert.Equal(GatewayStatus.StartError, await ended.Task.WaitAsync(TimeSpan.FromSeconds(60)));
            Assert.StartsWith("Gateway 进程意外退出（退出码 1）", service.LastError);

            Assert.True(await OpenClawConfigService.Instance.cmdConfigSetAsync("gateway.mode", "local"));
            await state.RefreshAsync();
            // A stop while the start still waits for the port ends that start quietly.
            statuses.Clear();
            service.Start();
            // The stop comes one second in, while the start is still waiting for the port; the
            // three-second wait lets any late event arrive before the exact sequence is checked.
            await Task.Delay(1000);
            await service.StopAsync();
            await Task.Delay(3000);
            Assert.Equal(new[] { GatewayStatus.Starting, GatewayStatus.Stopped }, statuses);

            // The previous source already completed with StartError, so it can't signal this
            // start.
            ended = new TaskCompletionSource<GatewayStatus>();
            service.Start();
            Assert.Equal(GatewayStatus.Running, await ended.Task.WaitAsync(TimeSpan.FromSeconds(90)));
            Assert.Equal(0, await state.RefreshAsync());
            Assert.True(state.IsRunning);
            Assert.Equal(port, state.Port);
            Assert.Equal(GatewayStatus.Running, await service.GetStatusAsync());

            statuses.Clear();
            ended = new TaskCompletionSource<GatewayStatus>();
            await service.RestartAsync();
            Assert.Equal(GatewayStatus.Running, await ended.Task.WaitAsync(TimeSpan.FromSeconds(90)));
            // Restart reports the stop, then the new start, in this exact order.
            Assert.Equal(new[] { GatewayStatus.Stopped, GatewayStatus.Starting, GatewayStatus.Running }, statuses);

            // A gateway that ends by itself after it was ready is reported as Stopped.
            statuses.Clear();
            foreach (var gateway in Process.GetProcessesByName("openclaw-gateway"))
            {
                // Split on spaces, field 3 of /proc/<pid>/stat is the parent pid, so only gateways
                // started by this test process are killed. This is Linux-only.
                if (File.ReadAllText($"/proc/{gateway.Id}/stat").Split(' ')[3] == Environment.ProcessId.ToString()) gateway.Kill();
            }
            await Task.Delay(2000);
            Assert.Equal(new[] { GatewayStatus.Stopped }, statuses);

            statuses.Clear();
            await service.StopAsync();
            // Stopping a gateway that has already exited still raises exactly one Stopped.
            Assert.Equal(new[] { GatewayStatus.Stopped }, statuses);
            Assert.False(await service.IsRunningAsync());
            Assert.Equal(0, await state.RefreshAsync());
            Assert.False(state.IsRunning);
        }
        finally
        {
            service.StatusChanged -= OnStatus;
            Environment.SetEnvironmentVariable("PATH", path);
            // Runs even after a failed assert, so no gateway is left running for later tests.
            await service.StopAsync();
        }
    }

    [Fact]
    public async Task StartThatCannotLaunchEndsInStartError()
    {
        // With no linked node or script, the start cannot launch: the result is StartError,
        // LastError starts with the start-failure text, and the status reads Stopped.
        await OpenClawDaemonState.Instance.RefreshAsync();
        var service = GatewayService.Instance;
        var ended = new TaskCompletionSource<GatewayStatus>();
        void OnStatus(GatewayStatus status)
        {
            if (status is GatewayStatus.Running or GatewayStatus.StartError) ended.TrySetResult(status);
        }
        service.StatusChanged += OnStatus;
        try
        {
            service.Start();
            Assert.Equal(GatewayStatus.StartError, await ended.Task.WaitAsync(TimeSpan.FromSeconds(60)));
            Assert.StartsWith("启动失败", service.LastError);
            Assert.Equal(GatewayStatus.Stopped, await service.GetStatusAsync());
        }
        finally
        {
            service.StatusChanged -= OnStatus;
        }
    }

    [Fact]
    public async Task StopReachesStoppedWithoutWmi()
    {
        var service = GatewayService.Instance;
        var statuses = new List<GatewayStatus>();
        var logs = new List<string>();
        // Method-group delegates compare equal by target and method, so the -= below removes these
        // exact handlers.
        service.StatusChanged += statuses.Add;
        service.LogReceived += logs.Add;
        try
        {
            // WMI is unavailable here, so the process lookup fails and is logged with the [STOP]
            // prefix, yet Stopped is still raised once.
            await service.StopAsync();
        }
        finally
        {
            service.StatusChanged -= statuses.Add;
            service.LogReceived -= logs.Add;
        }
        Assert.Equal(new[] { GatewayStatus.Stopped }, statuses);
        Assert.Contains(logs, l => l.StartsWith("[STOP] 查找 openclaw 进程失败"));
    }

    [Fact]
    public async Task InstallOnboardsAndSetsFullToolProfile()
    {
        // After installing, the config must hold tools.profile full and gateway.port 18789, and
        // Exists must report true.
        await OpenClawNpmInstaller.Install(_ => { });

        var config = ReadJson(OpenClawConfigService.ConfigPath);
        Assert.Equal("full", (string?)config["tools"]?["profile"]);
        Assert.Equal(18789, (int?)config["gateway"]?["port"]);
        Assert.True(await OpenClawNpmInstaller.Exists(_ => { }));
    }

    [Fact]
    public async Task NodeInstallerWantsNodeAbove22()
    {
        Assert.True(await NodeInstaller.Exists(_ => { }));

        var path = Environment.GetEnvironmentVariable("PATH")!;
        // Only the exact ToolsBin entry is removed; without it no suitable Node is found, and the
        // logged check shows False.
        Environment.SetEnvironmentVariable("PATH", string.Join(Path.PathSeparator,
            path.Split(Path.PathSeparator).Where(p => p != TestEnvironment.ToolsBin)));
        try
        {
            var logs = new List<string>();
            Assert.False(await NodeInstaller.Exists(logs.Add));
            Assert.Contains(logs, l => l.Contains("需要>22: False"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
