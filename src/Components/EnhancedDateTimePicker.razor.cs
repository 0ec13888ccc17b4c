using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace Dorrinor.FormSetLib.Components;

/// <summary>
/// 增强日期时间选择器：按 DateTimeFormat 自动组合 MudDatePicker 与 MudTimePicker。
/// <para>yyyy → 只选年；yyyy-MM → 只选年月；yyyy-MM-dd → 选日期；含 HH:mm → 另加时间选择器；仅 HH:mm → 只选时间（日期取当天或原值日期）。</para>
/// <para>日期与时间组合后通过 OnValueChanged 回传。</para>
/// </summary>
public class EnhancedDateTimePicker : ComponentBase
{
    private const string CalendarIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 3h-1V1h-2v2H7V1H5v2H4c-1.1 0-2 .9-2 2v16c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm0 18H4V8h16v13z\"/>";
    private const string ClockIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M11.99 2C6.47 2 2 6.48 2 12s4.47 10 9.99 10C17.52 22 22 17.52 22 12S17.52 2 11.99 2zM12 20c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8zm.5-13H11v6l5.25 3.15.75-1.23-4.5-2.67z\"/>";

    /// <summary>当前值</summary>
    [Parameter] public DateTime? Value { get; set; }

    /// <summary>显示格式（已标准化的 .NET 格式，如 yyyy-MM-dd HH:mm:ss）</summary>
    [Parameter] public string? DateTimeFormat { get; set; } = "yyyy-MM-dd";

    /// <summary>是否禁用</summary>
    [Parameter] public bool IsDisabled { get; set; }

    /// <summary>是否显示日历/时钟图标</summary>
    [Parameter] public bool ShowIcon { get; set; }

    /// <summary>标题文字（为空则不显示标题行）</summary>
    [Parameter] public string? DisplayText { get; set; }

    /// <summary>占位提示</summary>
    [Parameter] public string? Placeholder { get; set; }

    /// <summary>是否在标题前显示必填星号</summary>
    [Parameter] public bool ShowRequired { get; set; }

    /// <summary>值变化回调（日期与时间组合后的值；清空时为 null）</summary>
    [Parameter] public EventCallback<DateTime?> OnValueChanged { get; set; }

    /// <summary>其余 HTML 属性（如 class、style），附加到最外层容器</summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public Dictionary<string, object>? AdditionalAttributes { get; set; }

    /// <summary>尚未选日期时先选的时间，等待日期选定后再组合</summary>
    private TimeSpan? _pendingTime;

    /// <summary>
    /// A null or blank format falls back to yyyy-MM-dd.
    /// </summary>
    private string Format => string.IsNullOrWhiteSpace(DateTimeFormat) ? "yyyy-MM-dd" : DateTimeFormat.Trim();

    /// <summary>
    /// Both H and h count as a time part, but the time picker always shows 24-hour HH:mm.
    /// </summary>
    private bool HasTimePart => Format.IndexOfAny(['H', 'h']) >= 0;

    private bool HasDatePart => Format.IndexOfAny(['y', 'M', 'd']) >= 0;

    private bool HasSecondPart => Format.Contains('s');

    /// <summary>日期部分的格式（去掉时间部分）</summary>
    private string DateFormatPart
    {
        get
        {
            var index = Format.IndexOfAny(['H', 'h']);
            // Cut at the first H/h and strip trailing separators. For example, "yyyy-MM-dd HH:mm"
            // gives "yyyy-MM-dd" and "yyyy/MM/ddTHH:mm" gives "yyyy/MM/dd". An empty result falls
            // back to yyyy-MM-dd.
            var datePart = index < 0 ? Format : Format[..index].TrimEnd(' ', 'T', '-', '/', '.');
            return string.IsNullOrWhiteSpace(datePart) ? "yyyy-MM-dd" : datePart;
        }
    }

    /// <summary>
    /// For example, "yyyy" opens on the year view and, with FixMonth and FixDay, picking a year
    /// yields January 1 of that year.
    /// </summary>
    private bool IsYearOnly => DateFormatPart.Contains('y') && !DateFormatPart.Contains('M') && !DateFormatPart.Contains('d');

    private bool IsYearMonth => DateFormatPart.Contains('y') && DateFormatPart.Contains('M') && !DateFormatPart.Contains('d');

    protected override void OnParametersSet()
    {
        // 外部已有值时，不再保留待组合的时间
        if (Value.HasValue) _pendingTime = null;
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        // The class entry is dropped here and merged on the next line, so a caller's class is
        // appended to "enhanced-datetime-picker" rather than replacing it.
        __builder.AddMultipleAttributes(1, AdditionalAttributes?
            .Where(item => !string.Equals(item.Key, "class", StringComparison.OrdinalIgnoreCase)));
        __builder.AddAttribute(2, "class", ("enhanced-datetime-picker " + GetExtraClass()).Trim());

        if (!string.IsNullOrWhiteSpace(DisplayText))
        {
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "enhanced-datetime-picker__label");
            __builder.AddAttribute(5, "style", "margin-bottom:4px;");
            if (ShowRequired)
            {
                __builder.AddMarkupContent(6, "<span style=\"color:red\">* </span>");
            }
            __builder.AddContent(7, DisplayText);
            __builder.CloseElement();
        }

        __builder.OpenElement(8, "div");
        __builder.AddAttribute(9, "style", "display:flex; align-items:center; gap:8px;");

        if (HasDatePart)
        {
            __builder.OpenElement(10, "div");
            __builder.AddAttribute(11, "style", "flex:1 1 auto; min-width:140px;");
            __builder.OpenComponent<MudDatePicker>(12);
            __builder.AddComponentParameter(13, "Date", Value?.Date);
            __builder.AddComponentParameter(14, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, OnDateChanged));
            __builder.AddComponentParameter(15, "DateFormat", DateFormatPart);
            __builder.AddComponentParameter(16, "OpenTo", IsYearOnly ? OpenTo.Year : IsYearMonth ? OpenTo.Month : OpenTo.Date);
            if (IsYearOnly)
            {
                __builder.AddComponentParameter(17, "FixMonth", 1);
            }
            if (IsYearOnly || IsYearMonth)
            {
                __builder.AddComponentParameter(18, "FixDay", 1);
            }
            __builder.AddComponentParameter(19, "Placeholder", Placeholder ?? "请选择日期");
            __builder.AddComponentParameter(20, "Disabled", IsDisabled);
            __builder.AddComponentParameter(21, "Required", ShowRequired);
            __builder.AddComponentParameter(22, "Clearable", !IsDisabled);
            __builder.AddComponentParameter(23, "AutoClose", true);
            __builder.AddComponentParameter(24, "ShowToolbar", false);
            __builder.AddComponentParameter(25, "Adornment", ShowIcon ? Adornment.End : Adornment.None);
            __builder.AddComponentParameter(26, "AdornmentIcon", CalendarIcon);
            __builder.AddComponentParameter(27, "AdornmentColor", Color.Primary);
            __builder.CloseComponent();
            __builder.CloseElement();
        }

        if (HasTimePart)
        {
            __builder.OpenElement(28, "div");
            __builder.AddAttribute(29, "style", HasDatePart ? "flex:0 0 120px;" : "flex:1 1 auto; min-width:110px;");
            __builder.OpenComponent<MudTimePicker>(30);
            __builder.AddComponentParameter(31, "Time", Value?.TimeOfDay ?? _pendingTime);
            __builder.AddComponentParameter(32, "TimeChanged", EventCallback.Factory.Create<TimeSpan?>(this, OnTimeChanged));
            __builder.AddComponentParameter(33, "AmPm", false);
            __builder.AddComponentParameter(34, "TimeFormat", "HH:mm");
            __builder.AddComponentParameter(35, "Placeholder", HasDatePart ? "请选择时间" : Placeholder ?? "请选择时间");
            __builder.AddComponentParameter(36, "Disabled", IsDisabled);
            __builder.AddComponentParameter(37, "Required", ShowRequired);
            // With a date part, only clearing the date clears the value. The time picker offers
            // clearing only in time-only mode.
            __builder.AddComponentParameter(38, "Clearable", !IsDisabled && !HasDatePart);
            __builder.AddComponentParameter(39, "AutoClose", true);
            __builder.AddComponentParameter(40, "Adornment", ShowIcon ? Adornment.End : Adornment.None);
            __builder.AddComponentParameter(41, "AdornmentIcon", ClockIcon);
            __builder.AddComponentParameter(42, "AdornmentColor", Color.Primary);
            __builder.CloseComponent();
            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.CloseElement();
    }

    private string GetExtraClass() =>
        AdditionalAttributes != null && AdditionalAttributes.TryGetValue("class", out var css) ? css?.ToString() ?? "" : "";

    /// <summary>
    /// 日期变化：与已有/待定的时间组合后回传
    /// </summary>
    private async Task OnDateChanged(DateTime? date)
    {
        if (IsDisabled) return;

        if (date == null)
        {
            _pendingTime = null;
            await RaiseAsync(null);
            return;
        }

        // Time comes from the current value, then a time picked before any date, then midnight. A
        // format without a time part always yields midnight.
        var time = HasTimePart ? Value?.TimeOfDay ?? _pendingTime ?? TimeSpan.Zero : TimeSpan.Zero;
        _pendingTime = null;
        await RaiseAsync(date.Value.Date + time);
    }

    /// <summary>
    /// 时间变化：与已有日期组合；还没有日期时先暂存，待选定日期后组合
    /// </summary>
    private async Task OnTimeChanged(TimeSpan? time)
    {
        if (IsDisabled) return;

        // Seconds are never picked. They are carried over from the current value only when the
        // format shows them. Example: value 10:30:45, format HH:mm:ss, picking 11:15 gives
        // 11:15:45. Without 's' in the format, seconds become 0.
        var seconds = HasSecondPart && Value.HasValue ? Value.Value.Second : 0;
        var normalized = time.HasValue ? new TimeSpan(time.Value.Hours, time.Value.Minutes, seconds) : (TimeSpan?)null;

        // A time-only format with no value builds on today. With a date part but no date yet, the
        // time is parked in _pendingTime and nothing is raised.
        DateTime? baseDate = Value?.Date ?? (HasDatePart ? null : DateTime.Today);
        if (baseDate == null)
        {
            _pendingTime = normalized;
            return;
        }

        // Clearing the time in time-only mode clears the whole value. With a date part, a cleared
        // time becomes midnight on the same date.
        if (normalized == null && !HasDatePart)
        {
            await RaiseAsync(null);
            return;
        }

        await RaiseAsync(baseDate.Value + (normalized ?? TimeSpan.Zero));
    }

    private async Task RaiseAsync(DateTime? value)
    {
        // An unchanged value is not raised again, so a picker echoing the bound value causes no
        // extra callback.
        if (value == Value) return;
        await OnValueChanged.InvokeAsync(value);
    }
}
