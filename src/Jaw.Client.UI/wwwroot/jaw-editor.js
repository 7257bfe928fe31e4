// The live text editor for JsEditorSurface (Worktrees/JsEditorSurface.cs). TextEditorView
// renders `.editor` holding a `pre.editor-gutter` for line numbers and `.editor-main` with the
// textarea and an `.editor-layer` that draws other people's cursors over it. Each edit goes
// back to EditorCallbacks.Edited; `show` brings the shared text in and is confirmed with Shown;
// selections (the user's own, or a clicked cursor's range) go to Selected.

const editors = new Map(); // root element -> editor state

export function attach(root, callbacks, locked) {
    detach(root);
    const area = root.querySelector("textarea");
    const editor = {
        area,
        gutter: root.querySelector(".editor-gutter"),
        layer: root.querySelector(".editor-layer"),
        callbacks,
        text: area.value,
        sent: 0,           // edits handed to C#; `show` says how many it has handled
        selection: [-1, -1],
        cursors: [],
        lines: -1,
        off: []
    };
    area.readOnly = !!locked;
    const on = (target, name, handler) => {
        target.addEventListener(name, handler);
        editor.off.push(() => target.removeEventListener(name, handler));
    };
    on(area, "input", () => edited(editor));
    on(area, "scroll", () => follow(editor));
    for (const name of ["keyup", "mouseup", "select", "focus"]) on(area, name, () => selected(editor));
    on(editor.layer, "mousedown", e => {
        const mark = e.target.closest(".editor-cursor");
        if (!mark) return;
        e.preventDefault();
        const start = Number(mark.dataset.start), end = Number(mark.dataset.end);
        area.focus();
        area.setSelectionRange(Math.min(start, end), Math.max(start, end));
        editor.selection = [area.selectionStart, area.selectionEnd];
        callbacks.invokeMethodAsync("Selected", area.selectionStart, area.selectionEnd);
    });
    editors.set(root, editor);
    paint(editor);
}

export function show(root, version, text, processed, positions, ends, names, colors, locked) {
    const editor = editors.get(root);
    if (!editor) return;
    editor.area.readOnly = !!locked;
    // Edits the user made since this text was taken aren't in it: showing it would undo them.
    // C# pushes again once it has them, if the document still differs.
    if (processed < editor.sent) return;
    editor.cursors = names.map((name, i) => ({ start: positions[i], end: ends[i], name, color: colors[i] }));
    if (text !== editor.text) replace(editor, text);
    paint(editor);
    editor.callbacks.invokeMethodAsync("Shown", version);
}

export function focus(root) {
    editors.get(root)?.area.focus();
}

export function detach(root) {
    const editor = editors.get(root);
    if (!editor) return;
    editors.delete(root);
    editor.off.forEach(off => off());
}

// Where two texts differ: the common start, then how much of each is left after the common end.
// Never splits a surrogate pair, so the change is always whole characters.
function difference(before, after) {
    const most = Math.min(before.length, after.length);
    let start = 0;
    while (start < most && before.charCodeAt(start) === after.charCodeAt(start)) start++;
    if (start > 0 && isHigh(before.charCodeAt(start - 1))) start--;
    let tail = 0;
    while (tail < most - start
        && before.charCodeAt(before.length - 1 - tail) === after.charCodeAt(after.length - 1 - tail)) tail++;
    if (tail > 0 && isLow(after.charCodeAt(after.length - tail))) tail--;
    return { start, deleted: before.length - start - tail, inserted: after.slice(start, after.length - tail) };
}

function isHigh(c) { return c >= 0xd800 && c <= 0xdbff; }
function isLow(c) { return c >= 0xdc00 && c <= 0xdfff; }

function edited(editor) {
    const { area } = editor;
    const now = area.value;
    if (now === editor.text) return;
    const change = difference(editor.text, now);
    editor.text = now;
    editor.sent++;
    editor.selection = [area.selectionStart, area.selectionEnd];
    // Others' cursors move with the text around them until C# sends their real places.
    const moved = p => p <= change.start ? p
        : p >= change.start + change.deleted ? p - change.deleted + change.inserted.length
        : change.start;
    editor.cursors = editor.cursors.map(c => ({ ...c, start: moved(c.start), end: moved(c.end) }));
    editor.callbacks.invokeMethodAsync("Edited",
        change.start, change.deleted, change.inserted, area.selectionStart, area.selectionEnd);
    paint(editor);
}

function selected(editor) {
    const { area } = editor;
    const [start, end] = [area.selectionStart, area.selectionEnd];
    if (start === editor.selection[0] && end === editor.selection[1]) return;
    editor.selection = [start, end];
    editor.callbacks.invokeMethodAsync("Selected", start, end);
}

// Puts new text in the textarea, keeping the caret and the scroll where they were.
function replace(editor, text) {
    const { area } = editor;
    const change = difference(editor.text, text);
    const moved = p => p <= change.start ? p
        : p >= change.start + change.deleted ? p - change.deleted + change.inserted.length
        : change.start + change.inserted.length;
    const [start, end, direction] = [area.selectionStart, area.selectionEnd, area.selectionDirection];
    const [top, left] = [area.scrollTop, area.scrollLeft];
    area.value = text;
    editor.text = text;
    area.setSelectionRange(moved(start), moved(end), direction);
    editor.selection = [area.selectionStart, area.selectionEnd];
    area.scrollTop = top;
    area.scrollLeft = left;
}

// Line numbers and other people's cursors, drawn for the current text.
function paint(editor) {
    const { text } = editor;
    let lines = 1;
    for (let i = text.indexOf("\n"); i >= 0; i = text.indexOf("\n", i + 1)) lines++;
    if (editor.gutter && lines !== editor.lines) {
        editor.lines = lines;
        editor.gutter.textContent = Array.from({ length: lines }, (_, i) => i + 1).join("\n");
    }
    if (editor.layer) drawCursors(editor);
    follow(editor);
}

// The layer holds a copy of the text in see-through letters, so a mark placed in it lands where
// that character is drawn in the textarea. Selected stretches are tinted in the author's colour.
function drawCursors(editor) {
    const { text, layer } = editor;
    const clamp = p => Math.max(0, Math.min(text.length, p));
    const cursors = editor.cursors.map(c => ({ ...c, start: clamp(c.start), end: clamp(c.end) }));
    const cuts = [...new Set([0, text.length, ...cursors.flatMap(c => [c.start, c.end])])].sort((a, b) => a - b);
    const parts = document.createDocumentFragment();
    for (let i = 0; i < cuts.length; i++) {
        const at = cuts[i];
        for (const c of cursors) {
            if (c.start !== at) continue;
            const mark = document.createElement("span");
            mark.className = "editor-cursor";
            mark.style.setProperty("--cursor", c.color);
            mark.dataset.start = c.start;
            mark.dataset.end = c.end;
            mark.title = c.name;
            const label = document.createElement("span");
            label.className = "editor-cursor-name";
            label.textContent = c.name;
            mark.appendChild(label);
            parts.appendChild(mark);
        }
        if (i + 1 >= cuts.length) break;
        const next = cuts[i + 1];
        const piece = text.slice(at, next);
        const owner = cursors.find(c => Math.min(c.start, c.end) <= at && next <= Math.max(c.start, c.end));
        if (owner) {
            const tint = document.createElement("span");
            tint.className = "editor-selection";
            tint.style.setProperty("--cursor", owner.color);
            tint.textContent = piece;
            parts.appendChild(tint);
        } else {
            parts.appendChild(document.createTextNode(piece));
        }
    }
    // A last empty line needs something on it to take up its height.
    parts.appendChild(document.createTextNode("\n"));
    layer.replaceChildren(parts);
}

// Keeps the gutter and the layer scrolled with the textarea.
function follow(editor) {
    const { area, gutter, layer } = editor;
    if (gutter) gutter.scrollTop = area.scrollTop;
    if (layer) {
        layer.scrollTop = area.scrollTop;
        layer.scrollLeft = area.scrollLeft;
    }
}
