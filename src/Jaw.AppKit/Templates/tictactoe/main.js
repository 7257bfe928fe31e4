// Tic-tac-toe: the first member to move plays X, the next one O; anyone can start a new game.
// In room-pseudonyms mode the whole room shares one session, and session.member tells its members apart.

const LINES = [[0, 1, 2], [3, 4, 5], [6, 7, 8], [0, 3, 6], [1, 4, 7], [2, 5, 8], [0, 4, 8], [2, 4, 6]];

/** @param {Session} session @returns {Screen} */
function onOpen(session) {
    if (!session.state.board) {
        session.state = newGame();
    }
    return screen(session, "");
}

/** @param {Session} session @param {Action} action @returns {Screen} */
function onAction(session, action) {
    if (action.button === "new" || !session.state.board) {
        session.state = newGame();
        return screen(session, "");
    }
    return screen(session, move(session.state, session.member, Number(action.button.slice("cell".length))));
}

function newGame() {
    return { board: ["", "", "", "", "", "", "", "", ""], players: { X: "", O: "" }, turn: "X", winner: "" };
}

/** Plays one square; returns why not, or "". */
function move(game, member, cell) {
    if (game.winner) {
        return "This game is over: start a new one.";
    }
    if (!game.players.X && game.turn === "X") {
        game.players.X = member;
    } else if (!game.players.O && game.turn === "O" && game.players.X !== member) {
        game.players.O = member;
    }
    if (game.players[game.turn] !== member) {
        return game.players.X === member || game.players.O === member ? "It's " + game.turn + "'s turn." : "Two people are playing already.";
    }
    if (game.board[cell]) {
        return "That square is taken.";
    }
    game.board[cell] = game.turn;
    if (LINES.some(line => line.every(i => game.board[i] === game.turn))) {
        game.winner = game.turn;
    } else if (game.board.every(mark => mark)) {
        game.winner = "draw";
    }
    game.turn = game.turn === "X" ? "O" : "X";
    return "";
}

/** @param {Session} session @param {string} note @returns {Screen} */
function screen(session, note) {
    const game = session.state;
    const you = game.players.X === session.member ? "You play X. " : game.players.O === session.member ? "You play O. " : "";
    const status = game.winner === "draw" ? "A draw."
        : game.winner ? game.winner + " wins!"
        : game.turn + " to play.";
    const rows = [0, 3, 6].map(start => ({
        type: "row",
        children: [start, start + 1, start + 2].map(i => ({ type: "button", id: "cell" + i, text: game.board[i] || "·" })),
    }));
    return {
        title: "Tic-tac-toe",
        body: [
            { type: "text", text: you + status, style: "bold" },
            ...rows,
            ...(note ? [{ type: "text", text: note, style: "italic" }] : []),
            { type: "button", id: "new", text: "New game", style: "danger" },
        ],
    };
}
