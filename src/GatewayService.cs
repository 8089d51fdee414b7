/*
 * Starts, stops and probes a local gateway process, reporting progress through LogReceived and
 * state through StatusChanged. Start launches either the configured daemon command or node running
 * openclaw's index.js with an extra environment block. It then polls the configured host and port
 * over TCP until the port accepts a connection, the process exits, a stop begins or 60 seconds
 * pass. Three volatile flags are shared by the start task, the process Exited handler and
 * StopAsync, and they decide which calls proceed and which status is reported. StopAsync kills the
 * tracked process tree and then sweeps every process whose command line carries one of the two
 * tags.
 */
using OpenClawInstaller.Statu;
using OpenClawInstaller.Utils;
using System.Diagnostics;
using System.Management;
using System.Net.Sockets;
using System.Text.RegularExpressions;
namespace OpenClawInstaller
{
    public partial class GatewayService
    {
        /// <summary>
        /// Appended to the daemon start command and also searched for in command lines by
        /// KillOpenClawProcesses, so both uses must stay identical for daemon-launched processes to
        /// be found on stop.
        /// </summary>
        public static readonly string spawnTag = "-form_clawgirl";
        /// <summary>
        /// Matched as a plain substring of each process command line during the kill sweep, so
        /// spacing, quoting and port text must match exactly.
        /// </summary>
        public static readonly string openclawTag = "index.js gateway --port 18789"; 
        
        
        // 状态字段
        private volatile bool _gatewayReady;
        /// <summary>
        /// These flags are read from the start task, the Exited handler thread and callers, hence
        /// volatile. _starting rejects overlapping Start calls, and _stopping makes the Exited
        /// handler and the polling loop stand aside.
        /// </summary>
        private volatile bool _stopping;
        private volatile bool _starting;
        /// <summary>
        /// Holds the process from the latest Start; StopAsync disposes it and sets it to null.
        /// </summary>
        private Process? _gatewayProcess;
        private static GatewayService? _instance;

        // 事件
        public event Action<GatewayStatus>? StatusChanged;
        public event Action<string>? LogReceived;
        /// <summary>
        /// Created lazily on first read; the constructor is private, so this is the only instance.
        /// </summary>
        public static GatewayService Instance
        {
            get 
            {
                if (_instance == null)
                {
                    _instance = new GatewayService();
                }
                
                return _instance;
            }
            
        }
        /// <summary>
        /// Cleared at each real start attempt and set on failure; when the process exits before
        /// becoming ready, the openclaw log tail is appended here.
        /// </summary>
        public string LastError { get; private set; } = string.Empty;

        private GatewayService()
        {
            
        }


        /// <summary>
        /// Returns true only when CmdRunPath is non-null and names an existing file; Start uses
        /// this to choose its launch branch.
        /// </summary>
        public static bool IsDaemonInstalled()
        {
            var cmdPath = OpenClawDaemonState.Instance.CmdRunPath;
        
            if(cmdPath != null && File.Exists(cmdPath )) 
            {
                return true;
            }
            return false; 
        }

        /// <summary>
        /// Runs "openclaw -v" and takes the number after "OpenClaw", so output "OpenClaw 1.2.3"
        /// yields "1.2.3". A non-zero exit, empty output, no match or an exception all fall through
        /// to the fixed string, so the result is never null despite the nullable type.
        /// </summary>
        private async Task<string?> GetOpenClawVersionAsync()
        {
            try
            {
                var (exitCode, stdout,_) = await ProcessRunner.RunAndCapture("openclaw", "-v");
                if (exitCode == 0 && !string.IsNullOrEmpty(stdout))
                {
                    var version = Regex.Match(stdout,@"OpenClaw\s+([\d\.]+)");
                    if(version.Success)
                    {
                        return version.Groups[1].Value;
                    }
                }
            }
            catch { }
            return "2026.3.9";
        }

        /// <summary>
        /// Returns the last 50 lines of the log named from today's local date in the temp folder's
        /// openclaw subdirectory. Returns null when the file is absent or reading fails, and logs
        /// the failure.
        /// </summary>
        private string? TryReadOpenClawLog()
        {
            try
            {
                var logDir = Path.Combine(Path.GetTempPath(), "openclaw");
                var logFile = Path.Combine(logDir, $"openclaw-{DateTime.Now:yyyy-MM-dd}.log");
                if (File.Exists(logFile))
                {
                    // 取末尾 50 行
                    var lines = File.ReadLines(logFile, System.Text.Encoding.UTF8).TakeLast(50);
                    return string.Join(Environment.NewLine, lines);
                }
            }
            catch (Exception ex)
            {
                LogReceived?.Invoke("[读取openclaw日志失败]: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Returns at once and does the work on the thread pool; callers learn the outcome only
        /// through the events. When the gateway is already ready, a call turns into a restart.
        /// </summary>
        public void Start()
        {
            if (_starting)
            {
                LogReceived?.Invoke("Gateway 在启动中，无法执行...");
                return;
            }
            if(_stopping)
            {
                LogReceived?.Invoke("Gateway 在退出中，无法执行...");
                return;
            }
            
            if (_gatewayReady)
            {
                _ = Task.Run(async () => await RestartAsync());
                return;
            }
            LastError = string.Empty;
            // The flags are set before the task is queued, so a second Start made right away sees
            // _starting and is rejected.
            _gatewayReady = false;
            _stopping = false;
            _starting = true;
            StatusChanged?.Invoke(GatewayStatus.Starting);

            _ = Task.Run(async () =>
            {
                try
                {
                    LogReceived?.Invoke("[START] 启动 Gateway 进程...");

                    var workdir = OpenClawDaemonState.Instance.WorkDir;
                    ProcessStartInfo psi;
                    if (IsDaemonInstalled())
                    {
                        var cmd = OpenClawDaemonState.Instance.CmdRunPath;
                        // Throwing here lands in the catch below, which reports StartError.
                        if(string.IsNullOrEmpty(cmd) || string.IsNullOrEmpty(workdir))
                        {
                            throw new Exception("[START]配置错误,无法启动，需要重装或修改配置文件");
                        }

                        psi = new ProcessStartInfo
                        {
                            FileName = cmd,
                            Arguments = $"/c \"start {spawnTag}\"",
                            WorkingDirectory = workdir,
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            WindowStyle = ProcessWindowStyle.Hidden,
                        };
                    }
                    else
                    {
                        // The --port argument reads OpenClawDaemonState.Instance.Port, while
                        // OPENCLAW_GATEWAY_PORT reads CurrentStatus.Gateway.Port.
                        var environment = new Dictionary<string, string>();
                        var status = OpenClawDaemonState.Instance.CurrentStatus;

                        // Removes a trailing separator, for example "C:\Temp\" becomes "C:\Temp".
                        var tmpDir = Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar);

                        var version = await GetOpenClawVersionAsync();


                        psi = new ProcessStartInfo
                        {
                            FileName = ProcessRunner.FetchedNodePath + "\\node.exe",
                            Arguments = $"\"{ProcessRunner.FetchedNpmPath}\\node_modules\\openclaw\\dist\\index.js\" gateway --port {OpenClawDaemonState.Instance.Port}",
                            WorkingDirectory = workdir,
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            WindowStyle = ProcessWindowStyle.Hidden,
                        };
                        
                        environment["TMPDIR"] = tmpDir;
                        environment["OPENCLAW_GATEWAY_PORT"] = status.Gateway.Port.ToString();
                        environment["OPENCLAW_SYSTEMD_UNIT"] = "openclaw-gateway.service";
                        environment["OPENCLAW_WINDOWS_TASK_NAME"] = OpenClawDaemonState.Instance.CurrentStatus.Service.Label;
                        environment["OPENCLAW_SERVICE_MARKER"] = "openclaw";
                        environment["OPENCLAW_SERVICE_KIND"] = "gateway";
                        environment["OPENCLAW_SERVICE_VERSION"] = version;
                        

                        // ProcessStartInfo.Environment starts as a copy of this process's
                        // environment, so these entries add to it or override it for the child
                        // only.
                        foreach (var kv in environment)
                        {
                            psi.Environment[kv.Key] = kv.Value;
                        }
                    }

                    // EnableRaisingEvents is required for Exited to fire. The handler runs on
                    // another thread, concurrently with the polling loop below.
                    _gatewayProcess = new Process { StartInfo = psi, EnableRaisingEvents = true };
                    _gatewayProcess.Exited += (_, _) =>
                    {
                        _starting = false;
                        if (_stopping) return;
                        
                        if (!_gatewayReady)
                        {
                            LastError = $"Gateway 进程意外退出（退出码 {_gatewayProcess?.ExitCode}）";
                            LogReceived?.Invoke("[START] " + LastError);
                            StatusChanged?.Invoke(GatewayStatus.StartError);
                        }
                        else
                        {
                            LogReceived?.Invoke("[START] Gateway 进程已退出");
                            StatusChanged?.Invoke(GatewayStatus.Stopped);
                        }
                    };

                    // A missing executable or bad path throws here and is reported as StartError
                    // by the catch.
                    _gatewayProcess.Start();
                    LogReceived?.Invoke("[START] 进程已创建，读取输出...");


                    // When the port refuses at once, each round costs about 2 s of delay, so about
                    // 30 probes fit in the window. A probe that hangs adds up to 2 s more. The
                    // loop also ends early when a stop begins or the process has exited.
                    var startTime = DateTime.UtcNow;
                    var timeout = TimeSpan.FromSeconds(60);
                    bool ready = false;
                    while (!_stopping && !_gatewayReady && (DateTime.UtcNow - startTime) < timeout)
                    {
                        if (_gatewayProcess == null || _gatewayProcess.HasExited) break;

                        if (await IsRunningAsync())
                        {
                            ready = true;
                            break;
                        }

                        await Task.Delay(2000);
                    }

                    if (ready)
                    {
                        _gatewayReady = true;
                        _starting = false;
                        LogReceived?.Invoke("[START] Gateway 就绪! ");
                        StatusChanged?.Invoke(GatewayStatus.Running);
                    }
                    else if (!_stopping)
                    {
                        // Separates a timeout with the process still alive from a process that
                        // exited. In the exit case the StartError status comes from the Exited
                        // handler, so this branch only adds the log tail to LastError.
                        _starting = false;
                        if (_gatewayProcess != null && !_gatewayProcess.HasExited)
                        {
                            LastError = "等待 Gateway 响应超时（60 秒）";
                            LogReceived?.Invoke("[START] " + LastError);
                            StatusChanged?.Invoke(GatewayStatus.StartError);
                        }
                        else if (_gatewayProcess?.HasExited == true)
                        {
                            LogReceived?.Invoke("[START] 进程已退出，未就绪");
                            var log = TryReadOpenClawLog();
                            if (!string.IsNullOrEmpty(log))
                            {
                                LastError += "\n--- openclaw 日志末尾 ---\n" + log;
                            }
                            LogReceived?.Invoke("[START] " + LastError);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catches configuration errors, version lookup failures and Process.Start
                    // failures alike.
                    _starting = false;
                    LastError = "启动失败: " + ex.Message;
                    LogReceived?.Invoke("[START] 异常: " + ex.Message);
                    StatusChanged?.Invoke(GatewayStatus.StartError);
                }
            });
        }

        /// <summary>
        /// _stopping is set first so the Exited handler stays silent and the polling loop ends.
        /// Kill throws when no process was started or it has already exited, and the empty catch
        /// absorbs that.
        /// </summary>
        public async Task StopAsync()
        {
            _stopping = true;
            _starting = false;
            _gatewayReady = false;
            LogReceived?.Invoke("[STOP] 开始停止 Gateway...");    

            try
            {
                _gatewayProcess?.Kill(true);  // 杀死整个进程树
                // Waits, with _stopping still set, for the exit and its Exited handler.
                _gatewayProcess?.WaitForExit();
            }
            catch { }
            _gatewayProcess?.Dispose();
            _gatewayProcess = null;
            // Runs the WMI sweep on the thread pool because the query blocks. This catches tagged
            // processes that are not in the tracked tree.
            await Task.Run(KillOpenClawProcesses);
            // Cleared only after the sweep, so Start calls made during the whole stop are
            // rejected.
            _stopping = false;
            LogReceived?.Invoke("[STOP] 已杀死进程树");

            StatusChanged?.Invoke(GatewayStatus.Stopped);
            LogReceived?.Invoke("[STOP] 状态已切换为 Stopped");
        }

        /// <summary>
        /// Kills, each with its tree, the processes whose command line holds spawnTag or
        /// openclawTag. Never throws: failures, WMI being unavailable included, are logged.
        /// </summary>
        private void KillOpenClawProcesses()
        {
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT ProcessId, CommandLine FROM Win32_Process");
                foreach (ManagementObject mo in searcher.Get())
                {
                    // Each ManagementObject is disposed after its use.
                    using (mo)
                    {
                        var commandLine = mo["CommandLine"] as string;
                        if (commandLine == null || !(commandLine.Contains(spawnTag) || commandLine.Contains(openclawTag)))
                        {
                            continue;
                        }
                        // A matched process may already be gone, for example when an earlier
                        // match's tree kill removed it. That failure is logged and the loop moves
                        // on.
                        var pid = Convert.ToInt32(mo["ProcessId"]);
                        try
                        {
                            using var process = Process.GetProcessById(pid);
                            process.Kill(true);
                            LogReceived?.Invoke($"[STOP] 已结束进程 {pid}");
                        }
                        catch (Exception ex)
                        {
                            LogReceived?.Invoke($"[STOP] 结束进程 {pid} 失败: {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogReceived?.Invoke("[STOP] 查找 openclaw 进程失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Completes once Start has been queued, not when the gateway is ready; the outcome arrives
        /// through StatusChanged.
        /// </summary>
        public async Task RestartAsync()
        {
            LogReceived?.Invoke("[RESTART] 开始重启...");
            await StopAsync();
            LogReceived?.Invoke("[RESTART] 等待 2 秒...");
            await Task.Delay(2000);
            LogReceived?.Invoke("[RESTART] 重新启动 Gateway...");
            Start();
        }

        /// <summary>
        /// Returns true only if a TCP connection to the configured host and port completes within 2
        /// s. A refused connection throws and yields false, and on timeout the pending connect is
        /// abandoned when tcp is disposed. Any listener on that port counts as running.
        /// </summary>
        public async Task<bool> IsRunningAsync()
        {
            try
            {
                // 直接 TCP 检测端口
                using var tcp = new TcpClient();
                var connectTask = tcp.ConnectAsync(OpenClawDaemonState.Instance.Host,OpenClawDaemonState.Instance.Port);
                var timeoutTask = Task.Delay(2000);
                if (await Task.WhenAny(connectTask, timeoutTask) == connectTask)
                {
                    await connectTask;   // 抛出异常如果失败
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The flags are checked before the probe, so Starting is reported during a start even
        /// while the port is open, and Stopped during a stop. This method never returns StartError.
        /// </summary>
        public async Task<GatewayStatus> GetStatusAsync()
        {
            if (_starting) return GatewayStatus.Starting;
            if (_stopping) return GatewayStatus.Stopped;
            var running = await IsRunningAsync();
            return running ? GatewayStatus.Running : GatewayStatus.Stopped;
        }
    }
}
