/*
 * Loads the full openclaw configuration when the window is shown, fills the model pickers from the
 * available models and fills the channel fields from the two channel entries. Saving writes the
 * model selection, then the FeishuChannel entry, then the DingTalkChannel entry. It collects
 * failure messages instead of stopping at the first one. ProviderManagerWindow reports through its
 * static IsChanged and LastModifiedProviderName, which are read after its dialog closes. The
 * DingTalk plugin must be present before its channel is saved, and the gateway token is synced
 * only after that save succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace OpenClawInstaller
{
    /// <summary>
    /// Primary and fallback models, the custom providers (through ProviderManagerWindow) and the
    /// Feishu and DingTalk channels.
    /// </summary>
    public partial class OpenClawConfigWindow : Window
    {
        /// <summary>
        /// Channel names are used both to find the entries when loading and as the Name of the
        /// entries saved.
        /// </summary>
        private const string FeishuChannel = "feishu";
        private const string DingTalkChannel = "dingtalk-connector";
        private readonly OpenClawConfigService _configService = OpenClawConfigService.Instance;

        public OpenClawConfigWindow()
        {
            InitializeComponent();
            // Loading waits for Loaded so the controls exist; LoadConfigAsync catches its own
            // exceptions, so this async lambda raises none.
            Loaded += async (_, _) =>
            {
                await LoadConfigAsync();
            };
        }

        private async Task LoadConfigAsync()
        {
            try
            {
                LoadingProgress.Visibility = Visibility.Visible;
                // Yields once to the dispatcher so the progress indicator is shown before the read
                // begins.
                await Task.Delay(1);

                var config = await _configService.ReadFullConfigAsync();
                await LoadModelsAsync(config.Model.PrimaryModel, config.Model.FallbackModels);

                // A channel missing from the config becomes a default entry: the box is unchecked
                // and the fields are empty.
                var feishu = config.Channels.FirstOrDefault(c => c.Name == FeishuChannel) ?? new ChannelConfig();
                ChkFeishuEnabled.IsChecked = feishu.Enabled;
                TxtFeishuAppId.Text = feishu.Properties.GetValueOrDefault("appId", "");
                PwdFeishuAppSecret.Password = feishu.Properties.GetValueOrDefault("appSecret", "");

                var dingTalk = config.Channels.FirstOrDefault(c => c.Name == DingTalkChannel) ?? new ChannelConfig();
                ChkDingTalkEnabled.IsChecked = dingTalk.Enabled;
                TxtDingTalkClientId.Text = dingTalk.Properties.GetValueOrDefault("clientId", "");
                PwdDingTalkClientSecret.Password = dingTalk.Properties.GetValueOrDefault("clientSecret", "");
            }
            catch (Exception ex)
            {
                // Fields filled before the failure keep their values; the rest stay as they were.
                ShowStatus($"加载配置失败：{ex.Message}", "ErrorBrush");
            }
            finally
            {
                LoadingProgress.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Lists the available models and selects the given ones among them.
        /// </summary>
        private async Task LoadModelsAsync(string primaryModel, List<string> fallbackModels)
        {
            // Both lists are cleared first, so a reload after provider changes does not duplicate
            // keys; only models with Available set are offered.
            var models = await _configService.ListAvailableModelsAsync();
            CboPrimaryModel.Items.Clear();
            LstFallbackModels.Items.Clear();
            foreach (var model in models.Where(m => m.Available))
            {
                CboPrimaryModel.Items.Add(model.Key);
                LstFallbackModels.Items.Add(model.Key);
            }
            CboPrimaryModel.SelectedItem = primaryModel;
            // Saved fallbacks that are no longer listed are skipped, so a fallback whose provider
            // was deleted is dropped at the next save.
            foreach (var fallback in fallbackModels.Where(LstFallbackModels.Items.Contains))
            {
                LstFallbackModels.SelectedItems.Add(fallback);
            }
        }

        private async void BtnManageProviders_Click(object sender, RoutedEventArgs e)
        {
            var win = new ProviderManagerWindow { Owner = this };
            win.ShowDialog();
            // Nothing is reloaded when the dialog changed nothing.
            if (!ProviderManagerWindow.IsChanged)
            {
                return;
            }

            try
            {
                LoadingProgress.Visibility = Visibility.Visible;
                // Unsaved selections are taken before LoadModelsAsync clears the lists, so they
                // survive the reload.
                var primaryModel = CboPrimaryModel.SelectedItem as string ?? "";
                var fallbackModels = LstFallbackModels.SelectedItems.Cast<string>().ToList();
                // A provider that was just saved supplies the primary model when none is chosen.
                if (primaryModel == "" && !string.IsNullOrEmpty(ProviderManagerWindow.LastModifiedProviderName))
                {
                    var config = await _configService.ReadFullConfigAsync();
                    var provider = config.Providers.FirstOrDefault(p => p.Name == ProviderManagerWindow.LastModifiedProviderName);
                    var model = provider?.Models.FirstOrDefault();
                    if (model != null)
                    {
                        // The key is provider/model, with Id preferred over Name; provider
                        // testprov with first model Id test-chat gives testprov/test-chat.
                        primaryModel = $"{provider!.Name}/{(string.IsNullOrEmpty(model.Id) ? model.Name : model.Id)}";
                    }
                }
                await LoadModelsAsync(primaryModel, fallbackModels);
            }
            catch (Exception ex)
            {
                ShowStatus($"加载模型失败：{ex.Message}", "ErrorBrush");
            }
            finally
            {
                LoadingProgress.Visibility = Visibility.Collapsed;
            }
        }

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Stays disabled for the whole save, so a second click can't start a parallel save; it
            // is enabled again only on failure.
            BtnSave.IsEnabled = false;
            ShowStatus("保存中...", "TextSecondaryBrush");
            var failures = new List<string>();
            try
            {
                // Each Save call returns a list of failure messages, and an empty list means
                // success.
                failures.AddRange(await _configService.SaveModelConfigAsync(new ModelConfig
                {
                    PrimaryModel = CboPrimaryModel.SelectedItem as string ?? "",
                    FallbackModels = LstFallbackModels.SelectedItems.Cast<string>().ToList()
                }));

                // This channel is saved even when disabled; CreateChannel drops its empty fields.
                failures.AddRange(await _configService.SaveChannelAsync(CreateChannel(FeishuChannel,
                    ChkFeishuEnabled.IsChecked == true,
                    ("appId", TxtFeishuAppId.Text), ("appSecret", PwdFeishuAppSecret.Password))));

                var dingTalk = CreateChannel(DingTalkChannel, ChkDingTalkEnabled.IsChecked == true,
                    ("clientId", TxtDingTalkClientId.Text), ("clientSecret", PwdDingTalkClientSecret.Password));
                // The plugin check runs even for a disabled channel, because the channel is saved
                // only while the plugin is installed.
                var pluginInstalled = await _configService.IsDingTalkPluginInstalledAsync();
                if (dingTalk.Enabled && !pluginInstalled)
                {
                    // The plugin is installed only when the channel is being enabled; progress
                    // lines go through Dispatcher.Invoke so the callback may run off the UI
                    // thread.
                    pluginInstalled = await _configService.InstallDingTalkPluginAsync(
                        line => Dispatcher.Invoke(() => ShowStatus(line, "TextSecondaryBrush")));
                    if (!pluginInstalled)
                    {
                        failures.Add("钉钉插件安装失败");
                    }
                }
                // openclaw knows the channel id only while the plugin is installed.
                if (pluginInstalled)
                {
                    // With no plugin and the channel disabled, this save is skipped and that is
                    // not counted as a failure.
                    var dingTalkFailures = await _configService.SaveChannelAsync(dingTalk);
                    failures.AddRange(dingTalkFailures);
                    if (dingTalk.Enabled && dingTalkFailures.Count == 0)
                    {
                        // Copies the gateway auth token into the channel's gatewayToken, as
                        // ConfigServiceTests shows.
                        await _configService.SyncGatewayTokenToDingtalkAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception counts as one more failure, so the status is shown and the button
                // is enabled again below.
                failures.Add(ex.Message);
            }

            if (failures.Count == 0)
            {
                // Closes the dialog with a true result only when every step succeeded.
                DialogResult = true;
                return;
            }
            // The service's LastError is appended after the joined failures to give details.
            ShowStatus($"保存失败: {string.Join(", ", failures)} {_configService.LastError}", "ErrorBrush");
            BtnSave.IsEnabled = true;
        }

        /// <summary>
        /// Empty fields are left out, so that a channel that is not filled in gets no empty keys.
        /// </summary>
        private static ChannelConfig CreateChannel(string name, bool enabled, params (string key, string value)[] properties)
        {
            var channel = new ChannelConfig { Name = name, Enabled = enabled };
            // Whitespace-only values are dropped too, and the rest are trimmed: (" id ", "  ")
            // gives only appId = "id".
            foreach (var (key, value) in properties.Where(p => !string.IsNullOrWhiteSpace(p.value)))
            {
                channel.Properties[key] = value.Trim();
            }
            return channel;
        }

        private void ShowStatus(string text, string brushKey)
        {
            // brushKey must name a SolidColorBrush resource; FindResource throws when the key is
            // missing.
            TxtSaveStatus.Foreground = (SolidColorBrush)FindResource(brushKey);
            TxtSaveStatus.Text = text;
        }
    }
}
