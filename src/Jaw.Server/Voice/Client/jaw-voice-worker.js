// The encoded-frame worker of the voice test page (RTCRtpScriptTransform): seals each outgoing audio frame with
// SFrame under the sender's KID, and opens each incoming one with the key of the KID it names. Every page in the
// call derives its keys from the same base key, given in the page's address.
import { deriveKeyAndSalt, encrypt, decrypt } from "./jaw-sframe.js";

const keys = new Map(); // KID -> key and salt

function keyFor(baseKey, kid) {
    if (!keys.has(kid)) keys.set(kid, deriveKeyAndSalt(kid, baseKey));
    return keys.get(kid);
}

onrtctransform = event => {
    const { readable, writable, options } = event.transformer;
    let counter = 0;
    const transform = new TransformStream({
        async transform(frame, controller) {
            const data = new Uint8Array(frame.data);
            const done = options.side === "send"
                ? await encrypt(await keyFor(options.baseKey, options.kid), options.kid, counter++, new Uint8Array(0), data)
                : await decrypt(kid => keyFor(options.baseKey, kid), new Uint8Array(0), data);
            // A frame that doesn't open is dropped: the decoder conceals the gap.
            if (done === null) return;
            frame.data = done.buffer;
            controller.enqueue(frame);
        },
    });
    readable.pipeThrough(transform).pipeTo(writable);
};
