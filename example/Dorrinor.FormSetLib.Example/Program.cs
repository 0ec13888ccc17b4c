using Dorrinor.FormSetLib.Example.Components;
using Dorrinor.FormSetLib.Extensions;
using Dorrinor.Models;
using Dorrinor.Stubs;
using MudBlazor;
using Microsoft.EntityFrameworkCore;
using MudBlazor.Services;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddMudServices();
// 示例:appsettings.json 的 DorrinorUI:Components 可指向 MudBlazor 组件
builder.Services.AddDorrinorSlots(null, typeof(MudAlert).Assembly);
builder.Services.AddDorrinorTheme(builder.Configuration);
builder.Services.AddDorrinorStubs(builder.Configuration.GetConnectionString("Cube")!);
builder.Services.AddCascadingAuthenticationState();

var app = builder.Build();

// 每次启动使用一个全新的 SQLite 文件
using (var db = app.Services.GetRequiredService<IDbContextFactory<CubeDbContext>>().CreateDbContext())
{
    db.Database.EnsureDeleted();
    db.Database.EnsureCreated();
}

app.UseFormSetLibStaticFiles();
app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();

app.Run();
