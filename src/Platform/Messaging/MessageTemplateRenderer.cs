/*
 * Renders and checks Scriban template text against a flat dictionary model. Each model key becomes
 * a global variable named exactly like the key, so {{ name }} reads model["name"].
 */
using System.Collections.Generic;
using Scriban;
using Scriban.Parsing;
using Scriban.Runtime;
using Volo.Abp;
using Volo.Abp.DependencyInjection;

namespace RenraTia.Platform.Messaging;

/// <summary>
/// 默认消息模板渲染器，基于 Scriban 模板引擎。
/// </summary>
public class MessageTemplateRenderer : IMessageTemplateRenderer, ITransientDependency
{
    /// <summary>
    /// Blank text renders to an empty string. Parse errors throw a business exception that carries
    /// every parser message joined with "; ". The text is parsed again on every call.
    /// </summary>
    public string Render(string templateText, IDictionary<string, object?> model)
    {
        if (string.IsNullOrWhiteSpace(templateText))
        {
            return string.Empty;
        }

        var template = Template.Parse(templateText);
        if (template.HasErrors)
        {
            throw new BusinessException("RenraTia:MessageTemplateSyntaxError")
                .WithData("Error", string.Join("; ", template.Messages));
        }

        // With StrictVariables off, an undefined variable renders as nothing instead of throwing.
        var context = new TemplateContext
        {
            StrictVariables = false
        };

        var scriptObject = new ScriptObject();
        foreach (var kv in model)
        {
            scriptObject[kv.Key] = kv.Value;
        }

        context.PushGlobal(scriptObject);
        return template.Render(context);
    }

    /// <summary>
    /// Parses the text the same way as Render without rendering it. Unlike Render, it treats blank
    /// text as invalid.
    /// </summary>
    public bool TryValidate(string templateText, out string? error)
    {
        if (string.IsNullOrWhiteSpace(templateText))
        {
            error = "Template content is empty.";
            return false;
        }

        var template = Template.Parse(templateText);
        if (template.HasErrors)
        {
            error = string.Join("; ", template.Messages);
            return false;
        }

        error = null;
        return true;
    }
}
