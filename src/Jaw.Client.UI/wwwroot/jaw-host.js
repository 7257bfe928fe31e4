// The page's own services for JsHostTools (Shell/JsHostTools.cs): the clipboard, saving a text
// file, and the notification setting. They work the same in a browser and in the desktop web view.

import { download } from "./jaw-media.js";

const notifyKey = "jaw.notifications";

export async function copy(text) {
    try {
        await navigator.clipboard.writeText(text);
        return;
    } catch {
        // No clipboard API here (a page not served over https), or it was refused: the old way.
    }
    const area = document.createElement("textarea");
    area.value = text;
    area.setAttribute("readonly", "");
    area.style.position = "fixed";
    area.style.opacity = "0";
    document.body.appendChild(area);
    area.select();
    try {
        document.execCommand("copy");
    } finally {
        area.remove();
    }
}

export function saveText(name, text) {
    download(new TextEncoder().encode(text), name, "text/plain;charset=utf-8");
}

export function notifyAvailable() {
    return "Notification" in window;
}

/** On when the person turned it on here and the browser still allows notifications. */
export function notifyEnabled() {
    try {
        return notifyAvailable() && Notification.permission === "granted" && localStorage.getItem(notifyKey) === "on";
    } catch {
        return false;
    }
}

/** Turns notifications on or off; "" when done, else why not. */
export async function setNotify(on) {
    if (!notifyAvailable()) return "This device can't show notifications.";
    if (on) {
        let permission = Notification.permission;
        if (permission === "default") permission = await Notification.requestPermission();
        if (permission !== "granted") {
            return "Notifications are blocked for Jaw. Allow them in the browser or system settings, then try again.";
        }
    }
    try {
        localStorage.setItem(notifyKey, on ? "on" : "off");
        return "";
    } catch {
        return "This setting couldn't be saved on this device.";
    }
}
