// For JsScrollWatcher (Shell/JsScrollWatcher.cs): is a message list scrolled to its oldest end?

// The element that scrolls the list: the list itself or the nearest ancestor that scrolls.
function scrollerOf(element) {
    for (let e = element; e && e !== document.body; e = e.parentElement) {
        const overflow = getComputedStyle(e).overflowY;
        if ((overflow === "auto" || overflow === "scroll") && e.scrollHeight > e.clientHeight) return e;
    }
    return null;
}

/**
 * True when the oldest messages are in view. The oldest end is at the top whether the list is
 * laid out top-down or reversed (column-reverse, which counts scrollTop from the bottom as 0
 * and upwards as negative). A list too short to scroll shows everything, so it is at its end.
 */
export function atOldest(list) {
    const scroller = scrollerOf(list);
    if (!scroller) return true;
    const reversed = getComputedStyle(scroller).flexDirection === "column-reverse";
    const fromTop = reversed && scroller.scrollTop <= 0
        ? scroller.scrollHeight - scroller.clientHeight + scroller.scrollTop
        : scroller.scrollTop;
    return fromTop <= 2;
}
