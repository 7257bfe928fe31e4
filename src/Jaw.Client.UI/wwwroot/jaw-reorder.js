// For Reorderable (Shell/Reorderable.cs): drag an item of a list onto another to move it there,
// or move the focused one with Alt+Up and Alt+Down. Items are the list's elements that carry a
// data-key; .NET gets the keys as shown, the moved key, and where it goes.

const itemOf = (list, e) => {
    const item = e.target.closest?.("[data-key]");
    return item && list.contains(item) ? item : null;
};
const keysOf = list => [...list.querySelectorAll("[data-key]")].map(i => i.dataset.key);

export function attach(list, dotnet) {
    let dragged = null;
    // Made draggable on the press, so items Blazor adds later drag too.
    list.addEventListener("pointerdown", e => { const item = itemOf(list, e); if (item) item.draggable = true; });
    list.addEventListener("dragstart", e => {
        dragged = itemOf(list, e)?.dataset.key ?? null;
        if (dragged) e.dataTransfer.effectAllowed = "move";
    });
    list.addEventListener("dragover", e => { if (dragged) e.preventDefault(); });
    list.addEventListener("dragend", () => dragged = null);
    list.addEventListener("drop", e => {
        if (!dragged) return;
        e.preventDefault();
        const keys = keysOf(list), target = itemOf(list, e);
        // Dropped on the lower half of an item, it goes after that item; off the items, at the end.
        let before = target ? target.dataset.key : null;
        if (target) {
            const box = target.getBoundingClientRect();
            if (e.clientY > box.top + box.height / 2) before = keys[keys.indexOf(before) + 1] ?? null;
        }
        dotnet.invokeMethodAsync("Dropped", keys, dragged, before);
        dragged = null;
    });
    list.addEventListener("keydown", e => {
        const item = itemOf(list, e);
        if (!item || !e.altKey || (e.key !== "ArrowUp" && e.key !== "ArrowDown")) return;
        e.preventDefault();
        dotnet.invokeMethodAsync("Moved", keysOf(list), item.dataset.key, e.key === "ArrowUp" ? -1 : 1);
    });
}
