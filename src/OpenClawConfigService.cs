using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using OpenClawInstaller.Utils;

namespace OpenClawInstaller;

public class OpenClawConfigService
{
    private static OpenClawConfigService? _instance;

    public static readonly string UserProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    public static readonly string OpenClawDir = Path.Combine(UserProfile, ".openclaw");
    public static readonly string ConfigPath = Path.Combine(OpenClawDir, "openclaw.json");
    // models.json is stored under agents/main/agent, not in openclaw root
    public static readonly string AgentsMainAgentDir = Path.Combine(OpenClawDir, "agents", "main", "agent");
    public static readonly string ModelsPath = Path.Combine(AgentsMainAgentDir, "models.json");
    // auth-profiles.json is also stored under agents/main/agent
    public static readonly string AuthProfilesPath = Path.Combine(AgentsMainAgentDir, "auth-profiles.json");

    public static OpenClawConfigService Instance => _instance ??= new OpenClawConfigService();

    public string? LastError { get; private set; }

    private OpenClawConfigService() { }

    public async Task<bool> IsCurrentModelAvailableAsync()
    {
        var config = await ReadFullConfigAsync();
        if (string.IsNullOrEmpty(config.Model?.PrimaryModel))
        {
            LastError = "No primary model configured";
            return false;
        }

        var primaryModel = config.Model.PrimaryModel;

        var (exitCode, stdout, stderr) = await ProcessRunner.RunAndCapture("openclaw", "models list --json");
        if (exitCode != 0)
        {
            LastError = $"openclaw models list failed: {stderr}";
            return false;
        }

        try
        {
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var response = JsonSerializer.Deserialize<ModelListResponse>(stdout, options);
            var models = response?.Models;
            if (models == null)
            {
                LastError = $"Model '{primaryModel}' not found in model list";
                return false;
            }
            var primaryEntry = models.FirstOrDefault(m => m.Key == primaryModel);
            if (primaryEntry == null)
            {
                LastError = $"Model '{primaryModel}' not found in model list";
                return false;
            }
            return primaryEntry.Available;
        }
        catch (Exception ex)
        {
            LastError = $"Failed to parse JSON output: {ex.Message}";
            return false;
        }
    }

    public async Task<List<ModelInfo>> ListAvailableModelsAsync()
    {
        var models = new List<ModelInfo>();

        var (exitCode, stdout, stderr) = await ProcessRunner.RunAndCapture("openclaw", "models list --all --json");
        if (exitCode != 0)
        {
            LastError = $"openclaw models list failed: {stderr}";
            return models;
        }

        try
        {
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var response = JsonSerializer.Deserialize<ModelListResponse>(stdout, options);
            if (response?.Models != null)
            {
                models = response.Models;
            }
        }
        catch (Exception ex)
        {
            LastError = $"Failed to parse JSON output: {ex.Message}";
        }

        return models;
    }

    /// <summary>
    /// Executes 'openclaw config set' to modify a config key.
    /// Handles array splitting and escaping for safe shell execution.
    /// </summary>
    /// <param name="key">Config key path (e.g., "agents.defaults.model.primary")</param>
    /// <param name="value">Config value to set</param>
    /// <returns>True if execution succeeded, false otherwise</returns>
    public async Task<bool> cmdConfigSetAsync(string key, string value)
    {
        // All OpenClaw config keys are dot-separated identifiers.
        if (!Regex.IsMatch(key, @"^[\w][\w\-]*(?:\.[\w][\w\-]*)*$"))
            throw new ArgumentException($"Invalid config key: {key}");

        // Values from our own UI — properly escape for shell.
        var (exitCode, _, stderr) = await ProcessRunner.RunAndCapture("openclaw", $"config set {key} {EscapeArgument(value)}");
        if (exitCode != 0)
        {
            LastError = $"openclaw config set failed (exit={exitCode}): {stderr}";
        }
        else
        {
            LastError = null;
        }
        return exitCode == 0;
    }

    /// <summary>
    /// Saves model configuration by executing 'openclaw config set' commands.
    /// </summary>
    /// <param name="config">Model configuration containing primary and fallback models</param>
    /// <returns>List of failed config keys (empty if all succeeded)</returns>
    /// <remarks>
    /// Primary model is set first as a prerequisite for fallback configuration.
    /// </remarks>
    public async Task<List<string>> SaveModelConfigAsync(ModelConfig config)
    {
        var failures = new List<string>();

        // Primary model is prerequisite for fallbacks
        if (!string.IsNullOrEmpty(config.PrimaryModel))
        {
            if (!await cmdConfigSetAsync("agents.defaults.model.primary", config.PrimaryModel))
                failures.Add("agents.defaults.model.primary");
        }

        // Write fallbacks as JSON array to avoid space-joined single string
        var fallbackJson = JsonSerializer.Serialize(config.FallbackModels);
        if (!await cmdConfigSetAsync("agents.defaults.model.fallbacks", fallbackJson))
            failures.Add("agents.defaults.model.fallbacks");

        return failures;
    }

    /// <summary>
    /// Escapes an argument for shell execution by wrapping in quotes if needed. Backslashes before
    /// a quote or the closing quote are doubled, so they stay literal.
    /// </summary>
    /// <param name="arg">Argument to escape</param>
    /// <returns>Escaped argument</returns>
    private static string EscapeArgument(string arg)
    {
        if (arg.Length == 0 || arg.Contains(' ') || arg.Contains('\t') || arg.Contains('"'))
        {
            arg = Regex.Replace(arg, @"\\+(?=""|\z)", "$0$0").Replace("\"", "\"\"");
            return $"\"{arg}\"";
        }
        return arg;
    }

    /// <summary>
    /// Escapes a value for embedding inside a JSON5 double-quoted string literal.
    /// Guards against injection via quotes, backslashes, control characters, etc.
    /// </summary>
    private static string EscapeForJson5String(string value)
    {
        return value
            .Replace("\\", "\\\\")   // backslash
            .Replace("\"", "\\\"")   // double quote
            .Replace("\n", "\\n")    // newline
            .Replace("\r", "\\r")    // carriage return
            .Replace("\t", "\\t")    // tab
            .Replace("\0", "\\0")     // null
            .Replace("\u2028", "\\u2028")  // JSON line terminator
            .Replace("\u2029", "\\u2029"); // JSON paragraph terminator
    }

    /// <summary>
    /// Saves provider configuration by executing 'openclaw config set' commands.
    /// Also updates models.json directly for immediate effect, and auth-profiles.json for API Key storage.
    /// </summary>
    /// <param name="provider">Provider configuration including name, base URL, API key, and models</param>
    /// <returns>List of failed config keys (empty if all succeeded)</returns>
    public async Task<List<string>> SaveProviderAsync(ProviderConfig provider)
    {
        if (string.IsNullOrWhiteSpace(provider.Name))
            throw new ArgumentException("Provider name cannot be empty");

        var failures = new List<string>();
        var configKey = $"models.providers.{provider.Name}";

        // Build provider JSON for config set (NOTE: 'openclaw config set' requires JSON5 format)
        // JSON5 differs from JSON: property names are unquoted, values use JSON syntax
        var providerJson = BuildProviderJson5(provider);

        // Execute openclaw config set
        if (!await cmdConfigSetAsync(configKey, providerJson))
            failures.Add(configKey);

        // Update models.json DIRECTLY (similar to DeleteProviderAsync)
        // This ensures models are immediately visible without restarting OpenClaw Gateway
        try
        {
            await UpdateModelsJsonForProviderAsync(provider.Name, provider);
        }
        catch (Exception ex)
        {
            failures.Add($"models.json update: {ex.Message}");
            LastError = ex.Message;
        }

        // Write API Key to auth-profiles.json for immediate effect
        try
        {
            if (!await SaveProviderApiKeyAsync(provider.Name, provider.ApiKey))
                failures.Add($"auth-profiles.json update: {LastError}");
        }
        catch (Exception ex)
        {
            failures.Add($"auth-profiles.json update: {ex.Message}");
            LastError = ex.Message;
        }

        return failures;
    }

    /// <summary>
    /// Builds a JSON5 string for provider configuration that can be passed to 'openclaw config set'.
    /// NOTE: JSON5 differs from JSON: property names are unquoted, values use JSON syntax.
    /// All string values are escaped to prevent JSON5 injection.
    /// </summary>
    private string BuildProviderJson5(ProviderConfig provider)
    {
        // Build JSON array for models
        var modelsArray = new StringBuilder("[");
        for (int i = 0; i < provider.Models.Count; i++)
        {
            if (i > 0) modelsArray.Append(", ");
            var model = provider.Models[i];
            var escapedName = EscapeForJson5String(model.Name);
            var escapedId = EscapeForJson5String(string.IsNullOrEmpty(model.Id) ? model.Name : model.Id);

            // Build model JSON with optional fields
            var modelDetails = new StringBuilder();
            if (model.ContextWindow.HasValue)
                modelDetails.Append($", contextWindow: {model.ContextWindow.Value}");
            if (model.MaxTokens.HasValue)
                modelDetails.Append($", maxTokens: {model.MaxTokens.Value}");
            if (model.Reasoning.HasValue)
                modelDetails.Append($", reasoning: {(model.Reasoning.Value ? "true" : "false")}");

            modelsArray.Append($"{{name: \"{escapedName}\", id: \"{escapedId}\"{modelDetails}}}");
        }
        modelsArray.Append(']');

        // Build provider JSON with escaped values
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(provider.BaseUrl))
            parts.Add($"baseUrl: \"{EscapeForJson5String(provider.BaseUrl)}\"");
        if (!string.IsNullOrEmpty(provider.ApiKey))
            parts.Add($"apiKey: \"{EscapeForJson5String(provider.ApiKey)}\"");
        if (!string.IsNullOrEmpty(provider.Api))
            parts.Add($"api: \"{EscapeForJson5String(provider.Api)}\"");
        parts.Add($"models: {modelsArray}");

        return "{" + string.Join(", ", parts) + "}";
    }

    /// <summary>
    /// Deletes a provider by removing it from openclaw.json and models.json.
    /// </summary>
    /// <param name="providerName">Name of the provider to delete</param>
    /// <returns>True if deletion succeeded, false otherwise</returns>
    public async Task<bool> DeleteProviderAsync(string providerName)
    {
        if (string.IsNullOrWhiteSpace(providerName))
            throw new ArgumentException("Provider name cannot be empty");

        // Delete from openclaw.json first
        if (!await DeleteProviderFromOpenClawAsync(providerName))
        {
            return false;
        }

        // Also delete from models.json for immediate effect
        try
        {
            await UpdateModelsJsonForProviderAsync(providerName, null);
            return true;
        }
        catch (Exception ex)
        {
            LastError = $"Delete from models.json failed: {ex.Message}";
            return false;
        }
    }

    private async Task<bool> DeleteProviderFromOpenClawAsync(string providerName)
    {
        if (!File.Exists(ConfigPath))
        {
            LastError = "Config file not found";
            return false;
        }

        try
        {
            var content = await File.ReadAllTextAsync(ConfigPath, Encoding.UTF8);
            using var doc = JsonDocument.Parse(content);
            using var stream = new MemoryStream();
            var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });

            var root = doc.RootElement;
            writer.WriteStartObject();

            // Copy all properties except the target provider under models.providers
            foreach (var prop in root.EnumerateObject())
            {
                if (prop.Name == "models" && prop.Value.ValueKind == JsonValueKind.Object)
                {
                    writer.WritePropertyName("models");
                    writer.WriteStartObject();
                    foreach (var modelProp in prop.Value.EnumerateObject())
                    {
                        if (modelProp.Name == "providers" && modelProp.Value.ValueKind == JsonValueKind.Object)
                        {
                            writer.WritePropertyName("providers");
                            writer.WriteStartObject();
                            foreach (var providerProp in modelProp.Value.EnumerateObject())
                            {
                                if (providerProp.Name != providerName)
                                {
                                    writer.WritePropertyName(providerProp.Name);
                                    providerProp.Value.WriteTo(writer);
                                }
                            }
                            writer.WriteEndObject();
                        }
                        else
                        {
                            writer.WritePropertyName(modelProp.Name);
                            modelProp.Value.WriteTo(writer);
                        }
                    }
                    writer.WriteEndObject();
                }
                else
                {
                    writer.WritePropertyName(prop.Name);
                    prop.Value.WriteTo(writer);
                }
            }

            writer.WriteEndObject();
            writer.Flush();

            var json = Encoding.UTF8.GetString(stream.ToArray());
            await File.WriteAllTextAsync(ConfigPath, json, Encoding.UTF8);

            return true;
        }
        catch (Exception ex)
        {
            LastError = $"DeleteProviderFromOpenClaw failed: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Saves an API Key to auth-profiles.json and adds to the auth section in openclaw.json.
    /// </summary>
    /// <param name="providerName">Name of the provider</param>
    /// <param name="apiKey">API Key value</param>
    /// <returns>True if save succeeded, false otherwise</returns>
    public async Task<bool> SaveProviderApiKeyAsync(string providerName, string apiKey)
    {
        if (string.IsNullOrWhiteSpace(providerName))
            throw new ArgumentException("Provider name cannot be empty");

        if (string.IsNullOrEmpty(apiKey))
            throw new ArgumentException("API key cannot be empty");

        if (apiKey.Length > 8192)
            throw new ArgumentException("API key exceeds maximum length");

        var profileId = $"{providerName}:default";

        try
        {
            Directory.CreateDirectory(AgentsMainAgentDir);

            // Read and load or create auth-profiles.json
            AuthProfilesStore authProfiles;
            if (File.Exists(AuthProfilesPath))
            {
                var authContent = await File.ReadAllTextAsync(AuthProfilesPath, Encoding.UTF8);
                authProfiles = JsonSerializer.Deserialize<AuthProfilesStore>(authContent) ?? new AuthProfilesStore();
            }
            else
            {
                authProfiles = new AuthProfilesStore { Version = 1 };
            }

            // Add the API Key profile
            authProfiles.Profiles ??= new Dictionary<string, AuthProfile>();
            authProfiles.Profiles[profileId] = new AuthProfile
            {
                Type = "api_key",
                Provider = providerName,
                Key = apiKey
            };

            // Save auth-profiles.json
            var configAuthJson = JsonSerializer.Serialize(authProfiles, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(AuthProfilesPath, configAuthJson, Encoding.UTF8);
            try { File.SetUnixFileMode(AuthProfilesPath, UnixFileMode.UserRead | UnixFileMode.UserWrite); } catch (PlatformNotSupportedException) { }

            // Also update openclaw.json auth section
            if (File.Exists(ConfigPath))
            {
                var configContent = await File.ReadAllTextAsync(ConfigPath, Encoding.UTF8);
                using var doc = JsonDocument.Parse(configContent);
                using var stream = new MemoryStream();
                var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });

                var root = doc.RootElement;
                writer.WriteStartObject();

                bool authModified = false;
                foreach (var prop in root.EnumerateObject())
                {
                    if (prop.Name == "auth")
                    {
                        writer.WritePropertyName("auth");
                        WriteAuthWithProfile(writer, prop.Value, providerName, profileId);
                        authModified = true;
                    }
                    else
                    {
                        writer.WritePropertyName(prop.Name);
                        prop.Value.WriteTo(writer);
                    }
                }

                if (!authModified)
                {
                    writer.WritePropertyName("auth");
                    writer.WriteStartObject();
                    writer.WritePropertyName("profiles");
                    writer.WriteStartObject();
                    writer.WritePropertyName(profileId);
                    writer.WriteStartObject();
                    writer.WriteString("provider", providerName);
                    writer.WriteString("mode", "api_key");
                    writer.WriteEndObject();
                    writer.WriteEndObject();
                    writer.WriteEndObject();
                }

                writer.WriteEndObject();
                writer.Flush();

                var json = Encoding.UTF8.GetString(stream.ToArray());
                await File.WriteAllTextAsync(ConfigPath, json, Encoding.UTF8);
            }

            return true;
        }
        catch (Exception ex)
        {
            LastError = $"SaveProviderApiKey failed: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Reads models.json, or an empty object if the file doesn't exist.
    /// </summary>
    private async Task<JsonDocument> ReadModelsJsonAsync()
    {
        if (!File.Exists(ModelsPath))
            return JsonDocument.Parse("{}");

        return JsonDocument.Parse(await File.ReadAllTextAsync(ModelsPath, Encoding.UTF8));
    }

    /// <summary>
    /// Adds or updates a provider in models.json directly.
    /// This is required for models to appear in the UI immediately.
    /// </summary>
    private async Task UpdateModelsJsonForProviderAsync(string providerName, ProviderConfig? provider)
    {
        using var doc = await ReadModelsJsonAsync();
        using var stream = new MemoryStream();
        var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });

        var root = doc.RootElement;
        writer.WriteStartObject();

        JsonElement? existingProvider = null;
        foreach (var prop in root.EnumerateObject())
        {
            if (prop.Name == "providers")
            {
                writer.WritePropertyName("providers");
                writer.WriteStartObject();

                foreach (var providerProp in prop.Value.EnumerateObject())
                {
                    if (providerProp.Name != providerName)
                    {
                        // Copy existing provider
                        writer.WritePropertyName(providerProp.Name);
                        providerProp.Value.WriteTo(writer);
                    }
                    else
                    {
                        // Keep the existing entry to merge its extra fields
                        existingProvider = providerProp.Value;
                    }
                }

                // Add or update the provider; a null provider is deleted by leaving it out
                if (provider != null)
                {
                    writer.WritePropertyName(providerName);
                    WriteProviderToJson(writer, provider, existingProvider);
                }

                writer.WriteEndObject();
            }
            else
            {
                // Copy other properties
                writer.WritePropertyName(prop.Name);
                prop.Value.WriteTo(writer);
            }
        }

        // Add providers section if it doesn't exist
        if (!root.TryGetProperty("providers", out _) && provider != null)
        {
            writer.WritePropertyName("providers");
            writer.WriteStartObject();
            writer.WritePropertyName(providerName);
            WriteProviderToJson(writer, provider);
            writer.WriteEndObject();
        }

        writer.WriteEndObject();
        writer.Flush();

        var json = Encoding.UTF8.GetString(stream.ToArray());
        Directory.CreateDirectory(AgentsMainAgentDir);
        await File.WriteAllTextAsync(ModelsPath, json, Encoding.UTF8);
    }

    private void WriteProviderToJson(Utf8JsonWriter writer, ProviderConfig provider, JsonElement? existing = null)
    {
        writer.WriteStartObject();

        // Copy other properties from existing if present
        var existingKeys = new HashSet<string> { "baseUrl", "api", "models" };
        // Skip the existing apiKey only when the provider supplies a new one
        if (!string.IsNullOrEmpty(provider.ApiKey))
            existingKeys.Add("apiKey");

        if (existing.HasValue)
        {
            foreach (var prop in existing.Value.EnumerateObject())
            {
                if (!existingKeys.Contains(prop.Name))
                {
                    prop.WriteTo(writer);
                }
            }
        }

        // Write provider properties
        if (!string.IsNullOrEmpty(provider.BaseUrl))
            writer.WriteString("baseUrl", provider.BaseUrl);
        if (!string.IsNullOrEmpty(provider.Api))
            writer.WriteString("api", provider.Api);
        if (!string.IsNullOrEmpty(provider.ApiKey))
            writer.WriteString("apiKey", provider.ApiKey);

        // Write models - preserve all ProviderModel fields
        writer.WritePropertyName("models");
        writer.WriteStartArray();
        foreach (var model in provider.Models)
        {
            writer.WriteStartObject();
            writer.WriteString("name", model.Name);
            if (!string.IsNullOrEmpty(model.Id) && model.Id != model.Name)
                writer.WriteString("id", model.Id);
            if (model.ContextWindow.HasValue)
                writer.WriteNumber("contextWindow", model.ContextWindow.Value);
            if (model.MaxTokens.HasValue)
                writer.WriteNumber("maxTokens", model.MaxTokens.Value);
            if (model.Reasoning.HasValue)
                writer.WriteBoolean("reasoning", model.Reasoning.Value);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();

        writer.WriteEndObject();
    }

    private static void WriteAuthWithProfile(Utf8JsonWriter writer, JsonElement existingAuth, string providerName, string profileId)
    {
        writer.WriteStartObject();

        // Write existing profiles
        if (existingAuth.TryGetProperty("profiles", out var profiles))
        {
            writer.WritePropertyName("profiles");
            writer.WriteStartObject();
            foreach (var prof in profiles.EnumerateObject())
            {
                if (prof.Name != profileId)
                    prof.WriteTo(writer);
            }
            // Add/update profile
            writer.WritePropertyName(profileId);
            writer.WriteStartObject();
            writer.WriteString("provider", providerName);
            writer.WriteString("mode", "api_key");
            writer.WriteEndObject();
            writer.WriteEndObject();
        }
        else
        {
            writer.WritePropertyName("profiles");
            writer.WriteStartObject();
            writer.WritePropertyName(profileId);
            writer.WriteStartObject();
            writer.WriteString("provider", providerName);
            writer.WriteString("mode", "api_key");
            writer.WriteEndObject();
            writer.WriteEndObject();
        }

        // Write existing order with new profile prepended
        if (existingAuth.TryGetProperty("order", out var orderObj))
        {
            writer.WritePropertyName("order");
            writer.WriteStartObject();
            foreach (var conf in orderObj.EnumerateObject())
            {
                if (conf.Name == providerName)
                {
                    writer.WritePropertyName(providerName);
                    writer.WriteStartArray();
                    writer.WriteStringValue(profileId);
                    foreach (var item in conf.Value.EnumerateArray())
                    {
                        if (item.ValueKind == JsonValueKind.String && item.GetString() == profileId)
                            continue;
                        item.WriteTo(writer);
                    }
                    writer.WriteEndArray();
                }
                else
                {
                    writer.WritePropertyName(conf.Name);
                    conf.Value.WriteTo(writer);
                }
            }
            // Add this provider's order if not present
            if (!orderObj.EnumerateObject().Any(o => o.Name == providerName))
            {
                writer.WritePropertyName(providerName);
                writer.WriteStartArray();
                writer.WriteStringValue(profileId);
                writer.WriteEndArray();
            }
            writer.WriteEndObject();
        }
        else
        {
            writer.WritePropertyName("order");
            writer.WriteStartObject();
            writer.WritePropertyName(providerName);
            writer.WriteStartArray();
            writer.WriteStringValue(profileId);
            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        // Keeps the other auth properties as they are
        foreach (var prop in existingAuth.EnumerateObject())
        {
            if (prop.Name != "profiles" && prop.Name != "order")
                prop.WriteTo(writer);
        }

        writer.WriteEndObject();
    }

    /// <summary>
    /// Reads the full configuration from openclaw.json and models.json.
    /// </summary>
    /// <returns>Full OpenClaw configuration object</returns>
    public async Task<OpenClawFullConfig> ReadFullConfigAsync()
    {
        var config = new OpenClawFullConfig();

        // Read openclaw.json
        if (File.Exists(ConfigPath))
        {
            try
            {
                var content = await File.ReadAllTextAsync(ConfigPath, Encoding.UTF8);
                using var doc = JsonDocument.Parse(content);
                config.Model = ParseModelConfig(doc);
                // Parse providers from openclaw.json as primary source
                config.Providers = ParseProvidersFromOpenClaw(doc);
                config.Channels = ParseChannels(doc);
            }
            catch (Exception ex)
            {
                config.ParseError = $"JSON parse error: {ex.Message}";
            }
        }
        else
        {
            config.ParseError = "Config file not found";
        }

        // Read models.json
        if (File.Exists(ModelsPath))
        {
            try
            {
                var content = await File.ReadAllTextAsync(ModelsPath, Encoding.UTF8);
                using var doc = JsonDocument.Parse(content);
                var modelsProviders = ParseProvidersFromModels(doc);
                // Merge models from models.json (contextWindow, maxTokens, reasoning) into providers
                foreach (var modelsProvider in modelsProviders)
                {
                    var existing = config.Providers.FirstOrDefault(p => p.Name == modelsProvider.Name);
                    if (existing != null)
                    {
                        // Preserve apiKey from existing OpenClaw config
                        modelsProvider.ApiKey = existing.ApiKey;
                        config.Providers.Remove(existing);
                    }
                    config.Providers.Add(modelsProvider);
                }
            }
            catch (Exception ex)
            {
                config.ParseError += $"; models.json error: {ex.Message}";
            }
        }

        // Read auth-profiles.json for API Key
        if (File.Exists(AuthProfilesPath))
        {
            try
            {
                var content = await File.ReadAllTextAsync(AuthProfilesPath, Encoding.UTF8);
                using var doc = JsonDocument.Parse(content);
                // Parse API Keys from profiles: {"profiles": {"providerName:default": {"type": "api_key", "provider": providerName, "key": "..."}}}
                if (doc.RootElement.TryGetProperty("profiles", out var profiles))
                {
                    foreach (var profile in profiles.EnumerateObject())
                    {
                        if (profile.Value.TryGetProperty("provider", out var providerElement))
                        {
                            var providerName = providerElement.GetString() ?? "";
                            var existingProvider = config.Providers.FirstOrDefault(p => p.Name == providerName);
                            if (existingProvider != null)
                            {
                                if (profile.Value.TryGetProperty("key", out var keyElement))
                                {
                                    existingProvider.ApiKey = keyElement.GetString() ?? "";
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                config.ParseError += $"; auth-profiles.json error: {ex.Message}";
            }
        }

        return config;
    }

    private static ModelConfig ParseModelConfig(JsonDocument doc)
    {
        var config = new ModelConfig();
        var root = doc.RootElement;

        try
        {
            if (root.TryGetProperty("agents", out var agents) &&
                agents.TryGetProperty("defaults", out var defaults) &&
                defaults.TryGetProperty("model", out var model))
            {
                if (model.TryGetProperty("primary", out var primary))
                {
                    config.PrimaryModel = primary.GetString() ?? "";
                }

                if (model.TryGetProperty("fallbacks", out var fallbacks))
                {
                    // New format is JSON array; old format was space-joined single string
                    if (fallbacks.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var fb in fallbacks.EnumerateArray())
                        {
                            var fbStr = fb.GetString();
                            if (!string.IsNullOrEmpty(fbStr))
                                config.FallbackModels.Add(fbStr);
                        }
                    }
                    else if (fallbacks.ValueKind == JsonValueKind.String)
                    {
                        config.FallbackModels.AddRange(fallbacks.GetString()!.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                    }
                }
            }
        }
        catch (Exception)
        {
            // Return partial config
        }

        return config;
    }

    private static List<ProviderConfig> ParseProvidersFromOpenClaw(JsonDocument doc)
    {
        var providers = new List<ProviderConfig>();
        var root = doc.RootElement;

        try
        {
            if (root.TryGetProperty("models", out var modelsRoot) &&
                modelsRoot.TryGetProperty("providers", out var providersObj) &&
                providersObj.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in providersObj.EnumerateObject())
                {
                    var provider = new ProviderConfig { Name = prop.Name };

                    var providerValue = prop.Value;
                    if (providerValue.TryGetProperty("baseUrl", out var baseUrl))
                    {
                        provider.BaseUrl = baseUrl.GetString() ?? "";
                    }
                    if (providerValue.TryGetProperty("apiKey", out var apiKey))
                    {
                        provider.ApiKey = apiKey.GetString() ?? "";
                    }
                    if (providerValue.TryGetProperty("api", out var api))
                    {
                        provider.Api = api.GetString() ?? "openai";
                    }

                    // Parse full model definitions (contextWindow, maxTokens, reasoning)
                    if (providerValue.TryGetProperty("models", out var providerModels) &&
                        providerModels.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var modelEl in providerModels.EnumerateArray())
                        {
                            var pm = new ProviderModel();
                            if (modelEl.TryGetProperty("name", out var nameEl))
                                pm.Name = nameEl.GetString() ?? "";
                            if (modelEl.TryGetProperty("id", out var idEl))
                                pm.Id = idEl.GetString() ?? "";
                            if (modelEl.TryGetProperty("contextWindow", out var ctxEl) && ctxEl.ValueKind == JsonValueKind.Number)
                                pm.ContextWindow = ctxEl.GetInt32();
                            if (modelEl.TryGetProperty("maxTokens", out var mtEl) && mtEl.ValueKind == JsonValueKind.Number)
                                pm.MaxTokens = mtEl.GetInt32();
                            if (modelEl.TryGetProperty("reasoning", out var reasonEl))
                            {
                                if (reasonEl.ValueKind == JsonValueKind.True || reasonEl.ValueKind == JsonValueKind.False)
                                    pm.Reasoning = reasonEl.GetBoolean();
                            }
                            if (!string.IsNullOrEmpty(pm.Name) || !string.IsNullOrEmpty(pm.Id))
                                provider.Models.Add(pm);
                        }
                    }

                    providers.Add(provider);
                }
            }
        }
        catch (Exception)
        {
            // Return partial config
        }

        return providers;
    }

    private static List<ProviderConfig> ParseProvidersFromModels(JsonDocument doc)
    {
        var providers = new List<ProviderConfig>();
        var root = doc.RootElement;

        try
        {
            if (root.TryGetProperty("providers", out var providersObj) &&
                providersObj.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in providersObj.EnumerateObject())
                {
                    var provider = new ProviderConfig { Name = prop.Name };

                    var providerValue = prop.Value;
                    if (providerValue.TryGetProperty("baseUrl", out var baseUrl))
                    {
                        provider.BaseUrl = baseUrl.GetString() ?? "";
                    }
                    if (providerValue.TryGetProperty("api", out var api))
                    {
                        provider.Api = api.GetString() ?? "openai";
                    }

                    if (providerValue.TryGetProperty("models", out var models) &&
                        models.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var model in models.EnumerateArray())
                        {
                            // Preserve ALL fields from models.json (name, contextWindow, maxTokens, reasoning)
                            var providerModel = new ProviderModel();
                            if (model.TryGetProperty("name", out var nameEl))
                                providerModel.Name = nameEl.GetString() ?? "";
                            if (model.TryGetProperty("id", out var idEl))
                                providerModel.Id = idEl.GetString() ?? "";
                            if (model.TryGetProperty("contextWindow", out var ctxEl) && ctxEl.ValueKind == JsonValueKind.Number)
                                providerModel.ContextWindow = ctxEl.GetInt32();
                            if (model.TryGetProperty("maxTokens", out var mtEl) && mtEl.ValueKind == JsonValueKind.Number)
                                providerModel.MaxTokens = mtEl.GetInt32();
                            if (model.TryGetProperty("reasoning", out var reasonEl))
                            {
                                if (reasonEl.ValueKind == JsonValueKind.True || reasonEl.ValueKind == JsonValueKind.False)
                                    providerModel.Reasoning = reasonEl.GetBoolean();
                            }
                            if (!string.IsNullOrEmpty(providerModel.Name) || !string.IsNullOrEmpty(providerModel.Id))
                                provider.Models.Add(providerModel);
                        }
                    }

                    providers.Add(provider);
                }
            }
        }
        catch (Exception)
        {
            // Return partial config
        }

        return providers;
    }

    private static List<ChannelConfig> ParseChannels(JsonDocument doc)
    {
        var channels = new List<ChannelConfig>();
        var root = doc.RootElement;

        // Read from channels section
        var channelNames = new[] { "feishu", "dingtalk-connector" };

        try
        {
            if (root.TryGetProperty("channels", out var channelsObj) &&
                channelsObj.ValueKind == JsonValueKind.Object)
            {
                foreach (var channelName in channelNames)
                {
                    if (channelsObj.TryGetProperty(channelName, out var channel))
                    {
                        var config = new ChannelConfig { Name = channelName };

                        // Parse enabled field
                        if (channel.TryGetProperty("enabled", out var enabled))
                        {
                            config.Enabled = enabled.ValueKind == JsonValueKind.True;
                        }

                        // Parse remaining fields generically into Properties dictionary
                        foreach (var prop in channel.EnumerateObject())
                        {
                            if (prop.Name == "enabled") continue;
                            config.Properties[prop.Name] = prop.Value.ValueKind switch
                            {
                                JsonValueKind.String => prop.Value.GetString() ?? "",
                                JsonValueKind.True => "true",
                                JsonValueKind.False => "false",
                                JsonValueKind.Number => prop.Value.GetRawText(),
                                _ => prop.Value.GetRawText()
                            };
                        }

                        channels.Add(config);
                    }
                }
            }
        }
        catch (Exception)
        {
            // Return partial list
        }

        foreach (var name in channelNames)
        {
            if (!channels.Any(c => c.Name == name))
                channels.Add(new ChannelConfig { Name = name });
        }

        return channels;
    }

    public async Task<List<string>> SaveChannelAsync(ChannelConfig channel)
    {
        var failures = new List<string>();
        var prefix = $"channels.{channel.Name}";

        if (!await cmdConfigSetAsync($"{prefix}.enabled", channel.Enabled ? "true" : "false"))
            failures.Add($"{prefix}.enabled");

        foreach (var kv in channel.Properties)
        {
            if (!await cmdConfigSetAsync($"{prefix}.{kv.Key}", kv.Value))
                failures.Add($"{prefix}.{kv.Key}");
        }

        return failures;
    }

    public async Task<bool> IsDingTalkPluginInstalledAsync()
    {
        var extDir = Path.Combine(OpenClawDir, "extensions", "dingtalk-connector", "node_modules", "dingtalk-stream");
        return Directory.Exists(extDir);
    }

    /// <summary>
    /// Installs DingTalk plugin by running 'openclaw plugins install @dingtalk-real-ai/dingtalk-connector'.
    /// Also configures plugins.allow and gateway.http.endpoints.chatCompletions in openclaw.json.
    /// </summary>
    public async Task<bool> InstallDingTalkPluginAsync(Action<string>? onLog = null)
    {
        onLog ??= _ => { };

        var pluginDir = Path.Combine(OpenClawDir, "extensions", "dingtalk-connector");
        if (Directory.Exists(pluginDir))
        {
            onLog("正在移除旧版插件...");
            try
            {
                Directory.Delete(pluginDir, true);
            }
            catch (Exception ex)
            {
                onLog($"移除失败: {ex.Message}");
                return false;
            }
        }

        onLog("正在安装钉钉插件...");
        var (exitCode, stdout, stderr) = await ProcessRunner.RunAndCapture(
            "openclaw", "plugins install @dingtalk-real-ai/dingtalk-connector");

        if (exitCode != 0)
        {
            onLog($"钉钉插件安装失败: {stderr}");
            return false;
        }

        // Configure plugins.allow and gateway.http.endpoints.chatCompletions
        // so DingTalk can communicate via the gateway's OpenAI-compatible HTTP API
        try
        {
            var configJson = await File.ReadAllTextAsync(ConfigPath, Encoding.UTF8);
            using var doc = JsonDocument.Parse(configJson);
            using var stream = new MemoryStream();
            var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });

            var root = doc.RootElement;
            writer.WriteStartObject();
            bool pluginsModified = false;
            bool gatewayModified = false;

            foreach (var prop in root.EnumerateObject())
            {
                if (prop.Name == "plugins")
                {
                    writer.WritePropertyName("plugins");
                    WritePluginsWithAllow(writer, prop.Value);
                    pluginsModified = true;
                }
                else if (prop.Name == "gateway")
                {
                    // Add chatCompletions endpoint under gateway.http.endpoints
                    writer.WritePropertyName("gateway");
                    WriteGatewayWithHttpEnabled(writer, prop.Value);
                    gatewayModified = true;
                }
                else
                {
                    writer.WritePropertyName(prop.Name);
                    prop.Value.WriteTo(writer);
                }
            }

            if (!pluginsModified)
            {
                // No plugins key exists, create one
                writer.WritePropertyName("plugins");
                writer.WriteStartObject();
                writer.WriteBoolean("enabled", true);
                writer.WritePropertyName("allow");
                writer.WriteStartArray();
                writer.WriteStringValue("dingtalk-connector");
                writer.WriteEndArray();
                writer.WriteEndObject();
            }

            if (!gatewayModified)
            {
                // No gateway key exists, create one with HTTP endpoint
                writer.WritePropertyName("gateway");
                writer.WriteStartObject();
                writer.WritePropertyName("http");
                writer.WriteStartObject();
                writer.WritePropertyName("endpoints");
                writer.WriteStartObject();
                writer.WritePropertyName("chatCompletions");
                writer.WriteStartObject();
                writer.WriteBoolean("enabled", true);
                writer.WriteEndObject();
                writer.WriteEndObject();
                writer.WriteEndObject();
                writer.WriteEndObject();
            }

            writer.WriteEndObject();
            writer.Flush();
            var json = Encoding.UTF8.GetString(stream.ToArray());
            await File.WriteAllTextAsync(ConfigPath, json, Encoding.UTF8);
            onLog("钉钉插件安装完成");
        }
        catch (Exception ex)
        {
            onLog($"配置文件修改失败: {ex.Message}");
            return false;
        }

        return true;
    }

    private static void WritePluginsWithAllow(Utf8JsonWriter writer, JsonElement existing)
    {
        writer.WriteStartObject();
        // Write enabled
        writer.WriteBoolean("enabled", true);

        // Write allow array — preserve existing entries, add dingtalk-connector if missing
        if (existing.TryGetProperty("allow", out var allowElement) && allowElement.ValueKind == JsonValueKind.Array)
        {
            writer.WritePropertyName("allow");
            writer.WriteStartArray();
            bool found = false;
            foreach (var item in allowElement.EnumerateArray())
            {
                if (item.GetString() == "dingtalk-connector")
                    found = true;
                item.WriteTo(writer);
            }
            if (!found)
                writer.WriteStringValue("dingtalk-connector");
            writer.WriteEndArray();
        }
        else
        {
            writer.WritePropertyName("allow");
            writer.WriteStartArray();
            writer.WriteStringValue("dingtalk-connector");
            writer.WriteEndArray();
        }

        // Write entries: preserve any other properties from existing plugins object
        foreach (var prop in existing.EnumerateObject())
        {
            if (prop.Name != "enabled" && prop.Name != "allow")
            {
                writer.WritePropertyName(prop.Name);
                prop.Value.WriteTo(writer);
            }
        }

        writer.WriteEndObject();
    }

    private static void WriteGatewayWithHttpEnabled(Utf8JsonWriter writer, JsonElement existing)
    {
        writer.WriteStartObject();

        if (existing.TryGetProperty("http", out var httpElement))
        {
            writer.WritePropertyName("http");
            writer.WriteStartObject();
            if (httpElement.TryGetProperty("endpoints", out var endpointsElement))
            {
                writer.WritePropertyName("endpoints");
                writer.WriteStartObject();
                foreach (var prop in endpointsElement.EnumerateObject())
                {
                    if (prop.Name == "chatCompletions")
                    {
                        writer.WritePropertyName("chatCompletions");
                        writer.WriteStartObject();
                        writer.WriteBoolean("enabled", true);
                        foreach (var innerProp in prop.Value.EnumerateObject())
                        {
                            if (innerProp.Name != "enabled")
                            {
                                writer.WritePropertyName(innerProp.Name);
                                innerProp.Value.WriteTo(writer);
                            }
                        }
                        writer.WriteEndObject();
                    }
                    else
                    {
                        writer.WritePropertyName(prop.Name);
                        prop.Value.WriteTo(writer);
                    }
                }
                writer.WriteEndObject();
            }
            else
            {
                writer.WritePropertyName("endpoints");
                writer.WriteStartObject();
                writer.WritePropertyName("chatCompletions");
                writer.WriteStartObject();
                writer.WriteBoolean("enabled", true);
                writer.WriteEndObject();
                writer.WriteEndObject();
            }
            writer.WriteEndObject();
        }
        else
        {
            // No http key, create one
            writer.WritePropertyName("http");
            writer.WriteStartObject();
            writer.WritePropertyName("endpoints");
            writer.WriteStartObject();
            writer.WritePropertyName("chatCompletions");
            writer.WriteStartObject();
            writer.WriteBoolean("enabled", true);
            writer.WriteEndObject();
            writer.WriteEndObject();
            writer.WriteEndObject();
        }

        // Preserve other gateway properties
        foreach (var prop in existing.EnumerateObject())
        {
            if (prop.Name != "http")
            {
                writer.WritePropertyName(prop.Name);
                prop.Value.WriteTo(writer);
            }
        }

        writer.WriteEndObject();
    }

    /// <summary>
    /// Reads gateway.auth.token from openclaw.json and writes it to channels.dingtalk-connector.gatewayToken.
    /// Called after DingTalk channel save to ensure token is synced.
    /// </summary>
    public async Task SyncGatewayTokenToDingtalkAsync()
    {
        try
        {
            if (!File.Exists(ConfigPath)) return;

            var content = await File.ReadAllTextAsync(ConfigPath, Encoding.UTF8);
            using var doc = JsonDocument.Parse(content);
            var root = doc.RootElement;

            // Read gateway.auth.token
            if (!root.TryGetProperty("gateway", out var gw) ||
                !gw.TryGetProperty("auth", out var auth) ||
                !auth.TryGetProperty("token", out var tokenEl))
                return;

            var token = tokenEl.GetString() ?? "";
            if (string.IsNullOrEmpty(token)) return;

            // Write to channels.dingtalk-connector.gatewayToken
            if (!root.TryGetProperty("channels", out var channels) ||
                !channels.TryGetProperty("dingtalk-connector", out var dingtalk))
                return;

            // Build new JSON with gatewayToken inserted
            using var stream = new MemoryStream();
            using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });
            writer.WriteStartObject();

            foreach (var prop in root.EnumerateObject())
            {
                if (prop.Name == "channels")
                {
                    writer.WritePropertyName("channels");
                    writer.WriteStartObject();
                    foreach (var ch in prop.Value.EnumerateObject())
                    {
                        if (ch.Name == "dingtalk-connector")
                        {
                            writer.WritePropertyName("dingtalk-connector");
                            writer.WriteStartObject();
                            foreach (var dp in ch.Value.EnumerateObject())
                            {
                                if (dp.Name == "gatewayToken") continue;
                                writer.WritePropertyName(dp.Name);
                                dp.Value.WriteTo(writer);
                            }
                            writer.WriteString("gatewayToken", token);
                            writer.WriteEndObject();
                        }
                        else
                        {
                            writer.WritePropertyName(ch.Name);
                            ch.Value.WriteTo(writer);
                        }
                    }
                    writer.WriteEndObject();
                }
                else
                {
                    writer.WritePropertyName(prop.Name);
                    prop.Value.WriteTo(writer);
                }
            }

            writer.WriteEndObject();
            writer.Flush();
            var updated = Encoding.UTF8.GetString(stream.ToArray());
            await File.WriteAllTextAsync(ConfigPath, updated, Encoding.UTF8);
        }
        catch
        {
            // Silent fail - token sync is best-effort
        }
    }
}
