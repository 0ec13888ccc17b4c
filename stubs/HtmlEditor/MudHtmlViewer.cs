// 替身(stand-in):代替厂商 Dorrinor.HtmlEditor 程序集中的 MudHtmlViewer 组件,只含本库使用的 Html 参数。
// Stand-in for the maker's MudHtmlViewer component: renders its Html as markup.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Dorrinor.HtmlEditor;

public class MudHtmlViewer : ComponentBase
{
    /// <summary>The HTML to show. It is rendered as is (the callers pass tip / label HTML from the form definition).</summary>
    [Parameter] public string Html { get; set; } = string.Empty;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mud-html-viewer");
        builder.AddContent(2, new MarkupString(Html ?? string.Empty));
        builder.CloseElement();
    }
}
