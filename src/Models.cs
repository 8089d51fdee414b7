/*
 * Plain data classes carry openclaw's model list, the chosen primary and fallback models, the
 * custom providers and the channels between the config service and the windows. Every list and
 * string starts non-null, so a JSON document that lacks a property still gives an empty value. The
 * two auth-profile classes map their JSON names explicitly. They collect every property they don't
 * map into extension-data dictionaries, so a read-modify-write cycle keeps fields such as order,
 * lastGood or another profile's token.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OpenClawInstaller;

/// <summary>
/// Output of <c>openclaw models list --json</c>.
/// </summary>
public class ModelListResponse
{
    /// <summary>
    /// Stays empty rather than null when the JSON has no models property.
    /// </summary>
    public List<ModelInfo> Models { get; set; } = new();
}

public class ModelInfo
{
    public string Key { get; set; } = "";
    public bool Available { get; set; }
}

public class ModelConfig
{
    public string PrimaryModel { get; set; } = "";
    public List<string> FallbackModels { get; set; } = new();
}

public class ProviderConfig
{
    public string Name { get; set; } = "";
    public string BaseUrl { get; set; } = "";
    public string ApiKey { get; set; } = "";
    public string Api { get; set; } = "";
    public List<ProviderModel> Models { get; set; } = new();
}

public class ProviderModel
{
    public string Name { get; set; } = "";
    public string Id { get; set; } = "";
    /// <summary>
    /// Nullable, so a setting that was never given stays distinct from 0 or false; the second test
    /// provider sets neither value.
    /// </summary>
    public int? ContextWindow { get; set; }
    public int? MaxTokens { get; set; }
    public bool? Reasoning { get; set; }
}

public class OpenClawFullConfig
{
    public ModelConfig Model { get; set; } = new();
    public List<ProviderConfig> Providers { get; set; } = new();
    public List<ChannelConfig> Channels { get; set; } = new();
    public string ParseError { get; set; } = "";
}

public class ChannelConfig
{
    public string Name { get; set; } = "";
    public bool Enabled { get; set; }
    /// <summary>
    /// Keyed by setting name, such as appId or clientSecret; the config window reads these with
    /// GetValueOrDefault and an empty default.
    /// </summary>
    public Dictionary<string, string> Properties { get; set; } = new();
}

/// <summary>
/// auth-profiles.json under agents/main/agent. The fields that this program does not use, such as
/// order and other profiles' tokens, are kept in Other and written back.
/// </summary>
public class AuthProfilesStore
{
    [JsonPropertyName("version")]
    public int Version { get; set; }

    [JsonPropertyName("profiles")]
    public Dictionary<string, AuthProfile> Profiles { get; set; } = new();

    /// <summary>
    /// Collects every top-level property other than version and profiles, for example lastGood, and
    /// the serializer writes it back unchanged.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Other { get; set; }
}

public class AuthProfile
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonPropertyName("provider")]
    public string Provider { get; set; } = "";

    /// <summary>
    /// A null Key writes no key property at all, so profiles that never had one don't gain a key
    /// set to null.
    /// </summary>
    [JsonPropertyName("key")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Key { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Other { get; set; }
}
