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
// The null-forgiving operator only silences the nullable warning; a missing "Cube" connection
// string still passes null here.
builder.Services.AddDorrinorStubs(builder.Configuration.GetConnectionString("Cube")!);
builder.Services.AddCascadingAuthenticationState();

var app = builder.Build();

// 每次启动使用一个全新的 SQLite 文件,并载入示例表单集
await using (var db = await app.Services.GetRequiredService<IDbContextFactory<CubeDbContext>>().CreateDbContextAsync())
{
    // Dropping first matters: EnsureCreatedAsync does nothing when the database already exists, so
    // old rows or an outdated schema would otherwise survive into the sample load.
    await db.Database.EnsureDeletedAsync();
    await db.Database.EnsureCreatedAsync();
    await SampleDataLoader.LoadAsync(db, Path.Combine(app.Environment.ContentRootPath, "SampleData", "sample-formset.json"));
}

app.UseFormSetLibStaticFiles();
// 文件题把上传写到 {当前目录}/wwwroot/uploads,展示与预览读 /uploads/{文件名}。上传目录不入库,启动时 wwwroot 可能还不存在
// (此时 Web 根目录不提供任何文件),所以单独提供该目录
var uploads = Directory.CreateDirectory(Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "uploads")).FullName;
app.UseStaticFiles(new StaticFileOptions { FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(uploads), RequestPath = "/uploads" });
// 路由放在静态文件之后:.gltf/.glb 等由 UseFormSetLibStaticFiles 按其 MIME 类型提供,而不是先匹配到 MapStaticAssets 的端点
app.UseRouting();
app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();

app.Run();
