/*
 * Holds one piece of inline-edit content and a visibility flag for a page. Show and Hide set both
 * and raise OnChanged so subscribers can re-render; Show replaces any earlier content.
 */
using System;
using Microsoft.AspNetCore.Components;

namespace Dorrinor.FormSetLib.Slot.FormEngine
{
    /// <summary>
    /// 页面级内联编辑宿主。
    /// </summary>
    public class KeyInlineEditHost
    {
        public bool Visible { get; private set; }
        public RenderFragment Content { get; private set; }
        /// <summary>
        /// Raised through a null-conditional call, so a change with no subscribers does nothing
        /// further.
        /// </summary>
        public event Action OnChanged;

        public void Show(RenderFragment content)
        {
            Content = content;
            Visible = true;
            OnChanged?.Invoke();
        }

        public void Hide()
        {
            Visible = false;
            Content = null;
            OnChanged?.Invoke();
        }
    }
}
