// Counter: a count of your own, kept in your session's state, and one for everyone, kept in the app's storage.

/** @param {Session} session @returns {Screen} */
function onOpen(session) {
    return screen(session);
}

/** @param {Session} session @param {Action} action @returns {Screen} */
function onAction(session, action) {
    if (action.button === "add") {
        session.state.count = (session.state.count || 0) + 1;
        storage.set("total", Number(storage.get("total") || 0) + 1);
    } else if (action.button === "reset") {
        session.state.count = 0;
    }
    return screen(session);
}

/** @param {Session} session @returns {Screen} */
function screen(session) {
    return {
        title: "Counter",
        body: [
            { type: "heading", text: "You: " + (session.state.count || 0) },
            { type: "text", text: "Everyone together: " + Number(storage.get("total") || 0) },
            {
                type: "row", children: [
                    { type: "button", id: "add", text: "+1", style: "primary" },
                    { type: "button", id: "reset", text: "Reset mine" },
                ],
            },
        ],
    };
}
