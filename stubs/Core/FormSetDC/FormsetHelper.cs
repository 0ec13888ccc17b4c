// 替身(stand-in):代替厂商的 FormsetHelper(按患者事件取表单数据),只含本库调用的成员。
// Stand-in for the maker's static FormsetHelper.
using System.Runtime.CompilerServices;
using Dorrinor.Models;
using Microsoft.EntityFrameworkCore;

namespace Dorrinor.Core.FormSetDC;

/// <summary>
/// 静态入口拿不到依赖注入,数据库由 FormSetServiceFactory 的构造函数登记(<see cref="UseContextFactory"/>;
/// 调用方 DorrinorFormSetIndex 注入了该工厂,所以调用时已经登记)。登记过多个数据库(多个宿主或并行测试)时,
/// 从最近登记的开始依次查找该患者事件。
/// 返回的表单集记住它所属的患者事件,FormSetServiceFactory.Create(formSet) 据此建出属于该事件的服务。
/// </summary>
public static class FormsetHelper
{
    private static readonly object Gate = new();
    private static readonly List<WeakReference<IDbContextFactory<CubeDbContext>>> Factories = new();
    private static readonly ConditionalWeakTable<form_form_set, StrongBox<Guid>> EventOfFormSet = new();

    public static void UseContextFactory(IDbContextFactory<CubeDbContext> contextFactory)
    {
        lock (Gate)
        {
            Factories.RemoveAll(w => !w.TryGetTarget(out var f) || ReferenceEquals(f, contextFactory));
            Factories.Insert(0, new WeakReference<IDbContextFactory<CubeDbContext>>(contextFactory));
        }
    }

    /// <summary>
    /// <paramref name="type"/> 为 form_form_set 时返回该患者事件的表单集(含表单、卡片、题目);事件不存在时 null。
    /// </summary>
    public static async Task<object?> GetFormDataAsync(Type type, string patientEventId)
    {
        if (type != typeof(form_form_set))
            throw new NotSupportedException($"FormsetHelper 不支持的类型: {type.Name}");
        if (!Guid.TryParse(patientEventId, out var eventId))
            return null;

        List<IDbContextFactory<CubeDbContext>> factories;
        lock (Gate)
            factories = Factories.Select(w => w.TryGetTarget(out var f) ? f : null).OfType<IDbContextFactory<CubeDbContext>>().ToList();
        if (factories.Count == 0)
            throw new InvalidOperationException("FormsetHelper 尚无数据库:请先注册 AddDorrinorStubs 并创建 FormSetServiceFactory。");

        foreach (var factory in factories)
        {
            await using var db = await factory.CreateDbContextAsync();
            var patientEvent = await db.patient_event.AsNoTracking().FirstOrDefaultAsync(e => e.id == eventId);
            if (patientEvent == null)
                continue;
            var formSet = await FormsetService.LoadFormSetAsync(db, patientEvent.form_set_id);
            if (formSet != null)
                EventOfFormSet.AddOrUpdate(formSet, new StrongBox<Guid>(eventId));
            return formSet;
        }
        return null;
    }

    internal static Guid? GetPatientEventId(form_form_set formSet) =>
        EventOfFormSet.TryGetValue(formSet, out var box) ? box.Value : null;
}
