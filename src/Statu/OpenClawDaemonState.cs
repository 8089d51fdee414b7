using OpenClawInstaller.Utils;
using System.Text.Json;

namespace OpenClawInstaller.Statu;

/// <summary>
/// What <c>openclaw gateway status --json</c> last reported about the gateway service.
/// </summary>
public class OpenClawDaemonState
{
    public const int DefaultPort = 18789;
    public const string DefaultHost = "127.0.0.1";

    public static OpenClawDaemonState Instance { get; } = new OpenClawDaemonState();

    /// <summary>
    /// Null when openclaw could not be run or its answer could not be read.
    /// </summary>
    public DaemonStatus? CurrentStatus { get; private set; }

    public string? CmdRunPath => CurrentStatus?.Service.Command?.SourcePath;

    /// <summary>
    /// The launcher normally sets no working directory, so its own folder stands in.
    /// </summary>
    public string? WorkDir =>
        !string.IsNullOrEmpty(CurrentStatus?.Service.Command?.WorkingDirectory)
            ? CurrentStatus.Service.Command.WorkingDirectory
            : string.IsNullOrEmpty(CmdRunPath) ? null : Path.GetDirectoryName(CmdRunPath);

    public int Port => CurrentStatus?.Gateway.Port is int port and > 0 ? port : DefaultPort;

    public string Host => string.IsNullOrEmpty(CurrentStatus?.Gateway.BindHost) ? DefaultHost : CurrentStatus.Gateway.BindHost;

    public bool IsRunning => CurrentStatus != null &&
        (CurrentStatus.Rpc.Ok || CurrentStatus.Service.Runtime?.Status == "running");

    /// <summary>
    /// Shown by the status row when the service is not running.
    /// </summary>
    public string StatusDisplay => CurrentStatus?.Service.Loaded == true ? "已停止" : "未安装";

    private OpenClawDaemonState() { }

    /// <summary>
    /// Returns openclaw's exit code, or -1 when its answer is not readable JSON.
    /// </summary>
    public async Task<int> RefreshAsync(Action<string>? log = null)
    {
        var (exitCode, output, error) = await ProcessRunner.RunAndCapture("openclaw", "gateway status --json");
        if (exitCode != 0)
        {
            CurrentStatus = null;
            log?.Invoke($"龙虾服务状态获取失败({exitCode}): {error.Trim()}");
            return exitCode;
        }
        try
        {
            // A notice panel may come before the JSON.
            var lines = output.Split('\n');
            var start = Array.FindIndex(lines, l => l.StartsWith('{'));
            if (start < 0)
            {
                throw new JsonException("no JSON in output");
            }
            CurrentStatus = JsonSerializer.Deserialize<DaemonStatus>(string.Join('\n', lines[start..]),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new JsonException("null");
            return 0;
        }
        catch (JsonException ex)
        {
            CurrentStatus = null;
            log?.Invoke("龙虾服务状态解析失败: " + ex.Message);
            return -1;
        }
    }
}

public class DaemonStatus
{
    public DaemonService Service { get; set; } = new();
    public DaemonGateway Gateway { get; set; } = new();
    public DaemonRpc Rpc { get; set; } = new();
}

public class DaemonService
{
    public string Label { get; set; } = "";
    public bool Loaded { get; set; }
    public DaemonCommand? Command { get; set; }
    public DaemonRuntime? Runtime { get; set; }
}

public class DaemonCommand
{
    public string? SourcePath { get; set; }
    public string? WorkingDirectory { get; set; }
}

public class DaemonRuntime
{
    public string? Status { get; set; }
}

public class DaemonGateway
{
    public int Port { get; set; }
    public string? BindHost { get; set; }
}

public class DaemonRpc
{
    public bool Ok { get; set; }
}
