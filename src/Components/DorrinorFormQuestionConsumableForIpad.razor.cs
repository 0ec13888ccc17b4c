/*
 * A partial Blazor form-question component class declaring its inputs: the required question
 * record, the adaptive device type and whether it is drawn inside a table.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Dorrinor.Core.FormSetDC;
using Dorrinor.Models;
using Dorrinor.FormSetLib.Enums;
using Dorrinor.Core.Services;
using Dorrinor.FormSetLib.Helper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Components.Rendering;
using Dorrinor.Core.Helper;
using System.Text.Json.Nodes;
using System.Text.Json;
using System;
using Dorrinor.HtmlEditor;
using Dorrinor.FormSetLib.Helper.TableHelper;
using Microsoft.EntityFrameworkCore;


namespace Dorrinor.FormSetLib.Components
{
    public partial class DorrinorFormQuestionConsumableForIpad : Base, IAsyncDisposable
    {
        /// <summary>
        /// 题目信息
        /// </summary>
        [Parameter, EditorRequired]
        public form_question Question { get; set; } = default!;
        /// <summary>
        /// Set by the parent; when it is not supplied, it is the enum's zero value.
        /// </summary>
        [Parameter]
        public AdaptiveDeviceType AdaptiveDeviceType { get; set; }

        /// <summary>
        /// False unless the parent marks the question as shown inside a table.
        /// </summary>
        [Parameter]
        public bool IsInTable { get; set; }

    }
}
