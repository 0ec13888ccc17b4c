/*
 * Starts a real web host on a free local port over a temporary folder holding one small file per
 * 3D model extension, applies UseFormSetLibStaticFiles, and checks the Content-Type each file is
 * served with.
 */
using Dorrinor.FormSetLib.Extensions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;

namespace Dorrinor.FormSetLib.Tests;

public class StaticFilesTests
{
    [Fact]
    public async Task Library_static_files_serve_the_3D_model_types()
    {
        // The same temporary folder serves as content root and web root, so the files are served
        // from the site root.
        var root = Directory.CreateTempSubdirectory().FullName;
        foreach (var ext in new[] { "gltf", "glb", "env", "dds" })
            File.WriteAllText(Path.Combine(root, "model." + ext), "x");
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = root, WebRootPath = root });
        // Port 0 lets the system pick a free port; app.Urls gives the bound address once
        // StartAsync has run.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var app = builder.Build();
        app.UseFormSetLibStaticFiles();
        await app.StartAsync();

        using var client = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };
        // Returns only the media type, without parameters, or null when the response has no
        // Content-Type.
        async Task<string?> TypeOf(string file) => (await client.GetAsync(file)).Content.Headers.ContentType?.MediaType;
        Assert.Equal("model/gltf+json", await TypeOf("/model.gltf"));
        Assert.Equal("model/gltf-binary", await TypeOf("/model.glb"));
        Assert.Equal("application/octet-stream", await TypeOf("/model.env"));
        Assert.Equal("image/vnd.ms-dds", await TypeOf("/model.dds"));
        await app.StopAsync();
    }
}
