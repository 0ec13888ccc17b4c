// 替身(stand-in):代替厂商的表单集服务工厂,只含本库调用的成员。
// Stand-in for the maker's FormSetServiceFactory (registered scoped by AddDorrinorStubs).
using Dorrinor.Models;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.EntityFrameworkCore;

namespace Dorrinor.Core.FormSetDC;

public class FormSetServiceFactory
{
    private readonly IDbContextFactory<CubeDbContext> _contextFactory;
    private readonly AuthenticationStateProvider? _authenticationStateProvider;

    public FormSetServiceFactory(IDbContextFactory<CubeDbContext> contextFactory, AuthenticationStateProvider? authenticationStateProvider = null)
    {
        _contextFactory = contextFactory;
        _authenticationStateProvider = authenticationStateProvider;
        // 静态的 FormsetHelper 经此得知数据库(DorrinorFormSetIndex 注入本工厂后才调用 FormsetHelper)
        FormsetHelper.UseContextFactory(contextFactory);
    }

    /// <summary>
    /// 为一个已加载的表单集建服务(DorrinorFormSetIndex:之后调用 LoadStructureAsync)。
    /// 表单集若由 FormsetHelper.GetFormDataAsync 按患者事件取得,服务就属于该事件;否则没有事件,只在内存中填写。
    /// </summary>
    public IFormsetService Create(form_form_set formSet) =>
        new FormsetService(_contextFactory, FormsetHelper.GetPatientEventId(formSet) ?? Guid.Empty, formSet, GetUserNameAsync);

    /// <summary>按患者事件建服务并加载;事件或其表单集不存在时返回 null。</summary>
    public async Task<IFormsetService?> CreateAsync(Guid patientEventId, Action<FormsetPerformanceMetrics>? cb = null)
    {
        form_form_set? formSet;
        await using (var db = await _contextFactory.CreateDbContextAsync())
        {
            var patientEvent = await db.patient_event.AsNoTracking().FirstOrDefaultAsync(e => e.id == patientEventId);
            formSet = patientEvent == null ? null : await FormsetService.LoadFormSetAsync(db, patientEvent.form_set_id);
        }
        if (formSet == null)
            return null;

        var service = new FormsetService(_contextFactory, patientEventId, formSet, GetUserNameAsync);
        if (cb != null)
            service.PerformanceMetricsUpdated += cb;
        await service.LoadStructureAsync(formSet.id);
        return service;
    }

    /// <summary>当前登录用户名(记录的创建人/修改人);取不到时为 null。</summary>
    private async Task<string?> GetUserNameAsync()
    {
        if (_authenticationStateProvider == null)
            return null;
        try
        {
            var state = await _authenticationStateProvider.GetAuthenticationStateAsync();
            return state.User.Identity?.IsAuthenticated == true ? state.User.Identity.Name : null;
        }
        catch (InvalidOperationException)
        {
            return null; // 服务端渲染尚未设置认证状态
        }
    }
}
