/*
 * Lists the known OpenAI-compatible provider presets and looks one up by key. Find trims and
 * lowercases the key and then compares it with == against each preset key, so lookups succeed only
 * because every key in the list is lowercase. A blank or unknown key gives null. AiOptions calls
 * Find only to fill a base URL or model that it leaves blank. NameKey forms a localization key
 * from the key, e.g. "Ai:Provider:qwen", and only the ollama and custom presets clear NeedsApiKey.
 */
using System.Collections.Generic;
using System.Linq;

namespace RenraTia.Platform.Ai;

/// <summary>
/// One preset entry for a known OpenAI-compatible provider. Picking a preset fills in
/// the base URL and a default model; either can still be overridden on <see cref="AiOptions"/>.
/// </summary>
public class AiProviderPreset
{
    /// <summary>Stable key, e.g. "openai", as stored in <see cref="AiOptions.Provider"/>.</summary>
    public string Key { get; set; } = null!;

    /// <summary>Localization key for the display name.</summary>
    public string NameKey => "Ai:Provider:" + Key;

    /// <summary>
    /// Empty for the custom preset, so choosing custom alone leaves AiOptions unconfigured until
    /// BaseUrl and Model are set explicitly.
    /// </summary>
    public string DefaultBaseUrl { get; set; } = null!;

    /// <summary>
    /// Also empty for custom; for the other presets this is the model used whenever AiOptions.Model
    /// is blank.
    /// </summary>
    public string DefaultModel { get; set; } = null!;

    /// <summary>Whether an API key is required.</summary>
    public bool NeedsApiKey { get; set; } = true;
}

/// <summary>Known providers, all OpenAI-compatible.</summary>
public static class AiProviders
{
    /// <summary>
    /// Preset match is case-insensitive; an unknown or empty <paramref name="key"/> returns null
    /// and callers fall back to whatever BaseUrl/Model are set explicitly.
    /// </summary>
    public static AiProviderPreset? Find(string? key)
        => string.IsNullOrWhiteSpace(key) ? null : All.FirstOrDefault(x => x.Key == key.Trim().ToLowerInvariant());

    /// <summary>
    /// Default endpoints and models per provider; they are starting points and can be overridden.
    /// </summary>
    public static readonly IReadOnlyList<AiProviderPreset> All =
    [
        new() { Key = "scnet", DefaultBaseUrl = "https://api.scnet.cn/api/llm/v1", DefaultModel = "DeepSeek-V4.1-Flash" },
        new() { Key = "openai", DefaultBaseUrl = "https://api.openai.com/v1", DefaultModel = "gpt-4o-mini" },
        new() { Key = "deepseek", DefaultBaseUrl = "https://api.deepseek.com/v1", DefaultModel = "deepseek-chat" },
        new() { Key = "qwen", DefaultBaseUrl = "https://dashscope.aliyuncs.com/compatible-mode/v1", DefaultModel = "qwen-plus" },
        new() { Key = "zhipu", DefaultBaseUrl = "https://open.bigmodel.cn/api/paas/v4", DefaultModel = "glm-4-flash" },
        new() { Key = "ollama", DefaultBaseUrl = "http://localhost:11434/v1", DefaultModel = "qwen2.5:7b", NeedsApiKey = false },
        new() { Key = "custom", DefaultBaseUrl = "", DefaultModel = "", NeedsApiKey = false },
    ];
}
