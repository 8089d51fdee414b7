/*
 * Main installer window: it checks the state of Node.js, OpenClaw, the model and the gateway,
 * shows each as a colored status line, and enables only the buttons that state allows. Most
 * actions enter busy mode, which disables every button, then run their work. They then re-run
 * CheckStatus and leave busy mode so UpdateButtonsByState recomputes the buttons. Start and
 * restart instead finish when the gateway raises Running or StartError while _isStarting is set.
 * Log and UpdateProgress may be called from any thread and hand their work to the dispatcher.
 */
using OpenClawInstaller.Installer;
using OpenClawInstaller.Statu;
using OpenClawInstaller.Utils;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace OpenClawInstaller.Views;

/// <summary>
/// Progress update shared with the installers: Percentage -1 means indeterminate, 1 to 100 sets the
/// bar value, and anything above 100 hides the bar.
/// </summary>
public class ProgressInfo
{
    public int Percentage { get; set; }
    public string Message { get; set; }

    public ProgressInfo(int percentage, string message)
    {
        Percentage = percentage;
        Message = message;
    }
}

public partial class MainWindow : Window
{
    /// <summary>
    /// State flags written only by CheckStatus and read by UpdateButtonsByState.
    /// </summary>
    private bool _nodeInstalled = false;
    private bool _clawInstalled = false;
    private bool _daemonRunning = false;
    private bool _modelConfigured = false;

    private System.Windows.Media.Animation.Storyboard? _spinnerStoryboard;
    /// <summary>
    /// True from a start or restart request until the first Running or StartError status; status
    /// events that arrive at other times are ignored.
    /// </summary>
    private bool _isStarting = false;

    public MainWindow()
    {
        InitializeComponent();

        Loaded += async (s, e) => {
            _spinnerStoryboard = (System.Windows.Media.Animation.Storyboard)this.FindResource("SpinnerStoryboard");
            
            GatewayService.Instance.StatusChanged += OnStartGatewayStatusChanged;
            GatewayService.Instance.LogReceived += OnGatewayLogReceived;

            SetBusy(true, "正在检测状态...");
            await CheckStatus();
            SetBusy(false);
        };

        // Unsubscribing on Closed stops the shared service instance from calling into a closed
        // window.
        Closed += (s, e) => {
            GatewayService.Instance.StatusChanged -= OnStartGatewayStatusChanged;
            GatewayService.Instance.LogReceived -= OnGatewayLogReceived;
        };
    }

    private async void OnStartGatewayStatusChanged(GatewayStatus status)
    {
        if (_isStarting && (status == GatewayStatus.StartError || status == GatewayStatus.Running))
        {
            // Queued on the dispatcher because CheckStatus and SetBusy touch controls. The window
            // closes itself once the refreshed state shows the daemon running; a StartError leaves
            // it open with the buttons recomputed.
            await Dispatcher.InvokeAsync(async () =>
            {
                _isStarting = false;
                await CheckStatus();
                SetBusy(false);
                if (_daemonRunning)
                {
                    Close();
                }
            });
        }
    }

    private void OnGatewayLogReceived(string log)
    {
        Dispatcher.Invoke(() => Log(log));
    }

    async Task CheckStatus()
    {
        try
        {
            // The flags are reset first, so if a later step throws, any flag not yet set stays
            // false.
            _nodeInstalled = _clawInstalled = _modelConfigured = _daemonRunning = false;
            await OpenClawDaemonState.Instance.RefreshAsync(Log);

            // The checks cascade: a running daemon means everything is ready; a known but stopped
            // status means Node.js and OpenClaw are installed, so only the model is queried;
            // otherwise only Node.js is checked.
            if (OpenClawDaemonState.Instance.IsRunning)
            {
                _daemonRunning = _modelConfigured = _clawInstalled = _nodeInstalled = true;
            }
            else if (OpenClawDaemonState.Instance.CurrentStatus != null)
            {
                _clawInstalled = true;
                _nodeInstalled = true;
                _modelConfigured = await OpenClawConfigService.Instance.IsCurrentModelAvailableAsync();
            }
            else
            {
                _nodeInstalled = await NodeInstaller.Exists(Log);
            }

            DaemonStatus.Text = "龙虾服务：" + (_daemonRunning ? "✅ 运行中" : "❌ " + OpenClawDaemonState.Instance.StatusDisplay);
            DaemonStatus.Foreground = _daemonRunning ? Brushes.Green : Brushes.Red;
            DaemonStatusEllipse.Fill = _daemonRunning ? Brushes.Green : Brushes.Red;

            ModelStatus.Text = _modelConfigured ? "龙虾模型：✅ 已配置" : "龙虾模型: ❌ 待配置";
            ModelStatus.Foreground = _modelConfigured ? Brushes.Green : Brushes.Red;
            ModelStatusEllipse.Fill = _modelConfigured ? Brushes.Green : Brushes.Red;

            NodeStatus.Text = _nodeInstalled ? "Node.js：✅ 已安装" : "Node.js: ❌ 待安装";
            NodeStatus.Foreground = _nodeInstalled ? Brushes.Green : Brushes.Red;
            NodeStatusEllipse.Fill = _nodeInstalled ? Brushes.Green : Brushes.Red;

            ClawStatus.Text = _clawInstalled ? "龙虾： ✅ 已安装" : "龙虾: ❌ 待安装";
            ClawStatus.Foreground = _clawInstalled ? Brushes.Green : Brushes.Red;
            ClawStatusEllipse.Fill = _clawInstalled ? Brushes.Green : Brushes.Red;
        }
        catch (Exception ex)
        {
            Log("服务: ⚠️ 检查失败");
            Log("检查状态时发生异常: " + ex.Message);
        }
    }

    /// <summary>
    /// Example: OpenClaw installed with a model but stopped enables Config and Start, and disables
    /// Install, Stop and Restart.
    /// </summary>
    void UpdateButtonsByState()
    {
        InstallBtn.IsEnabled = !_clawInstalled;
        ConfigBtn.IsEnabled = _clawInstalled;
        BtnStart.IsEnabled = _clawInstalled && _modelConfigured && !_daemonRunning;
        BtnStop.IsEnabled = _daemonRunning;
        BtnRestart.IsEnabled = _daemonRunning;
    }

    /// <summary>
    /// Used only when entering busy mode, to disable everything; UpdateButtonsByState restores the
    /// values that match the state.
    /// </summary>
    private void SetButtonsEnabled(bool enabled)
    {
        InstallBtn.IsEnabled = enabled;
        ConfigBtn.IsEnabled = enabled;
        BtnStart.IsEnabled = enabled;
        BtnStop.IsEnabled = enabled;
        BtnRestart.IsEnabled = enabled;
    }

    /// <summary>
    /// Leaving busy mode always recomputes the buttons from the flags, so callers first refresh the
    /// flags with CheckStatus when the state may have changed.
    /// </summary>
    private void SetBusy(bool busy, string statusMessage = null)
    {
        if (busy)
        {
            SpinnerContainer.Visibility = Visibility.Visible;
            StatusMessageText.Visibility = Visibility.Visible;
            StatusMessageText.Text = statusMessage ?? "正在处理...";
            _spinnerStoryboard?.Begin();
            SetButtonsEnabled(false);
        }
        else
        {
            _spinnerStoryboard?.Stop();
            SpinnerContainer.Visibility = Visibility.Collapsed;
            StatusMessageText.Visibility = Visibility.Collapsed;
            StatusMessageText.Text = "";
            UpdateButtonsByState();
        }
    }

    private async void UninstallBtn_Click(object sender, RoutedEventArgs e)
    {
        var win = new UninstallWindow(GatewayService.Instance);
        win.Owner = this;
        var result = win.ShowDialog();
        // The status is re-read only when the uninstall dialog returns true.
        if (result == true)
        {
            SetBusy(true, "正在检测...");
            await CheckStatus();
            SetBusy(false);
        }
    }

    private async void ConfigBtn_Click(object sender, RoutedEventArgs e)
    {
        OpenConfigAndCheck();
    }

    async void OpenConfigAndCheck()
    {
        var win = new OpenClawConfigWindow();
        win.Owner = this;
        var result = win.ShowDialog();
        if (result == true)
        {
            SetBusy(true, "正在检测...");
            await CheckStatus();
            SetBusy(false);
        }
    }

    private async void InstallBtn_Click(object sender, RoutedEventArgs e)
    {
        SetBusy(true, "正在安装...");
        ProgressBar.Visibility = Visibility.Visible;
        ProgressBar.Value = 0;
        ProgressText.Text = "准备下载...";
        try
        {
            // Progress<T> posts reports to the UI context it was created on, and UpdateProgress
            // also checks the thread itself.
            var progress = new Progress<ProgressInfo>(p =>
            {
                UpdateProgress(p);
            });
            var installerManager = new Installer.InstallerManager();
            await installerManager.InstallAll(Log, progress);

            Log("安装完成");
            await CheckStatus();
            // A fresh install without a usable model opens the configuration dialog directly. Busy
            // mode is cleared first because that method sets its own, and the finally block still
            // runs after this return.
            if (_nodeInstalled && _clawInstalled && !_modelConfigured)
            {
                SetBusy(false);
                OpenConfigAndCheck();
                return;
            }
            SetBusy(false);
        }
        catch (Exception ex)
        {
            SetBusy(false);
            Log("ERROR: " + ex.Message);
        }
        finally
        {
            // 隐藏进度条
            ProgressBar.Visibility = Visibility.Collapsed;
            ProgressText.Text = "就绪";
        }
    }

    /// <summary>
    /// Busy is cleared here only when Start throws; otherwise OnStartGatewayStatusChanged clears it
    /// when Running or StartError arrives.
    /// </summary>
    private void StartBtn_Click(object sender, RoutedEventArgs e)
    {
        SetBusy(true, "正在启动...");
        // Set before Start so that a status event raised while Start is running is not ignored.
        _isStarting = true;
        try
        {
            GatewayService.Instance.Start();
            Log("启动命令已发送，正在启动服务...");
        }
        catch(Exception ex)
        {
            Log("ERROR: " + ex.Message);
            _isStarting = false;
            SetBusy(false);
        }
    }

    private async void BtnRestart_Click(object sender, RoutedEventArgs e)
    {
        SetBusy(true, "正在重启...");
        // As with Start, busy stays on until a Running or StartError status event clears it, or the
        // restart throws.
        _isStarting = true;
        try
        {
            Log("正在重启服务...");
            await GatewayService.Instance.RestartAsync();
            Log("服务已重启");
        }
        catch(Exception ex)
        {
            Log("ERROR: " + ex.Message);
            _isStarting = false;
            // Refreshes the flags before leaving busy mode, so the buttons match the gateway's
            // actual state after the failed restart.
            await CheckStatus();
            SetBusy(false);
        }
    }

    private async void StopBtn_Click(object sender, RoutedEventArgs e)
    {
        SetBusy(true, "正在停止...");
        try
        {
            Log("正在停止服务...");
            await GatewayService.Instance.StopAsync();
            Log("服务已停止");
            await CheckStatus();
        }
        catch (Exception ex)
        {
            // CheckStatus is skipped on this path, so the buttons are recomputed from the flags of
            // the previous check.
            Log("ERROR: " + ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }
    private void UpdateProgress(ProgressInfo info)
    {
        // 主线程
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => UpdateProgress(info));
            return;
        }

        // Example: Install reports -1 while msiexec runs, giving an indeterminate bar;
        // InstallAll's final 101 hides the bar.
        if (info.Percentage == -1)
        {
            ProgressBar.IsIndeterminate = true;
        }else
        {
            ProgressBar.IsIndeterminate = false;
        }

        // 超过100时隐藏进度条
        if (info.Percentage > 100)
        {
            ProgressBar.Visibility = Visibility.Hidden;
        }else
        {
            ProgressBar.Visibility = Visibility.Visible;
        }

        ProgressText.Text = info.Message;
        
        // Zero and negative values leave the bar's previous value in place.
        if (info.Percentage > 0 && info.Percentage <= 100)
        {
            ProgressBar.Value = info.Percentage;
            ProgressBar.Visibility = Visibility.Visible;
        } 


        // Matches the exact success report from NodeInstaller.Install so the status lines refresh
        // before OpenClaw is installed; the recheck is queued, not awaited.
        if(info.Percentage == 100 && info.Message == "Node安装成功！")
        {
            Dispatcher.InvokeAsync(async () => { await CheckStatus(); });
        }
    }

    /// <summary>
    /// Appends a line and scrolls to the end; a call from another thread waits on Dispatcher.Invoke
    /// until the UI thread has done this.
    /// </summary>
    private void Log(string msg)
    {
        // 主线程
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() =>
            {
                LogBox.AppendText(msg + Environment.NewLine);
                LogBox.ScrollToEnd();
            });
            return;
        }

        LogBox.AppendText(msg + Environment.NewLine);
        LogBox.ScrollToEnd();
    }
}
