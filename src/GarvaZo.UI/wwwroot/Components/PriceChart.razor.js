// Arrow-key stepping through PriceChart's symbol-list rail. Served at
// _content/GarvaZo.UI/Components/PriceChart.razor.js; PriceChart imports it only when the list has
// two or more items.
let handler = null;

export function attachArrowNav(dotNetRef) {
    detachArrowNav();
    handler = e => {
        if (e.key !== 'ArrowUp' && e.key !== 'ArrowDown') return;
        // Arrow keys typed into a field keep their own meaning.
        if (e.target instanceof Element && e.target.closest('input, select, textarea')) return;
        e.preventDefault();
        dotNetRef.invokeMethodAsync('StepSymbol', e.key === 'ArrowUp' ? -1 : 1);
    };
    document.addEventListener('keydown', handler);
}

export function detachArrowNav() {
    if (handler) document.removeEventListener('keydown', handler);
    handler = null;
}

export function focusActiveRailItem() {
    document.querySelector('.pi-chart-rail-list--nav .pi-chart-rail-item.active')?.focus();
}
