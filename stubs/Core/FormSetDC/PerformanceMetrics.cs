// 替身(stand-in):代替厂商 Dorrinor.Core.FormSetDC 中的性能指标类型,只含本库调用的成员。
// Stand-in for the maker's performance metric types.
namespace Dorrinor.Core.FormSetDC;

public enum PerformanceOperationType
{
    Initialization,
    DataCreation,
    RuleExecution,
    CompletionCalculation,
}

public class FormsetPerformanceMetrics
{
    public PerformanceOperationType OperationType { get; set; }
    public double ElapsedMilliseconds { get; set; }
    /// <summary>Keys read by the callers: FormSetName, TableCount, RecordCount, NewEntityCount, RuleCount, FormCount.</summary>
    public Dictionary<string, object>? Metadata { get; set; }
}
