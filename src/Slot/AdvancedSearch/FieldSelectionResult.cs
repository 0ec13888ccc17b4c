/*
 * Holds the outcome of picking a field: the optional form question, its identifier and display
 * name.
 */
namespace Dorrinor.FormSetLib.Slot.AdvancedSearch;

/// <summary>
/// 字段选择结果
/// </summary>
public class FieldSelectionResult
{
    public Dorrinor.Models.form_question? Question { get; set; }
    public string FieldId { get; set; } = "";
    public string DisplayName { get; set; } = "";
}
