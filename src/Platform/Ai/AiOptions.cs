/*
 * Holds AI connection settings and resolves the values actually used from them. Explicit BaseUrl
 * and Model win; when either is blank it falls back to the preset that AiProviders.Find returns
 * for the Provider key. IsConfigured is true only when both resolved values are non-blank.
 * GetModelChain combines the resolved model with the comma list of fallbacks into an ordered list
 * of model ids without duplicates.
 */
using System;
using System.Collections.Generic;

namespace RenraTia.Platform.Ai;

/// <summary>
/// AI connection settings, bound from the "RenraTia:AI" configuration section
/// or from the stored setting.
/// </summary>
public class AiOptions
{
    /// <summary>
    /// A fresh instance reports enabled, including one built when no configuration section exists,
    /// yet with no Provider, BaseUrl or Model it is not configured.
    /// </summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// Provider preset key (see <see cref="AiProviders"/>): scnet, openai, deepseek, qwen,
    /// zhipu, ollama, custom. Fills BaseUrl/Model defaults; explicit BaseUrl/Model always win over the preset.
    /// </summary>
    public string? Provider { get; set; }

    /// <summary>
    /// Base URL of the OpenAI-compatible API, without a trailing "/chat/completions".
    /// Falls back to the Provider preset's URL.
    /// </summary>
    public string? BaseUrl { get; set; }

    public string? ApiKey { get; set; }

    /// <summary>Model id as named by the provider, e.g. "DeepSeek-V4.1-Flash". Falls back to the preset.</summary>
    public string? Model { get; set; }

    /// <summary>
    /// Comma-separated fallback model ids. The primary <see cref="Model"/> plus these form the failover chain.
    /// </summary>
    public string? FallbackModels { get; set; }

    /// <summary>Seconds before an in-flight completion is aborted. Default 60.</summary>
    public int TimeoutSeconds { get; set; } = 60;

    /// <summary>Sampling temperature.</summary>
    public double Temperature { get; set; } = 0.7;

    /// <summary>max_tokens sent to the provider; null lets the server default apply.</summary>
    public int? MaxTokens { get; set; }

    /// <summary>
    /// Custom system prompt.
    /// </summary>
    public string? SystemPrompt { get; set; }

    /// <summary>True when BaseUrl and Model (explicit or via Provider preset) can both resolve.</summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(GetEffectiveBaseUrl()) && !string.IsNullOrWhiteSpace(GetEffectiveModel());

    /// <summary>BaseUrl if set, otherwise the Provider preset's URL; trailing slashes trimmed.</summary>
    public string GetEffectiveBaseUrl()
    {
        // Example: with BaseUrl blank and Provider " DeepSeek ", this resolves to the deepseek
        // preset's URL; with an unknown Provider and no BaseUrl it yields null.
        var raw = !string.IsNullOrWhiteSpace(BaseUrl)
            ? BaseUrl.Trim()
            : AiProviders.Find(Provider)?.DefaultBaseUrl;
        // All trailing slashes are trimmed, so an explicit value ending in "/v1//" comes back
        // ending in "/v1"; null becomes an empty string, so callers never get null.
        return raw?.TrimEnd('/') ?? string.Empty;
    }

    /// <summary>Model if set, otherwise the Provider preset's default.</summary>
    public string GetEffectiveModel() =>
        (!string.IsNullOrWhiteSpace(Model) ? Model : AiProviders.Find(Provider)?.DefaultModel)?.Trim() ?? string.Empty;

    /// <summary>
    /// Ordered list of model ids to try: primary first, then <see cref="FallbackModels"/>
    /// entries that aren't already in the chain.
    /// </summary>
    public IReadOnlyList<string> GetModelChain()
    {
        var chain = new List<string>();
        var primary = GetEffectiveModel();
        // A blank resolved model is left out, so the chain can start with a fallback or be empty.
        if (!string.IsNullOrWhiteSpace(primary))
        {
            chain.Add(primary);
        }

        if (!string.IsNullOrWhiteSpace(FallbackModels))
        {
            // Example: primary "qwen-plus" and FallbackModels " qwen-max, ,qwen-plus,qwen-turbo"
            // give ["qwen-plus", "qwen-max", "qwen-turbo"], since entries are trimmed, empty ones
            // dropped and repeats skipped.
            foreach (var raw in FallbackModels.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            {
                // The duplicate check is case-sensitive, so "Qwen-Plus" would be added as a
                // separate entry after "qwen-plus".
                if (!chain.Contains(raw))
                {
                    chain.Add(raw);
                }
            }
        }

        return chain;
    }
}
