// What a Jaw app's script has to work with. jaw-app writes this file into .jaw-app/ (and jsconfig.json beside the app)
// so an editor can check main.js; jaw-app writes it anew each time it runs on the folder.
//
// A script defines onAction(session, action), and may define onOpen(session). Each returns a Screen (or a promise of
// one). Whatever the script leaves in session.state is kept for that session's next step.

/** One session of the app. */
interface Session {
    /** One id per person (individual mode), or one for the whole room (room modes). */
    readonly id: string;
    readonly mode: "individual" | "room" | "room-pseudonyms";
    /** Kept from step to step, as JSON of at most 16 KB. Starts as {}. Change it, or set a new object. */
    state: any;
    /** In room-pseudonyms mode, a stable pseudonym for the member who acted or opened; otherwise null. */
    readonly member: string | null;
}

/** A button that was pressed, with the values of the inputs in its group (or, outside any group, of every input outside a group). */
interface Action {
    readonly button: string;
    readonly values: { readonly [id: string]: string | number | boolean };
}

/**
 * One thing on a screen, by its type:
 * - column, row: children
 * - group: title, children (a button sends the values of the inputs in its group)
 * - divider
 * - heading: text, level (1 to 3)
 * - text: text (a string, or a list of strings and { text, style }), style ("plain", "bold", "italic" or "code")
 * - list: items; table: rows (lists of strings), header (the first row is the header)
 * - progress: percent (0 to 100), label
 * - image: data (base64 PNG or JPEG, at most 64 KB and 1024 pixels a side), alt
 * - link: text, url (http or https; the reader is asked before it opens)
 * - textbox: id, label, value, placeholder, multiline, password, maxLength
 * - number: id, label, value, min, max
 * - checkbox, toggle: id, label, checked
 * - choice: id, label, options (strings, or { value, label }), selected, dropdown
 * - button: id, text, style ("normal", "primary" or "danger")
 * Ids are 1 to 64 letters, digits, '-', '_' or '.', unique on the screen.
 */
interface ScreenElement {
    type: string;
    children?: ScreenElement[];
    title?: string;
    text?: string | (string | { text: string; style?: string })[];
    level?: number;
    style?: string;
    items?: string[];
    rows?: string[][];
    header?: boolean;
    percent?: number;
    label?: string;
    data?: string;
    alt?: string;
    url?: string;
    id?: string;
    value?: string | number;
    placeholder?: string;
    multiline?: boolean;
    password?: boolean;
    maxLength?: number;
    min?: number;
    max?: number;
    checked?: boolean;
    options?: (string | { value: string; label?: string })[];
    selected?: string;
    dropdown?: boolean;
}

/** What the app shows: at most 500 elements, 8 deep. */
interface Screen {
    title?: string;
    body?: ScreenElement[];
}

/** The app's own data, shared by all its sessions, within the manifest's "storageBytes". */
declare const storage: {
    /** The value kept under key, or null. */
    get(key: string): string | null;
    /** Keeps a value as text; null forgets the key. Going past "storageBytes" throws. */
    set(key: string, value: string | number | boolean | null): boolean;
};

interface HttpResponse {
    status: number;
    body: string;
    contentType: string | null;
}

/** https to the hosts the manifest lists under "network"; at most 4 requests per step. Use it from an async function. */
declare const http: {
    request(options: { method?: string; url: string; body?: string; headers?: { [name: string]: string } }): Promise<HttpResponse>;
    get(url: string, headers?: { [name: string]: string }): Promise<HttpResponse>;
    post(url: string, body: string, headers?: { [name: string]: string }): Promise<HttpResponse>;
    /** GETs and parses JSON; a status outside 200-299 throws. */
    getJson(url: string, headers?: { [name: string]: string }): Promise<any>;
};
