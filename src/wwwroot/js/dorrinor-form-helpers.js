// Dorrinor.FormSetLib 表单辅助函数(ES 模块,由 Base.GetDorrinorFormHelpersModuleAsync 导入)

// 取有盒子的元素:display: contents 的题目包装层本身不占位,改用它的第一个子元素
function boxedElement(elementId) {
    const element = document.getElementById(elementId);
    if (element && getComputedStyle(element).display === 'contents') return element.firstElementChild;
    return element;
}

// 滚动到必填题目;highlight 为 true 时短暂高亮该题
export function scrollToRequiredQuestion(elementId, highlight) {
    const element = boxedElement(elementId);
    if (!element) return;
    element.scrollIntoView({ behavior: 'smooth', block: 'center' });
    if (highlight) {
        const previous = element.style.boxShadow;
        element.style.boxShadow = '0 0 0 2px var(--dorrinor-warning, #f8ac59)';
        setTimeout(() => { element.style.boxShadow = previous; }, 2000);
    }
}

// 滚动到指定元素
export function scrollToElement(elementId) {
    boxedElement(elementId)?.scrollIntoView({ behavior: 'smooth', block: 'center' });
}

// 让当前获得焦点的输入失去焦点(收起手机键盘/下拉)
export function blurActiveElement() {
    if (document.activeElement instanceof HTMLElement) document.activeElement.blur();
}

// 手机下拉面板:遮罩层上的触摸滑动不滚动页面,只允许选项列表内部滚动
export function attachTouchScrollGuard(overlay, options) {
    if (!overlay || overlay._dorrinorTouchGuard) return;
    const guard = (event) => {
        if (!options || !options.contains(event.target)) {
            event.preventDefault();
            return;
        }
        const atTop = options.scrollTop <= 0;
        const atBottom = options.scrollTop + options.clientHeight >= options.scrollHeight;
        if (atTop && atBottom) event.preventDefault();
    };
    overlay.addEventListener('touchmove', guard, { passive: false });
    overlay._dorrinorTouchGuard = guard;
}

export function detachTouchScrollGuard(overlay) {
    if (!overlay || !overlay._dorrinorTouchGuard) return;
    overlay.removeEventListener('touchmove', overlay._dorrinorTouchGuard);
    delete overlay._dorrinorTouchGuard;
}

// 设置容器内 input 的显示值(数值题格式化小数位后回写)
export function setNestedInputValue(container, value) {
    const input = container?.querySelector('input');
    if (input) input.value = value ?? '';
}

// 打开隐藏的文件选择框(高级搜索的导入)
export function triggerFileInput(elementId) {
    document.getElementById(elementId)?.click();
}
