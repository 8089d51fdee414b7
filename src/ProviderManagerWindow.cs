/*
 * Lets the user view, add, edit and delete custom model providers, and writes each change through
 * the shared config service. Providers are read once after the window loads, kept in a local list,
 * and shown as rows with edit and delete buttons. Edit fills the form, and a save or delete
 * updates the service and the local list, then raises ProvidersUpdated and sets the static change
 * flags. Model rows are built in code, and their inputs are found again by their Tag strings when
 * the form is validated. A dirty flag drives the save button, and a saving flag blocks closing
 * while a save is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Diagnostics;

namespace OpenClawInstaller
{
    public partial class ProviderManagerWindow : Window
    {
        private readonly OpenClawConfigService _configService = OpenClawConfigService.Instance;
        /// <summary>
        /// Local copy of the providers read from the service; the delete, save and duplicate-name
        /// logic look up entries in it by Name.
        /// </summary>
        private List<ProviderConfig> _customProviders = new List<ProviderConfig>();
        /// <summary>
        /// Null while the form describes a new provider; otherwise the name the provider had when
        /// it was loaded, so a save can detect a rename.
        /// </summary>
        private string? _editingProviderName = null;
        /// <summary>
        /// Decides which API key control holds the value: the plain text box when true, the
        /// password box when false.
        /// </summary>
        private bool _apiKeyVisible = false;
        /// <summary>
        /// True only while a save awaits the service; the Closing handler cancels closing while it
        /// is set.
        /// </summary>
        private bool _isSaving = false;
        /// <summary>
        /// Static, so it is shared by every instance and outlives the window; each constructor
        /// resets it, and a successful delete or save sets it.
        /// </summary>
        public static bool IsChanged = false;
        /// <summary>
        /// Static; set to the saved provider's name on each successful save.
        /// </summary>
        public static string? LastModifiedProviderName { get; set; }
        /// <summary>
        /// Enables the save button; set by any field edit and cleared when a provider is loaded or
        /// the form is reset.
        /// </summary>
        private bool _isDirty = false;
        /// <summary>
        /// While true, field change events do not mark the form dirty; only the API key toggle sets
        /// it.
        /// </summary>
        private bool _ignoreNextChange = false;
        /// <summary>
        /// Raised after a successful delete or save so listeners can refresh.
        /// </summary>
        public event EventHandler? ProvidersUpdated;

        /// <summary>
        /// Top-level fields mark the form dirty here; the fields of each model row subscribe when
        /// AddProviderModelRow builds them.
        /// </summary>
        public ProviderManagerWindow()
        {
            InitializeComponent();
            IsChanged = false;

            // 监听输入变更，标记为已修改
            TxtProviderName.TextChanged += (s, e) => MarkDirty();
            TxtProviderBaseUrl.TextChanged += (s, e) => MarkDirty();
            PwdProviderApiKey.PasswordChanged += (s, e) => MarkDirty();
            TxtProviderApiKeyVisible.TextChanged += (s, e) => MarkDirty();
            CboProviderApi.SelectionChanged += (s, e) => MarkDirty();
            // Adds one default model row to the empty form and shows the API key in plain text for
            // a new provider.
            InitProviderForm(true);
            // Providers are read only after the window has loaded, so the progress indicator
            // exists and can be shown during the read.
            Loaded += async (_, _) =>
            {
                await LoadProvidersAsync();
            };
            Closing += ProviderManagerWindow_Closing;
        }
        /// <summary>
        /// A save in progress cancels the close and shows a notice; a successful save clears
        /// _isSaving before calling Close, so that close goes through.
        /// </summary>
        private void ProviderManagerWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_isSaving)
            {
                e.Cancel = true;
                MessageBox.Show(
                    "正在保存配置，请稍后...",
                    "操作进行中",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        // ====== 变更跟踪 ======

        private void MarkDirty()
        {
            // The API key toggle copies the key between its two controls, which raises change
            // events; this guard stops that toggle from counting as an edit.
            if (_ignoreNextChange)
            {
                return;
            }
            _isDirty = true;
            UpdateSaveButtonState();
        }

        /// <summary>
        /// The button is enabled only while the form is dirty, and its label depends on whether a
        /// new provider or an existing one is being edited.
        /// </summary>
        private void UpdateSaveButtonState()
        {
            BtnSaveProvider.IsEnabled = _isDirty;
            if (_editingProviderName == null)
            {
                BtnSaveProvider.Content = "保存新建";
            }
            else
            {
                BtnSaveProvider.Content = "保存修改";
            }
        }
        // ====== 自定义 Provider 管理 ======

        private async Task LoadProvidersAsync()
        {
            try
            {
                LoadingProgress.Visibility = Visibility.Visible;
                // Yields once before the read so the progress indicator's visibility change can
                // take effect first.
                await Task.Delay(1);

                var config = await _configService.ReadFullConfigAsync();
                // The window keeps the list object the service returned; later deletes and saves
                // modify it in place.
                _customProviders = config.Providers;
                RebuildCustomProviderList();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"加载自定义供应商失败：{ex.Message}", "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                LoadingProgress.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Rebuilds the whole provider list from _customProviders, one grid per provider with a
        /// name and model count, an edit button and a delete button.
        /// </summary>
        private void RebuildCustomProviderList()
        {
            CustomProviderList.Children.Clear();

            // An empty list leaves the panel cleared, and the style resources are never looked up.
            if (_customProviders.Count == 0)
            {
                return;
            }

            var primaryBrush = (SolidColorBrush)FindResource("TextPrimaryBrush");
            var secondaryButton = (Style)FindResource("SecondaryButton");
            var errorBrush = (SolidColorBrush)FindResource("ErrorBrush");

            foreach (var p in _customProviders)
            {
                var grid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var nameTxt = new TextBlock
                {
                    Text = $"{p.Name}（{p.Models.Count} 个模型）",
                    Foreground = primaryBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 13
                };
                Grid.SetColumn(nameTxt, 0);
                grid.Children.Add(nameTxt);

                // Each row's handlers capture this provider, so edit and delete act on the
                // provider of the row that was clicked.
                var providerRef = p;

                var btnEdit = new Button
                {
                    Content = "编辑",
                    Style = secondaryButton,
                    Padding = new Thickness(12, 4, 12, 4),
                    Margin = new Thickness(6, 0, 0, 0),
                    FontSize = 11
                };
                btnEdit.Click += (_, _) =>
                {
                    LoadProviderIntoForm(providerRef);
                };
                Grid.SetColumn(btnEdit, 1);
                grid.Children.Add(btnEdit);

                var btnDelete = new Button
                {
                    Content = "删除",
                    Style = secondaryButton,
                    Padding = new Thickness(12, 4, 12, 4),
                    Margin = new Thickness(4, 0, 0, 0),
                    FontSize = 11,
                    Foreground = errorBrush
                };
                // The handler is async void, so exceptions are caught here and shown in the status
                // text rather than left unobserved.
                btnDelete.Click += async (_, _) =>
                {
                    try
                    {
                        await DeleteCustomProviderAsync(providerRef.Name);
                    }
                    catch (Exception ex)
                    {
                        TxtSaveStatus.Foreground = errorBrush;
                        TxtSaveStatus.Text = $"删除失败: {ex.Message}";
                    }
                };
                Grid.SetColumn(btnDelete, 2);
                grid.Children.Add(btnDelete);

                CustomProviderList.Children.Add(grid);
            }
        }

        /// <summary>
        /// Asks the user to confirm; any answer other than Yes returns without touching the
        /// service.
        /// </summary>
        private async Task DeleteCustomProviderAsync(string providerName)
        {
            var result = MessageBox.Show($"确定要删除配置「{providerName}」吗？", "删除确认",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;

            try
            {
                var ok = await _configService.DeleteProviderAsync(providerName);
                if (ok)
                {
                    // The local list changes only after the service reports success, so a failed
                    // delete leaves the shown list as it was.
                    _customProviders.RemoveAll(p => p.Name == providerName);
                    // If the deleted provider was open in the form, the form is reset to a blank
                    // new provider so a later save cannot still refer to the deleted name.
                    if (_editingProviderName == providerName)
                    {
                        InitProviderForm(false);
                    }
                    RebuildCustomProviderList();
                    IsChanged = true;
                    ProvidersUpdated?.Invoke(this, EventArgs.Empty);
                    TxtSaveStatus.Text = "";
                }
                else
                {
                    TxtSaveStatus.Foreground = (SolidColorBrush)FindResource("ErrorBrush");
                    TxtSaveStatus.Text = $"删除 {providerName} 失败";
                }
            }
            catch (Exception ex)
            {
                TxtSaveStatus.Foreground = (SolidColorBrush)FindResource("ErrorBrush");
                TxtSaveStatus.Text = $"删除异常: {ex.Message}";
            }
        }

        /// <summary>
        /// Fills the form from a provider and switches it into edit mode under that provider's
        /// name.
        /// </summary>
        private void LoadProviderIntoForm(ProviderConfig p)
        {
            _editingProviderName = p.Name;
            TxtProviderName.Text = p.Name;
            TxtProviderBaseUrl.Text = p.BaseUrl;
            PwdProviderApiKey.Password = p.ApiKey;
            TxtProviderApiKeyVisible.Text = p.ApiKey;
            _apiKeyVisible = false;
            // With _apiKeyVisible false, this copies the text box into the password box and hides
            // the key; both already hold the same value.
            updateAPIKeyVisible();

            // The combo box items carry the API type in their Tag; if none matches, the previous
            // selection stays.
            foreach (ComboBoxItem item in CboProviderApi.Items)
            {
                if (item.Tag?.ToString() == p.Api)
                {
                    CboProviderApi.SelectedItem = item;
                    break;
                }
            }

            ProviderModelsList.Children.Clear();
            foreach (var m in p.Models)
            {
                AddProviderModelRow(m.Name, m.Id, m.ContextWindow, m.MaxTokens, m.Reasoning);
            }

            // Setting the fields above fired change events that marked the form dirty, so the flag
            // is cleared at the end; a freshly loaded provider is not dirty until edited.
            _isDirty = false;
            UpdateSaveButtonState();
        }

        /// <summary>
        /// With false it clears every field, leaves edit mode and rebuilds the model list with one
        /// default row; with true it only appends that default row and keeps the current fields.
        /// </summary>
        private void InitProviderForm(bool isclear)
        {
            if (!isclear)
            {
                _editingProviderName = null;
                TxtProviderName.Text = "";
                TxtProviderBaseUrl.Text = "";
                PwdProviderApiKey.Password = "";
                TxtProviderApiKeyVisible.Text = "";
                CboProviderApi.SelectedIndex = 0;
                ProviderModelsList.Children.Clear();
                AddProviderModelRow("chat", "deepseek-chat");
            }
            else
            {
                AddProviderModelRow("chat", "deepseek-chat");
            }

            // A new provider starts with the key visible; updateAPIKeyVisible copies the password
            // box into the text box.
            _apiKeyVisible = true;
            updateAPIKeyVisible();

            _isDirty = false;
            UpdateSaveButtonState();
        }
        // 添加模型行登记
        private void AddProviderModelRow(string name = "", string id = "",
            int? contextWindow = null, int? maxTokens = null, bool? reasoning = null)
        {
            // Builds one model row inside a StackPanel wrapper: labels, then name, ID and remove
            // button, then a toggle for a collapsible panel holding context window, max tokens and
            // reasoning.
            var labelStyle = (Style)FindResource("FieldLabel");
            var textBoxStyle = (Style)FindResource("DarkTextBox");

            var wrapper = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };

            // 行1: Name + ID + 删除按钮
            var row1 = new Grid();
            row1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row1.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var lblName = new TextBlock { Text = "别名（英文不带空格，例如:DeepSeek-chat）", Style = labelStyle, Margin = new Thickness(0, 0, 0, 4) };
            Grid.SetColumn(lblName, 0);
            row1.Children.Add(lblName);

            var lblId = new TextBlock { Text = "模型ID（DeepSeek API文档中的：deepseek-chat(比较快),deepseek-reasoner（比较完善））", Style = labelStyle, Margin = new Thickness(6, 0, 0, 4) };
            Grid.SetColumn(lblId, 1);
            row1.Children.Add(lblId);

            var row2 = new Grid();
            row2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row2.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The Tag strings name, id, contextWindow, maxTokens and reasoning are how
            // CollectModelFields recognises each input, so they must match the cases there.
            var txtName = new TextBox { Text = name, Style = textBoxStyle, Tag = "name" };
            txtName.TextChanged += (s, e) => MarkDirty();
            Grid.SetColumn(txtName, 0);
            row2.Children.Add(txtName);

            var txtId = new TextBox { Text = id, Style = textBoxStyle, Margin = new Thickness(6, 0, 0, 0), Tag = "id" };
            txtId.TextChanged += (s, e) => MarkDirty();
            Grid.SetColumn(txtId, 1);
            row2.Children.Add(txtId);

            var btnDel = new Button
            {
                Content = "✕",
                Style = (Style)FindResource("SecondaryButton"),
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(6, 0, 0, 0),
                FontSize = 12
            };
            btnDel.Click += (_, _) =>
            {
                // Removes the whole wrapper, so validation numbers the remaining rows by their new
                // positions.
                ProviderModelsList.Children.Remove(wrapper);
                MarkDirty();
            };
            Grid.SetColumn(btnDel, 2);
            row2.Children.Add(btnDel);

            // ===== 高级选项 =====
            var advancedPanel = new StackPanel { Visibility = Visibility.Collapsed };

            // 行3: Context Window + Max Tokens
            var row3 = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            row3.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row3.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var lblCtxWin = new TextBlock { Text = "Context Window", Style = labelStyle, Margin = new Thickness(0, 0, 0, 4) };
            Grid.SetColumn(lblCtxWin, 0);
            row3.Children.Add(lblCtxWin);

            var lblMtoken = new TextBlock { Text = "Max Tokens", Style = labelStyle, Margin = new Thickness(6, 0, 0, 4) };
            Grid.SetColumn(lblMtoken, 1);
            row3.Children.Add(lblMtoken);

            var row4 = new Grid();
            row4.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row4.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var txtCtxWin = new TextBox { Text = contextWindow?.ToString() ?? "", Style = textBoxStyle, Tag = "contextWindow" };
            Grid.SetColumn(txtCtxWin, 0);
            row4.Children.Add(txtCtxWin);
            txtCtxWin.TextChanged += (s, e) => MarkDirty();
            var txtMtoken = new TextBox { Text = maxTokens?.ToString() ?? "", Style = textBoxStyle, Margin = new Thickness(6, 0, 0, 0), Tag = "maxTokens" };
            Grid.SetColumn(txtMtoken, 1);
            row4.Children.Add(txtMtoken);
            txtMtoken.TextChanged += (s, e) => MarkDirty();

            // 行5: Reasoning 开关
            var lblReasoning = new TextBlock { Text = "思考模式（Reasoning）", Style = labelStyle, Margin = new Thickness(0, 8, 0, 4) };

            var reasoningComboBox = new ComboBox
            {
                Style = (Style)FindResource("DarkComboBoxReadOnly"),
                Tag = "reasoning"
            };
            reasoningComboBox.SelectionChanged += (s, e) => MarkDirty();

            // The second element of each pair becomes the item's Tag; CollectModelFields maps
            // "true" and "false" to a value and leaves the empty tag as null.
            var reasoningOptions = new[] { ("不设置（使用默认）", ""), ("开启", "true"), ("关闭", "false") };

            foreach (var (label, tag) in reasoningOptions)
            {
                var item = new ComboBoxItem
                {
                    Content = label,
                    Tag = tag,
                    Style = (Style)FindResource("DarkComboBoxItem")
                };
                reasoningComboBox.Items.Add(item);
            }
            // Maps the nullable flag to an item: null selects 0 (not set), true selects 1 and
            // false selects 2.
            reasoningComboBox.SelectedIndex = reasoning == null ? 0 : (reasoning.GetValueOrDefault() ? 1 : 2);

            advancedPanel.Children.Add(row3);
            advancedPanel.Children.Add(row4);
            advancedPanel.Children.Add(lblReasoning);
            advancedPanel.Children.Add(reasoningComboBox);

            // 如果已有数据，自动展开
            bool hasAdvanced = contextWindow != null || maxTokens != null || reasoning != null;
            // A row built with any advanced value opens its panel, so loaded values are not
            // hidden; for example, a model with only MaxTokens set to 4096 opens expanded.
            if (hasAdvanced)
            {
                advancedPanel.Visibility = Visibility.Visible;
            }

            // 展开/收起按钮
            var btnAdvanced = new Button
            {
                Content = hasAdvanced ? "▾ 收起高级选项" : "▸ 高级选项",
                Style = (Style)FindResource("SecondaryButton"),
                Padding = new Thickness(0),
                Margin = new Thickness(0, 4, 0, 0),
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Left,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent
            };
            btnAdvanced.Click += (_, _) =>
            {
                if (advancedPanel.Visibility == Visibility.Collapsed)
                {
                    advancedPanel.Visibility = Visibility.Visible;
                    btnAdvanced.Content = "▾ 收起高级选项";
                }
                else
                {
                    advancedPanel.Visibility = Visibility.Collapsed;
                    btnAdvanced.Content = "▸ 高级选项";
                }
            };

            // The wrapper is the StackPanel that ValidateProviderInput expects as each direct
            // child of ProviderModelsList.
            wrapper.Children.Add(row1);
            wrapper.Children.Add(row2);
            wrapper.Children.Add(btnAdvanced);
            wrapper.Children.Add(advancedPanel);
            ProviderModelsList.Children.Add(wrapper);
        }

        /// <summary>
        /// 从模型行容器中采集模型字段（递归遍历子元素）
        /// </summary>
        private static void CollectModelFields(Panel parent,
            ref string? mName, ref string? mId, ref int? mContextWindow,
            ref int? mMaxTokens, ref bool? mReasoning, List<string>? validationErrors = null)
        {
            // Walks the row depth-first through nested panels, so inputs in the collapsed advanced
            // panel are read as well; buttons and labels are skipped. If two inputs share a tag,
            // the later one wins.
            foreach (var child in parent.Children)
            {
                if (child is Panel childPanel)
                {
                    CollectModelFields(childPanel, ref mName, ref mId, ref mContextWindow,
                        ref mMaxTokens, ref mReasoning, validationErrors);
                }
                else if (child is TextBox tb)
                {
                    // Values are trimmed, so a name of "  chat " is stored as "chat".
                    var val = tb.Text?.Trim();
                    switch (tb.Tag?.ToString())
                    {
                        case "name":
                            mName = val; break;
                        case "id":
                            mId = val; break;
                        case "contextWindow":
                            if (!string.IsNullOrEmpty(val))
                            {
                                // Only integers from 1 to 10,000,000 are accepted: "128000" is
                                // stored, while "0", "-5" or "abc" leave the value null and add an
                                // error if a list was passed. A blank field leaves it null with no
                                // error.
                                if (int.TryParse(val, out var cw) && cw > 0 && cw <= 10_000_000)
                                    mContextWindow = cw;
                                else
                                    validationErrors?.Add($"Context Window 值无效（需为 1~10000000 的整数）: {val}");
                            }
                            break;
                        case "maxTokens":
                            if (!string.IsNullOrEmpty(val))
                            {
                                if (int.TryParse(val, out var mt) && mt > 0 && mt <= 10_000_000)
                                    mMaxTokens = mt;
                                else
                                    validationErrors?.Add($"Max Tokens 值无效（需为 1~10000000 的整数）: {val}");
                            }
                            break;
                    }
                }
                else if (child is ComboBox cb)
                {
                    // The reasoning value is set only for the "true" or "false" tags, so the "not
                    // set" item keeps it null.
                    if (cb.Tag?.ToString() == "reasoning" && cb.SelectedItem is ComboBoxItem cbi)
                    {
                        var tag = cbi.Tag?.ToString();
                        if (tag == "true") mReasoning = true;
                        else if (tag == "false") mReasoning = false;
                    }
                }
            }
        }

        /// <summary>
        /// Appends an empty model row; the row's fields mark the form dirty once they are edited.
        /// </summary>
        private void BtnAddProviderModel_Click(object sender, RoutedEventArgs e)
        {
            AddProviderModelRow();
        }

        private void BtnToggleApiKey_Click(object sender, RoutedEventArgs e)
        {
            // The flag is set only for the duration of this synchronous toggle, so change events
            // fired while the key is copied are ignored.
            _ignoreNextChange = true;
            _apiKeyVisible = !_apiKeyVisible;
            updateAPIKeyVisible();
            _ignoreNextChange = false;
        }

        private void updateAPIKeyVisible()
        {
            // The control being shown takes the value of the control being hidden, so whatever was
            // typed in either one carries over.
            if (_apiKeyVisible)
            {
                TxtProviderApiKeyVisible.Text = PwdProviderApiKey.Password;
                TxtProviderApiKeyVisible.Visibility = Visibility.Visible;
                PwdProviderApiKey.Visibility = Visibility.Collapsed;
                BtnToggleApiKey.Content = "隐藏";
            }
            else
            {
                PwdProviderApiKey.Password = TxtProviderApiKeyVisible.Text;
                PwdProviderApiKey.Visibility = Visibility.Visible;
                TxtProviderApiKeyVisible.Visibility = Visibility.Collapsed;
                BtnToggleApiKey.Content = "显示";
            }
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // With UseShellExecute set, the URI is opened by the operating system's default
            // handler; marking the event handled stops further handling of the navigation.
            Process.Start(new ProcessStartInfo
            {
                FileName = e.Uri.AbsoluteUri,
                UseShellExecute = true
            });
            e.Handled = true;
        }

        /// <summary>
        /// 验证自定义供应商表单输入，返回验证结果和解析后的数据
        /// </summary>
        private List<string> ValidateProviderInput(out string providerName, out string baseUrl, out string apiKey, out string apiType, out List<ProviderModel> models)
        {
            // Collects every problem instead of stopping at the first, and fills the out values
            // even when errors are found, so the caller must check the returned list.
            var errors = new List<string>();

            // 供应商名称
            providerName = TxtProviderName.Text?.Trim() ?? "";
            // Names must be non-empty and contain only word characters, hyphens or characters from
            // U+4E00 to U+9FFF; a name with a space or a dot fails.
            if (string.IsNullOrEmpty(providerName))
            {
                errors.Add("供应商名称不能为空。");
            }
            else if (!Regex.IsMatch(providerName, @"^[\w\-\u4e00-\u9fff]+$"))
            {
                errors.Add("供应商名称只能包含字母、数字、下划线、连字符和中文。");
            }
            else
            {
                // Out parameters cannot be used inside a lambda, so the name is copied to a local
                // first. Keeping the same name as the provider being edited is not a duplicate;
                // taking another provider's name is.
                var tmpname = providerName;
                if (!(_editingProviderName == providerName) && _customProviders.Any(p => p.Name == tmpname))
                {
                    errors.Add($"供应商名称“{providerName}”已存在，请更换名称。");
                }
            }

            // Base URL
            baseUrl = TxtProviderBaseUrl.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(baseUrl))
            {
                errors.Add("Base URL 不能为空。");
            }

            // API Key
            apiKey = _apiKeyVisible ? (TxtProviderApiKeyVisible.Text?.Trim() ?? "") : (PwdProviderApiKey.Password ?? "");
            // The key is read from whichever control is active; the plain text is trimmed, but the
            // password is taken as it is.
            if (string.IsNullOrEmpty(apiKey))
            {
                errors.Add("API Key 不能为空。");
            }

            // API 类型
            var cboItem = CboProviderApi.SelectedItem as ComboBoxItem;
            // Falls back to openai-completions when nothing is selected or the item has no Tag.
            apiType = cboItem?.Tag?.ToString() ?? "openai-completions";

            // 模型列表
            models = new List<ProviderModel>();
            // An empty model list is an error; otherwise each row is parsed and any numeric errors
            // from the row are added to the same list.
            if (ProviderModelsList.Children.Count == 0)
            {
                errors.Add("请至少添加一个 AI 模式。");
            }
            else
            {
                int rowIndex = 0;
                foreach (var child in ProviderModelsList.Children)
                {
                    // The index counts every child from 1 in display order, so error messages
                    // point at the row the user sees.
                    rowIndex++;
                    if (child is StackPanel wrapper)
                    {
                        string? mName = null, mId = null;
                        int? mContextWindow = null, mMaxTokens = null;
                        bool? mReasoning = null;

                        CollectModelFields(wrapper, ref mName, ref mId, ref mContextWindow, ref mMaxTokens, ref mReasoning, errors);

                        // A row with a blank name is reported and skipped; a blank ID falls back
                        // to the name, so a name of "chat" with no ID gives the ID "chat".
                        if (string.IsNullOrWhiteSpace(mName))
                        {
                            errors.Add($"第 {rowIndex} 行：模型别名不能为空。");
                            continue;
                        }

                        models.Add(new ProviderModel
                        {
                            Name = mName,
                            Id = string.IsNullOrWhiteSpace(mId) ? mName : mId,
                            ContextWindow = mContextWindow,
                            MaxTokens = mMaxTokens,
                            Reasoning = mReasoning
                        });
                    }
                }
            }

            return errors;
        }

        /// <summary>
        /// The handler is async void, so every failure is caught and shown in the status text
        /// rather than thrown.
        /// </summary>
        private async void BtnSaveProvider_Click(object sender, RoutedEventArgs e)
        {
            var errors = ValidateProviderInput(out var providerName, out var baseUrl, out var apiKey, out var apiType, out var models);

            // Validation errors are joined into one status message and nothing is sent to the
            // service.
            if (errors.Count > 0)
            {
                var errorBrush = (SolidColorBrush)FindResource("ErrorBrush");
                TxtSaveStatus.Foreground = errorBrush;
                TxtSaveStatus.Text = string.Join("； ", errors);
                return;
            }

            // 校验通过，开始保存
            TxtSaveStatus.Text = "保存中...";
            TxtSaveStatus.Foreground = (SolidColorBrush)FindResource("TextSecondaryBrush");
            BtnSaveProvider.IsEnabled = false;
            // Set before the first await so the Closing handler blocks closing until the save
            // finishes.
            this._isSaving = true;

            var provider = new ProviderConfig
            {
                Name = providerName,
                BaseUrl = baseUrl,
                ApiKey = apiKey,
                Api = apiType,
                Models = models
            };

            try
            {
                // An empty error list from the service means success; the rename delete below runs
                // only after that.
                var saveErrors = await _configService.SaveProviderAsync(provider);
                // A renamed provider is removed under its old name once the new one is saved, and
                // takes the old one's place in the list.
                if (saveErrors.Count == 0 && _editingProviderName != null && _editingProviderName != providerName
                    && !await _configService.DeleteProviderAsync(_editingProviderName))
                {
                    saveErrors.Add($"删除 {_editingProviderName} 失败");
                }
                if (saveErrors.Count == 0)
                {
                    // 更新本地列表
                    var existing = _customProviders.FindIndex(p => p.Name == (_editingProviderName ?? providerName));
                    // The entry is found by its old name, so a rename from "a" to "b" replaces "a"
                    // in its place. A new provider looks up its own name, finds no entry and is
                    // appended; an unrenamed edit replaces itself.
                    if (existing >= 0)
                    {
                        _customProviders[existing] = provider;
                    }
                    else
                    {
                        _customProviders.Add(provider);
                    }

                    RebuildCustomProviderList();
                    // After a rename, later saves in this window treat the new name as the one
                    // being edited.
                    _editingProviderName = providerName;

                    TxtSaveStatus.Foreground = (SolidColorBrush)FindResource("SuccessBrush");
                    TxtSaveStatus.Text = $"保存成功";

                    LastModifiedProviderName = providerName;
                    ProvidersUpdated?.Invoke(this, EventArgs.Empty);
                    // Cleared before Close so the Closing handler does not cancel the window's own
                    // close.
                    this._isSaving = false;
                    IsChanged = true;
                    Close();
                }
                else
                {
                    TxtSaveStatus.Foreground = (SolidColorBrush)FindResource("ErrorBrush");
                    TxtSaveStatus.Text = $"保存失败: {string.Join(", ", saveErrors)}";
                    BtnSaveProvider.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                TxtSaveStatus.Foreground = (SolidColorBrush)FindResource("ErrorBrush");
                TxtSaveStatus.Text = $"保存异常: {ex.Message}";
                BtnSaveProvider.IsEnabled = true;
            }
            finally
            {
                // Runs on every path, including after a successful Close, so the flag never stays
                // set and the button is enabled again after a failed save.
                this._isSaving = false;
                BtnSaveProvider.IsEnabled = true;
            }
        }
    }
}
