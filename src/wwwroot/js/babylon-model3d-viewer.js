// 替身(stand-in):代替原库基于 Babylon.js 的 3D 模型热点渲染模块,不加载 Babylon.js,也不解析模型文件。
// 它只确认模型地址可以取到(取不到时回调 OnModelLoadError),把热点画成容器中可点击的标签
// (按热点 position 的 x / y 摆放),点击时回调 OnHotspotClicked(热点 id);选中、禁用、提示与原模块的接口一致。
// 由 Model3DHotspotViewer 以 ES 模块导入:initialize / updateSelection / updateOptionTips / updateDisabledIds / dispose。

const viewers = new Map();

function parseJson(json, fallback) {
    try {
        return json ? JSON.parse(json) : fallback;
    } catch {
        return fallback;
    }
}

// 选项提示是已清洗的 HTML,替身只把它的文字放进 title
function tipText(html) {
    const holder = document.createElement('div');
    holder.innerHTML = html ?? '';
    return holder.textContent.trim();
}

function render(viewer) {
    for (const [id, item] of viewer.items) {
        const selected = viewer.selected.has(id);
        const disabled = viewer.disabled.has(id) && !selected;
        item.setAttribute('aria-pressed', String(selected));
        item.disabled = viewer.isReadOnly || disabled;
        item.style.background = selected ? '#1976d2' : '#ffffff';
        item.style.color = selected ? '#ffffff' : disabled ? '#9e9e9e' : '#1976d2';
        item.style.borderColor = disabled ? '#bdbdbd' : '#1976d2';
        item.style.cursor = item.disabled ? 'default' : 'pointer';
        const name = item.dataset.fullName;
        const tip = viewer.tips[name];
        item.title = tip ? `${name}:${tipText(tip)}` : name;
    }
}

export async function initialize(containerId, modelUrl, hotspotsJson, dotNetRef, selectedIdsJson, isReadOnly, optionTipsJson, disabledIdsJson) {
    dispose(containerId);
    const container = document.getElementById(containerId);
    if (!container) return;

    const viewer = {
        container,
        dotNetRef,
        isReadOnly: !!isReadOnly,
        items: new Map(),
        selected: new Set(parseJson(selectedIdsJson, [])),
        disabled: new Set(parseJson(disabledIdsJson, [])),
        tips: parseJson(optionTipsJson, {}),
        stage: document.createElement('div'),
    };
    viewers.set(containerId, viewer);

    container.style.minHeight = '240px';
    const canvas = container.querySelector('canvas');
    if (canvas) canvas.style.display = 'none';

    const stage = viewer.stage;
    stage.className = 'model3d-standin-stage';
    stage.style.cssText = 'position:relative; width:100%; min-width:240px; height:240px; border:1px dashed #90a4ae; border-radius:8px; background:#fafafa;';
    const caption = document.createElement('div');
    caption.textContent = '3D 模型(替身): ' + modelUrl.split('/').pop();
    caption.style.cssText = 'position:absolute; left:8px; bottom:6px; font-size:12px; color:#78909c;';
    stage.appendChild(caption);

    const hotspots = parseJson(hotspotsJson, {}).hotspots ?? [];
    for (const hotspot of hotspots) {
        const item = document.createElement('button');
        item.type = 'button';
        item.className = 'model3d-standin-hotspot';
        item.dataset.hotspotId = hotspot.id;
        item.dataset.fullName = hotspot.fullName ?? '';
        item.textContent = hotspot.displayText || hotspot.fullName || hotspot.id;
        // 模型坐标约在 -1 到 1 之间:x 向右、y 向上
        const x = Math.min(95, Math.max(5, 50 + (Number(hotspot.position?.x) || 0) * 45));
        const y = Math.min(90, Math.max(10, 50 - (Number(hotspot.position?.y) || 0) * 45));
        item.style.cssText = `position:absolute; left:${x}%; top:${y}%; transform:translate(-50%,-50%); min-width:36px; padding:4px 10px; border:1px solid; border-radius:16px; font-size:13px;`;
        item.addEventListener('click', () => {
            if (!item.disabled) dotNetRef.invokeMethodAsync('OnHotspotClicked', hotspot.id);
        });
        viewer.items.set(hotspot.id, item);
        stage.appendChild(item);
    }
    render(viewer);
    container.appendChild(stage);

    // 模型文件取不到时按原模块的方式回报加载失败
    try {
        const response = await fetch(modelUrl, { method: 'HEAD' });
        if (!response.ok) throw new Error(`${response.status} ${response.statusText}`.trim());
    } catch (error) {
        if (viewers.get(containerId) === viewer) {
            await dotNetRef.invokeMethodAsync('OnModelLoadError', `${modelUrl}(${error.message})`);
        }
    }
}

export function updateSelection(containerId, idsJson) {
    const viewer = viewers.get(containerId);
    if (!viewer) return;
    viewer.selected = new Set(parseJson(idsJson, []));
    render(viewer);
}

export function updateOptionTips(containerId, json) {
    const viewer = viewers.get(containerId);
    if (!viewer) return;
    viewer.tips = parseJson(json, {});
    render(viewer);
}

export function updateDisabledIds(containerId, idsJson) {
    const viewer = viewers.get(containerId);
    if (!viewer) return;
    viewer.disabled = new Set(parseJson(idsJson, []));
    render(viewer);
}

export function dispose(containerId) {
    const viewer = viewers.get(containerId);
    if (!viewer) return;
    viewer.stage.remove();
    const canvas = viewer.container.querySelector('canvas');
    if (canvas) canvas.style.display = '';
    viewers.delete(containerId);
}
