// FieldSelectorDialog 的脚本模块:把字段芯片(id = "field-" + 字段ID)滚动到可视区域中央
export function scrollToField(fieldId) {
    const element = document.getElementById('field-' + fieldId);
    if (element) {
        element.scrollIntoView({ behavior: 'smooth', block: 'center' });
    }
}
