/*
 * Shows one sub-card's form questions in a MudBlazor dialog, asking FormSetService for each
 * question's visibility and value and formatting that value by data type. EnterEdit closes with
 * Ok(true) for the caller to act on, while Close cancels.
 */
using Dorrinor.Core.FormSetDC;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Dorrinor.FormSetLib.Dialog
{
    public partial class DorrinorFormCardMultiViewDialog
    {
        [CascadingParameter] private IMudDialogInstance MudDialog { get; set; }

        [Parameter] public IFormsetService FormSetService { get; set; }

        [Parameter] public List<form_question> SortedQuestions { get; set; } = new();

        [Parameter] public Guid? SubCardId { get; set; }

        [Parameter] public bool IsReadOnly { get; set; }

        private void EnterEdit()
        {
            MudDialog.Close(DialogResult.Ok(true));
        }

        private void Close()
        {
            MudDialog.Cancel();
        }

        /// <summary>
        /// Without a service, every question counts as hidden.
        /// </summary>
        private bool IsQuestionVisible(form_question question)
        {
            // 使用 FormSetService 计算可见性
            return FormSetService?.TryGetQuestionStatus(question, SubCardId) ?? false;
        }

        private string GetDisplayValue(form_question question)
        {
            // 使用 FormSetService 获取问题值
            var value = FormSetService?.GetQuestionValue(question, SubCardId);

            // A null value, including one caused by a missing service, displays as a dash.
            if (value == null)
                return "-";

            // A typed branch applies only when the value has the matching runtime type; otherwise
            // the value falls through to trimmed ToString.
            return question.data_type switch
            {
                "日期" when value is DateTime dateValue => dateValue.ToString(question.date_format ?? "yyyy-MM-dd"),
                "选择" when value is IEnumerable<string> selectedValues => string.Join(", ", selectedValues),
                "文件" when value is IEnumerable<string> files => $"共 {files.Count()} 个文件",
                "数值" when value is decimal numValue => FormatNumber(numValue),
                _ => value.ToString()?.Trim() ?? "-"
            };
        }

        private string FormatNumber(decimal value)
        {
            var str = value.ToString();
            // Only text with a decimal point loses trailing zeros: 12.500 becomes 12.5, 3.00
            // becomes 3, and 100 stays 100.
            return str.Contains('.') ? str.TrimEnd('0').TrimEnd('.') : str;
        }
    }
}
