#nullable enable
using Dorrinor.HtmlEditor;
using Dorrinor.FormSetLib.Base;
using Dorrinor.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using MudBlazor;
using System.Security.Claims;
using System.Text.Json;

namespace Dorrinor.FormSetLib.Slot.FormEngine
{
    public partial class DorrinorFormCardMulti : Base.Base, IAsyncDisposable
    {
        private bool _isFormVisible = false; // Track form visibility
        /// <summary>
        /// Together with _isAddingNewRecord, this marks the unsaved record that is deleted when the
        /// page is disposed.
        /// </summary>
        private Guid? _editingCardSubId = null; // Track which card is being edited inline
        private bool _isAddingNewRecord = false; // Track if we're adding a new record (blank form)
        // Coronary hotspot configuration
        private CoronaryHotspotCardConfig? _coronaryHotspotConfig = null;
        private form_question? _coronaryHotspotQuestion = null;
        private string? _coronaryHotspotImageUrl = null;
        private int? _coronaryHotspotWidth = null;
        private
        int? _coronaryHotspotHeight = null;

        // Inline key field edit/add state
        private bool _isKeyInlineEditVisible = false;
        private Guid? _keyInlineEditSubId = null; // null for adding new key record, SubCardId for editing existing
        private bool _keyInlineEditIsAdding = false; // Track if we're adding or editing the key field
        private bool _keyInlineEditDirty = false; // Track if user made changes
        private FormQuestionValueSnapshot? _keyInlineQuestionSnapshot = null;
        private ConsumableEditSaveContext? _keyInlineConsumableSaveContext = null;
        private bool _savingKeyInline = false;
        private bool _consumableSummaryCacheDirty = false;
        private bool _isRefreshingConsumableSummaryCache = false;

        // Track previous values to detect changes
        private Guid _previousCardId = Guid.Empty;
        private bool _previousVisibility = false;
        /// <summary>
        /// -1 cannot equal any real count, so the first comparison always reports a change.
        /// </summary>
        private int _previousSubCardCount = -1;
        private bool _previousIsFormVisible = false;
        private Guid? _previousEditingCardSubId = null;
        private bool _previousIsCollapsible = false;
        private Guid? _previousRenderedParentSubCardId = null;
        private Guid? _lastLoadedParentSubCardId = null;
        private int _renderVersion = 0; // Track when we need to force re-render
        private int _previousRenderVersion = 0; // Track last seen render version
        /// <summary>
        /// Null until first set, so it differs from either read-only value on the first comparison.
        /// </summary>
        private bool? _previousReadOnly = null;
    }
}
