// Lights Out: pressing a light flips it and its neighbours. Switch them all off in as few moves as you can.
// Your puzzle is kept in your session's state; the best score for everyone is kept in the app's storage.

const SIZE = 5;

/** @param {Session} session @returns {Screen} */
function onOpen(session) {
    if (!session.state.lights) {
        newPuzzle(session.state);
    }
    return screen(session.state, "");
}

/** @param {Session} session @param {Action} action @returns {Screen} */
function onAction(session, action) {
    const game = session.state;
    if (action.button === "new" || !game.lights) {
        newPuzzle(game);
        return screen(game, "");
    }
    if (game.lights.indexOf("1") < 0) {
        return screen(game, "Solved! Start a new puzzle.");
    }
    game.lights = flip(game.lights, Number(action.button.slice("light".length)));
    game.moves += 1;
    if (game.lights.indexOf("1") >= 0) {
        return screen(game, "");
    }
    const best = Number(storage.get("best") || 0);
    if (best === 0 || game.moves < best) {
        storage.set("best", game.moves);
        return screen(game, "Solved in " + game.moves + " moves: the best yet!");
    }
    return screen(game, "Solved in " + game.moves + " moves.");
}

/** A puzzle made by pressing random lights from all off, so it can always be solved. */
function newPuzzle(game) {
    let lights = "0".repeat(SIZE * SIZE);
    while (lights.indexOf("1") < 0) {
        for (let n = 0; n < 6; n++) {
            lights = flip(lights, Math.floor(Math.random() * SIZE * SIZE));
        }
    }
    game.lights = lights;
    game.moves = 0;
}

/** The lights (a string of "0" and "1", row by row) with light i and its neighbours flipped. */
function flip(lights, i) {
    const cells = lights.split("");
    const row = Math.floor(i / SIZE);
    const column = i % SIZE;
    for (const [r, c] of [[row, column], [row - 1, column], [row + 1, column], [row, column - 1], [row, column + 1]]) {
        if (r >= 0 && r < SIZE && c >= 0 && c < SIZE) {
            cells[r * SIZE + c] = cells[r * SIZE + c] === "1" ? "0" : "1";
        }
    }
    return cells.join("");
}

/** @returns {Screen} */
function screen(game, note) {
    const best = storage.get("best");
    const rows = [];
    for (let r = 0; r < SIZE; r++) {
        const children = [];
        for (let c = 0; c < SIZE; c++) {
            const on = game.lights[r * SIZE + c] === "1";
            children.push({ type: "button", id: "light" + (r * SIZE + c), text: on ? "●" : "○", style: on ? "primary" : "normal" });
        }
        rows.push({ type: "row", children: children });
    }
    return {
        title: "Lights Out",
        body: [
            { type: "text", text: "Moves: " + game.moves + (best ? " · best: " + best : "") },
            ...rows,
            ...(note ? [{ type: "text", text: note, style: "bold" }] : []),
            { type: "button", id: "new", text: "New puzzle" },
        ],
    };
}
