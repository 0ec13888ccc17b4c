/*
 * Brings in the namespaces the library draws on: Blazor components and forms, MudBlazor, Entity
 * Framework Core, JS interop, security, HTML sanitizing, Markdown and JSON. It also declares
 * Blazor-injected services and a database context factory, with an empty Execute method.
 */
using Dorrinor.Core.Services;
using Dorrinor.FormSetLib;
using Ganss.Xss;
using Markdig;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dorrinor.FormSetLib
{
    public class _Imports
    {
        /// <summary>
        /// The body is empty, so calling Execute has no effect.
        /// </summary>
        protected void Execute()
        {
        }

        /// <summary>
        /// The [Inject] attribute marks these properties for Blazor property injection from the
        /// service container. Being private, only this class's own members can reach them.
        /// </summary>
        [Inject] ILoggerFactory inj_loggerFactory { get; set; }
        [Inject] IJSRuntime inj_jsRuntime { get; set; }
        [Inject] ISnackbar inj_snackbar { get; set; }
        [Inject] IDialogService inj_dialogService { get; set; }
        [Inject] IStaticDataService inj_staticDataService { get; set; }
        [Inject] IConfiguration inj_configuration { get; set; }
        /// <summary>
        /// Each CreateDbContext call returns a new CubeDbContext that the caller owns and must
        /// dispose.
        /// </summary>
        [Inject] IDbContextFactory<Dorrinor.Models.CubeDbContext> ContextFactory { get; set; }
    }
}
