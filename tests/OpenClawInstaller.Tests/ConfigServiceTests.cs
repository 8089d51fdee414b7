/*
 * Exercises OpenClawConfigService against its real file paths. The tests cover a provider round
 * trip that keeps other auth profiles, primary-model availability before and after saving, refusal
 * of malformed config keys, and channel storage together with the gateway-token sync. Each test
 * drives the shared Instance and checks the files with ReadJson.
 */
using Xunit;

namespace OpenClawInstaller.Tests;

public class ConfigServiceTests : OpenClawTest
{
    private readonly OpenClawConfigService _service = OpenClawConfigService.Instance;

    /// <summary>
    /// The second model leaves ContextWindow and Reasoning unset, to check that optional fields
    /// stay absent.
    /// </summary>
    private static ProviderConfig TestProvider() => new()
    {
        Name = "testprov",
        BaseUrl = "http://127.0.0.1:9/v1",
        ApiKey = "sk-test",
        Api = "openai-completions",
        Models =
        {
            new ProviderModel { Name = "chat", Id = "test-chat", ContextWindow = 64000, Reasoning = false },
            new ProviderModel { Name = "reasoner", Id = "test-reasoner" },
        },
    };

    [Fact]
    public async Task ProviderIsSavedListedAndDeleted()
    {
        Directory.CreateDirectory(OpenClawConfigService.AgentsMainAgentDir);
        // A token profile for another provider and the unmapped top-level lastGood are written
        // first; the assertions below check that both survive the provider save.
        File.WriteAllText(OpenClawConfigService.AuthProfilesPath,
            """{"version":1,"profiles":{"other:default":{"type":"token","provider":"other","token":"tok"}},"lastGood":{"other":"other:default"}}""");
        Assert.Empty(await _service.SaveProviderAsync(TestProvider()));
        var authProfiles = ReadJson(OpenClawConfigService.AuthProfilesPath);
        Assert.Equal("tok", (string?)authProfiles["profiles"]?["other:default"]?["token"]);
        Assert.Equal("other:default", (string?)authProfiles["lastGood"]?["other"]);

        var provider = Assert.Single((await _service.ReadFullConfigAsync()).Providers);
        Assert.Equal("testprov", provider.Name);
        Assert.Equal("sk-test", provider.ApiKey);
        Assert.Equal(new[] { "test-chat", "test-reasoner" }, provider.Models.Select(m => m.Id));
        Assert.Equal(64000, provider.Models[0].ContextWindow);
        // Saving a provider also creates its testprov:default profile with type api_key.
        Assert.Equal("api_key", (string?)ReadJson(OpenClawConfigService.AuthProfilesPath)["profiles"]?["testprov:default"]?["type"]);

        var models = await _service.ListAvailableModelsAsync();
        // Models are listed under provider/modelId keys.
        Assert.Contains(models, m => m.Key == "testprov/test-chat" && m.Available);

        Assert.True(await _service.DeleteProviderAsync("testprov"));
        // Deletion removes the provider from both the main config file and the models file.
        Assert.Null(ReadJson(OpenClawConfigService.ConfigPath)["models"]?["providers"]?["testprov"]);
        Assert.Null(ReadJson(OpenClawConfigService.ModelsPath)["providers"]?["testprov"]);
        Assert.DoesNotContain(await _service.ListAvailableModelsAsync(), m => m.Key == "testprov/test-chat");
    }

    [Fact]
    public async Task PrimaryModelIsAvailableOnlyOnceSaved()
    {
        // With nothing configured, the check fails and sets this exact LastError text.
        Assert.False(await _service.IsCurrentModelAvailableAsync());
        Assert.Equal("No primary model configured", _service.LastError);

        Assert.Empty(await _service.SaveProviderAsync(TestProvider()));
        Assert.Empty(await _service.SaveModelConfigAsync(new ModelConfig
        {
            PrimaryModel = "testprov/test-chat",
            FallbackModels = { "testprov/test-reasoner" },
        }));

        Assert.True(await _service.IsCurrentModelAvailableAsync());
        var model = (await _service.ReadFullConfigAsync()).Model;
        Assert.Equal("testprov/test-chat", model.PrimaryModel);
        Assert.Equal(new[] { "testprov/test-reasoner" }, model.FallbackModels);

        // Fallbacks in the older form, one space-joined string.
        File.WriteAllText(OpenClawConfigService.ConfigPath,
            """{"agents":{"defaults":{"model":{"primary":"a/b","fallbacks":"c/d e/f"}}}}""");
        Assert.Equal(new[] { "c/d", "e/f" }, (await _service.ReadFullConfigAsync()).Model.FallbackModels);
    }

    [Fact]
    public async Task ConfigSetRefusesKeysThatAreNotDottedNames()
    {
        // A key holding a space and a semicolon is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => _service.cmdConfigSetAsync("tools.profile full; rm", "x"));
    }

    [Fact]
    public async Task ChannelsAreSavedAndDingTalkGetsTheGatewayToken()
    {
        // An empty appId is stored as an empty string here, unlike CreateChannel in the window,
        // which drops it. The secret holds quotes, a tab and backslashes and must come back byte
        // for byte.
        Assert.Empty(await _service.SaveChannelAsync(new ChannelConfig
        {
            Name = "feishu",
            Enabled = true,
            Properties = { ["appId"] = "", ["appSecret"] = "a \"quoted\"\tsecret \\\"c:\\dir\\" },
        }));
        var feishu = (await _service.ReadFullConfigAsync()).Channels.Single(c => c.Name == "feishu");
        Assert.True(feishu.Enabled);
        Assert.Equal("", feishu.Properties["appId"]);
        Assert.Equal("a \"quoted\"\tsecret \\\"c:\\dir\\", feishu.Properties["appSecret"]);

        var logs = new List<string>();
        Assert.False(await _service.IsDingTalkPluginInstalledAsync());
        // In the test environment the plugin install fails, and a log line starts with the failure
        // message.
        Assert.False(await _service.InstallDingTalkPluginAsync(logs.Add));
        Assert.Contains(logs, l => l.StartsWith("钉钉插件安装失败"));

        File.WriteAllText(OpenClawConfigService.ConfigPath,
            """{"gateway":{"auth":{"mode":"token","token":"tok-123"}},"channels":{"dingtalk-connector":{"enabled":true,"clientId":"id"}}}""");
        await _service.SyncGatewayTokenToDingtalkAsync();
        var dingTalk = ReadJson(OpenClawConfigService.ConfigPath)["channels"]!["dingtalk-connector"]!;
        Assert.Equal("tok-123", (string?)dingTalk["gatewayToken"]);
        Assert.Equal("id", (string?)dingTalk["clientId"]);
    }
}
