/*
 * Renders a dropdown of project users for one form question, backed by the cascading
 * FormSetService. Each parameter update re-reads the stored selection, but the database is queried
 * only when the project id or role changes. That query loads the options and the names of the
 * currently selected ids. Selected ids missing from the options still show, as disabled items
 * labelled with their stored name. Edits pass through SaveSingleAsync or SaveAsync to
 * SetQuestionValue, and _selected changes only after that call returns without throwing.
 */
using System.Linq;
using Dorrinor.Core.FormSetDC;
using Dorrinor.Core.Services;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;

namespace Dorrinor.FormSetLib.Components.Question;

public class DorrinorFormQuestionProjectUser : Base.Base
{
    /// <summary>
    /// Cache key for the last loaded option list, compared in OnParametersSetAsync to avoid
    /// repeating the queries.
    /// </summary>
    private (Guid ProjectId, string Role) _source;
    private List<ProjectUserOption> _users = [];
    /// <summary>
    /// Maps a user id string to display_name, or account when display_name is null, for the
    /// selected ids found at the last reload.
    /// </summary>
    private Dictionary<string, string> _previousNames = [];
    private IEnumerable<string> _selected = Array.Empty<string>();

    [Inject] private ILoggerFactory inj_loggerFactory { get; set; } = default!;
    [Inject] private IJSRuntime inj_jsRuntime { get; set; } = default!;
    [Inject] private ISnackbar inj_snackbar { get; set; } = default!;
    [Inject] private IDialogService inj_dialogService { get; set; } = default!;
    [Inject] private IStaticDataService inj_staticDataService { get; set; } = default!;
    [Inject] private IConfiguration inj_configuration { get; set; } = default!;
    [Inject] private IDbContextFactory<CubeDbContext> ContextFactory { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder) {
        // Nothing is rendered without a service or when TryGetQuestionStatus returns false.
        if (FormSetService == null || !FormSetService.TryGetQuestionStatus(Question, SubCardId)) return;

        __builder.OpenComponent<MudSelect<string>>(0);
        __builder.AddComponentParameter(1, "Label", Question.display_name);
        __builder.AddComponentParameter(2, "MultiSelection", Question.select_is_multiple_choice);
        // Both Value and SelectedValues are supplied so the same markup serves single and multiple
        // mode; Value is the first selected id, or null when none is selected.
        __builder.AddComponentParameter(3, "Value", _selected.FirstOrDefault());
        __builder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<string>(this, SaveSingleAsync));
        __builder.AddComponentParameter(5, "SelectedValues", _selected);
        __builder.AddComponentParameter(6, "SelectedValuesChanged", EventCallback.Factory.Create<IEnumerable<string>>(this, SaveAsync));
        __builder.AddComponentParameter(7, "Disabled", IsReadOnly || Question.is_disabled);
        __builder.AddComponentParameter(8, "Required", Question.is_required);
        __builder.AddComponentParameter(9, "Clearable", true);
        __builder.AddAttribute(10, "ChildContent", (RenderFragment)(__builder2 => {
            foreach (var user in _users)
            {
                __builder2.OpenComponent<MudSelectItem<string>>(11);
                __builder2.AddComponentParameter(12, "Value", user.Id.ToString());
                __builder2.AddAttribute(13, "ChildContent", (RenderFragment)(__builder3 => {
                    __builder3.AddContent(14, user.Name);
                }));
                __builder2.CloseComponent();
            }
            // Covers any stored id with no matching option, including non-Guid strings, so a saved
            // choice stays visible after the user leaves the role.
            foreach (var missing in _selected.Where(id => !_users.Any(b => b.Id.ToString() == id)))
            {
                __builder2.OpenComponent<MudSelectItem<string>>(15);
                __builder2.AddComponentParameter(16, "Value", missing);
                __builder2.AddComponentParameter(17, "Disabled", true);
                __builder2.AddAttribute(18, "ChildContent", (RenderFragment)(__builder3 => {
                    __builder3.AddContent(19, GetPreviousName(missing));
                    __builder3.AddMarkupContent(20, "（已不在当前角色中）");
                }));
                __builder2.CloseComponent();
            }
        }));
        __builder.CloseComponent();
    }

    [Parameter, EditorRequired] public form_question Question { get; set; } = default!;
    [Parameter] public Guid? SubCardId { get; set; }
    [Parameter] public bool IsReadOnly { get; set; }
    [CascadingParameter(Name = "FormSetService")] public IFormsetService? FormSetService { get; set; }

    protected override async Task OnParametersSetAsync() {
        await base.OnParametersSetAsync();
        if (FormSetService == null) return;

        (Guid ProjectId, string Role) source = (FormSetService.PatientEvent.project_id, ProjectUserOptions.GetRole(Question));
        // Refreshed on every parameter update, even when the option cache below is reused.
        _selected = (FormSetService.GetQuestionValue(Question, SubCardId) as IEnumerable<string> ?? Array.Empty<string>()).ToArray();

        // Same project and role: the options and names from the last load are kept.
        if (_source.ProjectId == source.ProjectId && _source.Role == source.Role) return;
        _source = source;
        var context = await ContextFactory.CreateDbContextAsync();
        try
        {
            _users = await ProjectUserOptions.LoadAsync(context, source.ProjectId, source.Role ?? "");
            // Ids that do not parse as Guids are dropped before querying; for example ["abc", a
            // valid Guid] queries one id, and "abc" later displays as itself.
            var ids = _selected.Where(id => Guid.TryParse(id, out _)).Select(Guid.Parse).ToList();
            _previousNames = await context.sys_user
                .Where(user => ids.Contains(user.id))
                .ToDictionaryAsync(user => user.id.ToString(), user => user.display_name ?? user.account);
        }
        finally
        {
            // Disposed in finally so the context is released even when a query throws.
            await context.DisposeAsync();
        }
    }

    /// <summary>
    /// Falls back to the raw id when no name was loaded for it.
    /// </summary>
    private string GetPreviousName(string id) => _previousNames.GetValueOrDefault(id, id);

    /// <summary>
    /// In multiple mode the change is ignored because SelectedValuesChanged already saves it; an
    /// empty or null single value saves an empty list.
    /// </summary>
    private Task SaveSingleAsync(string value) {
        return Question.select_is_multiple_choice
            ? Task.CompletedTask
            : SaveAsync(string.IsNullOrEmpty(value) ? Array.Empty<string>() : [value]);
    }

    private async Task SaveAsync(IEnumerable<string> values) {
        if (IsReadOnly || FormSetService == null) return;
        // A null argument becomes an empty list and duplicates are removed, so ["a","a","b"] saves
        // as ["a","b"].
        var selected = values?.Distinct().ToList() ?? [];
        try
        {
            await FormSetService.SetQuestionValue(Question, selected, SubCardId, true);
            _selected = selected;
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException is shown to the user; _selected keeps its old value,
            // so the select reverts on the next render.
            inj_snackbar.Add(ex.Message, Severity.Error);
        }
    }
}
