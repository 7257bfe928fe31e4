// Poll: one vote per member of the room; pressing another option moves your vote.
// In room-pseudonyms mode the whole room shares one session, and session.member tells its members apart.

const QUESTION = "Where shall we eat?";
const OPTIONS = ["Pizza", "Noodles", "Salad"];

/** @param {Session} session @returns {Screen} */
function onOpen(session) {
    return screen(session);
}

/** @param {Session} session @param {Action} action @returns {Screen} */
function onAction(session, action) {
    const votes = session.state.votes || {};
    if (action.button.startsWith("vote-")) {
        votes[session.member] = OPTIONS[Number(action.button.slice("vote-".length))];
    } else if (action.button === "unvote") {
        delete votes[session.member];
    }
    session.state.votes = votes;
    return screen(session);
}

/** @param {Session} session @returns {Screen} */
function screen(session) {
    const votes = session.state.votes || {};
    const all = Object.values(votes);
    const mine = votes[session.member];
    return {
        title: QUESTION,
        body: [
            { type: "heading", text: QUESTION },
            ...OPTIONS.map(option => {
                const count = all.filter(vote => vote === option).length;
                return { type: "progress", percent: all.length ? Math.round(100 * count / all.length) : 0, label: option + ": " + count };
            }),
            { type: "text", text: mine ? "You voted for " + mine + "." : "You haven't voted yet." },
            {
                type: "row", children: [
                    ...OPTIONS.map((option, i) => ({ type: "button", id: "vote-" + i, text: option, style: option === mine ? "primary" : "normal" })),
                    { type: "button", id: "unvote", text: "Take my vote back" },
                ],
            },
        ],
    };
}
