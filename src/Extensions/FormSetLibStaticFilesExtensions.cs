/*
 * Adds the static file middleware with a content type provider that extends the default extension
 * map with four 3D and asset types. The static file middleware does not serve an extension absent
 * from its map by default, so this call is needed for such files to be served.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.StaticFiles;

namespace Dorrinor.FormSetLib.Extensions;

/// <summary>
/// FormSetLib 静态文件中间件注册扩展
/// </summary>
public static class FormSetLibStaticFilesExtensions
{
    /// <summary>
    /// 启用包含正确 MIME 映射（.gltf/.glb/.env/.dds）的静态文件中间件。
    /// 引用了 Dorrinor.FormSetLib 的项目应调用本方法代替默认 UseStaticFiles。
    /// </summary>
    public static IApplicationBuilder UseFormSetLibStaticFiles(this IApplicationBuilder app)
    {
        var provider = new FileExtensionContentTypeProvider();
        provider.Mappings[".gltf"] = "model/gltf+json";
        provider.Mappings[".glb"] = "model/gltf-binary";
        provider.Mappings[".env"] = "application/octet-stream";
        provider.Mappings[".dds"] = "image/vnd.ms-dds";

        // Only the content type provider is replaced; every other StaticFileOptions setting keeps
        // its default.
        app.UseStaticFiles(new StaticFileOptions
        {
            ContentTypeProvider = provider
        });

        return app;
    }
}
