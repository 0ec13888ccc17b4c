// Dorrinor.FormSetLib 的全局函数(经典脚本,宿主在 App.razor 中以 <script> 引用):
// window.DorrinorUI(ZenberioTimeline / ZenberioDataList 的懒加载观察与滚动)、
// downloadFileFromBase64(AdvancedSearch 导出)、
// registerClickOutside / updateCascaderDropdownPosition(LazyLoadCascader;组件内联的 <script> 渲染时以同样的函数覆盖)
(function () {
    'use strict';

    // 元素 id -> IntersectionObserver
    const observers = new Map();

    function unobserve(elementId) {
        const observer = observers.get(elementId);
        if (observer) {
            observer.disconnect();
            observers.delete(elementId);
        }
    }

    // 元素进入(或接近)可视区域时执行 onVisible
    function watch(elementId, onVisible) {
        unobserve(elementId);
        const element = document.getElementById(elementId);
        if (!element) return;
        const observer = new IntersectionObserver(entries => {
            if (entries.some(entry => entry.isIntersecting)) onVisible();
        }, { rootMargin: '100px' });
        observer.observe(element);
        observers.set(elementId, observer);
    }

    window.DorrinorUI = {
        // 元素可见时回调一次 .NET 方法(参数为元素 id),随后停止观察
        observeElement(dotNetRef, elementId, methodName) {
            watch(elementId, () => {
                unobserve(elementId);
                dotNetRef.invokeMethodAsync(methodName, elementId).catch(() => { });
            });
        },
        // 哨兵元素可见时回调 .NET 方法(无参数);调用方加载前 unobserve,加载后重新观察
        observeLoadMore(dotNetRef, sentinelId, methodName) {
            watch(sentinelId, () => dotNetRef.invokeMethodAsync(methodName).catch(() => { }));
        },
        unobserve,
        // 滚动到元素顶部
        scrollToElement(elementId, smooth) {
            const element = document.getElementById(elementId);
            if (element) {
                element.scrollIntoView({ behavior: smooth ? 'smooth' : 'auto', block: 'start' });
            }
        },
        // 停止所有观察
        cleanupObservers() {
            observers.forEach(observer => observer.disconnect());
            observers.clear();
        }
    };

    // 以 Base64 内容下载文件
    window.downloadFileFromBase64 = function (fileName, base64, mimeType) {
        const bytes = Uint8Array.from(atob(base64), c => c.charCodeAt(0));
        const url = URL.createObjectURL(new Blob([bytes], { type: mimeType }));
        const link = document.createElement('a');
        link.href = url;
        link.download = fileName;
        document.body.appendChild(link);
        link.click();
        link.remove();
        setTimeout(() => URL.revokeObjectURL(url), 1000);
    };

    // 级联下拉的子菜单对齐到父菜单项(同一下拉的多次请求在下一帧合并处理)
    window.updateCascaderDropdownPosition = (function () {
        const updateQueue = new Map();
        let isProcessing = false;

        function processQueue() {
            if (isProcessing || updateQueue.size === 0) return;
            isProcessing = true;
            try {
                for (const [dropdownId, { parentItemId, leftOffset }] of updateQueue) {
                    // 多次尝试获取元素,确保 DOM 已渲染
                    let attempts = 0;
                    const tryPosition = () => {
                        const parentItem = document.getElementById(parentItemId);
                        const dropdown = document.getElementById(dropdownId);
                        if (parentItem && dropdown) {
                            const parentRect = parentItem.getBoundingClientRect();
                            const cascaderContainer = parentItem.closest('.bb-cascader');
                            if (cascaderContainer && parentRect.width > 0 && parentRect.height > 0) {
                                const relativeTop = parentRect.top - cascaderContainer.getBoundingClientRect().top;
                                if (relativeTop >= 0 && relativeTop < 1000) {
                                    dropdown.style.left = leftOffset + 'px';
                                    dropdown.style.top = relativeTop + 'px';
                                    return;
                                }
                            }
                        }
                        if (++attempts < 5) setTimeout(tryPosition, 10);
                    };
                    tryPosition();
                }
                updateQueue.clear();
            } finally {
                isProcessing = false;
            }
        }

        const updateFunction = function (parentItemId, dropdownId, leftOffset) {
            updateQueue.set(dropdownId, { parentItemId, leftOffset });
            requestAnimationFrame(processQueue);
        };
        return updateFunction;
    })();

    // 点击级联选择器以外的地方且有展开的下拉时,回调 .NET 的 OnClickOutside;返回的对象在组件销毁时 dispose 移除监听
    window.registerClickOutside = function (dotNetRef) {
        const onClick = function (event) {
            if (!event.target.closest('.bb-cascader')
                && document.querySelectorAll('.cascader-level-dropdown').length > 0) {
                dotNetRef.invokeMethodAsync('OnClickOutside').catch(() => { });
            }
        };
        document.addEventListener('click', onClick);
        return { dispose: () => document.removeEventListener('click', onClick) };
    };
})();
