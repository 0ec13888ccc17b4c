using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace Dorrinor.FormSetLib.Components;

/// <summary>
/// 题目提示标签：当题目配置为 is_tip_label 时，以小号提示条的形式显示 label_text（纯文本）
/// </summary>
public class DorrinorQuestionTipLabel : ComponentBase
{
    /// <summary>
    /// 提示文字，为空时不渲染
    /// </summary>
    [Parameter]
    public string? LabelText { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Null, empty or whitespace-only text renders nothing at all, not even the container div.
        if (string.IsNullOrWhiteSpace(LabelText)) return;

        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "dorrinor-question-tip-label");
        __builder.AddAttribute(2, "style", "display:inline-flex; align-items:flex-start; gap:4px; margin:2px 0 6px; padding:2px 8px; border-radius:4px; background-color:#fff8e1; color:#8d6e63; font-size:12px; line-height:18px;");

        __builder.OpenComponent<MudIcon>(3);
        __builder.AddComponentParameter(4, "Icon", Icons.Material.Outlined.Info);
        __builder.AddComponentParameter(5, "Color", Color.Warning);
        __builder.AddComponentParameter(6, "Size", Size.Small);
        __builder.AddComponentParameter(7, "Style", "flex-shrink:0; margin-top:1px;");
        __builder.CloseComponent();

        __builder.OpenElement(8, "span");
        __builder.AddAttribute(9, "style", "white-space:pre-wrap; word-break:break-word;");
        // Trim removes leading and trailing blank lines. The pre-wrap style above still keeps any
        // line breaks inside the text.
        __builder.AddContent(10, LabelText.Trim());
        __builder.CloseElement();

        __builder.CloseElement();
    }
}
