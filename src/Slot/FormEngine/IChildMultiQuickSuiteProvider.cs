using Dorrinor.Core.FormSetDC;
using Dorrinor.Models;

namespace Dorrinor.FormSetLib.Slot.FormEngine;

/// <summary>
/// 子多记录卡片「快捷添加套件」提供者（可选服务，由宿主注册；未注册时汇总面板不显示套件按钮）
/// </summary>
public interface IChildMultiQuickSuiteProvider
{
    /// <summary>
    /// 取父卡片（某条父记录下）可用的套件列表
    /// </summary>
    /// <param name="formSetService">表单集服务</param>
    /// <param name="parentCard">开启了子多记录汇总的父卡片</param>
    /// <param name="parentSubCardId">父记录 Id（父卡片本身不在多记录中时为 null）</param>
    Task<IReadOnlyList<ChildMultiQuickSuiteOption>> GetSuitesAsync(IFormsetService formSetService, form_card parentCard, Guid? parentSubCardId);

    /// <summary>
    /// 应用套件：在父卡片的子多记录卡片中批量新增记录并写入预设答案
    /// </summary>
    /// <param name="suiteId">套件 Id（ChildMultiQuickSuiteOption.Id）</param>
    /// <param name="formSetService">表单集服务</param>
    /// <param name="parentCard">父卡片</param>
    /// <param name="parentSubCardId">父记录 Id</param>
    Task ApplySuiteAsync(Guid suiteId, IFormsetService formSetService, form_card parentCard, Guid? parentSubCardId);
}
