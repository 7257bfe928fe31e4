// SFrame (RFC 9605) with cipher suite AES_128_GCM_SHA256_128, as Jaw.Core.Voice.SFrame has it, over WebCrypto:
// per-KID key and salt from a 32-byte base key (HKDF-SHA256, zero salt), the nonce is the salt xored with the
// counter, and the header (KID and CTR, minimal) travels in front of the sealed frame and is authenticated with it.

export const CipherSuite = 0x0004;
const TagLength = 16;

function label(text, kid) {
    const ascii = new TextEncoder().encode(text);
    const out = new Uint8Array(ascii.length + 10);
    out.set(ascii);
    const view = new DataView(out.buffer);
    view.setBigUint64(ascii.length, BigInt(kid));
    view.setUint16(ascii.length + 8, CipherSuite);
    return out;
}

/** The key (a CryptoKey for AES-GCM) and 12-byte salt for one KID. */
export async function deriveKeyAndSalt(kid, baseKey) {
    const ikm = await crypto.subtle.importKey("raw", baseKey, "HKDF", false, ["deriveBits"]);
    const expand = async (info, length) => new Uint8Array(await crypto.subtle.deriveBits(
        { name: "HKDF", hash: "SHA-256", salt: new Uint8Array(32), info }, ikm, length * 8));
    const raw = await expand(label("SFrame 1.0 Secret key ", kid), 16);
    const salt = await expand(label("SFrame 1.0 Secret salt ", kid), 12);
    return { key: await crypto.subtle.importKey("raw", raw, "AES-GCM", false, ["encrypt", "decrypt"]), salt };
}

function minimal(value) {
    const bytes = [];
    let v = BigInt(value);
    do { bytes.unshift(Number(v & 0xffn)); v >>= 8n; } while (v > 0n);
    return bytes;
}

export function encodeHeader(kid, ctr) {
    const kidBytes = kid < 8 ? [] : minimal(kid);
    const ctrBytes = ctr < 8 ? [] : minimal(ctr);
    let config = kid < 8 ? kid << 4 : 0x80 | ((kidBytes.length - 1) << 4);
    config |= ctr < 8 ? ctr : 0x08 | (ctrBytes.length - 1);
    return Uint8Array.from([config, ...kidBytes, ...ctrBytes]);
}

function readBigEndian(bytes) {
    let value = 0n;
    for (const b of bytes) value = (value << 8n) | BigInt(b);
    return Number(value);
}

/** { kid, ctr, length } off the front of data, or null when it's too short. */
export function decodeHeader(data) {
    if (data.length === 0) return null;
    const config = data[0];
    const kidLength = config & 0x80 ? ((config >> 4) & 0x07) + 1 : 0;
    const ctrLength = config & 0x08 ? (config & 0x07) + 1 : 0;
    const length = 1 + kidLength + ctrLength;
    if (data.length < length) return null;
    const kid = kidLength ? readBigEndian(data.subarray(1, 1 + kidLength)) : (config >> 4) & 0x07;
    const ctr = ctrLength ? readBigEndian(data.subarray(1 + kidLength, length)) : config & 0x07;
    return { kid, ctr, length };
}

function nonce(salt, ctr) {
    const out = Uint8Array.from(salt);
    let c = BigInt(ctr);
    for (let i = 0; i < 8; i++, c >>= 8n) out[11 - i] ^= Number(c & 0xffn);
    return out;
}

function joined(a, b) {
    const out = new Uint8Array(a.length + b.length);
    out.set(a);
    out.set(b, a.length);
    return out;
}

/** One sealed frame: header, then the ciphertext and its tag. */
export async function encrypt(material, kid, ctr, metadata, plaintext) {
    const header = encodeHeader(kid, ctr);
    const sealed = new Uint8Array(await crypto.subtle.encrypt(
        { name: "AES-GCM", iv: nonce(material.salt, ctr), additionalData: joined(header, metadata), tagLength: TagLength * 8 },
        material.key, plaintext));
    return joined(header, sealed);
}

/** The frame's plaintext, or null when keyFor(kid) gives no key or the tag doesn't check out. */
export async function decrypt(keyFor, metadata, data) {
    const header = decodeHeader(data);
    if (header === null || data.length < header.length + TagLength) return null;
    const material = await keyFor(header.kid);
    if (!material) return null;
    try {
        return new Uint8Array(await crypto.subtle.decrypt(
            { name: "AES-GCM", iv: nonce(material.salt, header.ctr), additionalData: joined(data.subarray(0, header.length), metadata), tagLength: TagLength * 8 },
            material.key, data.subarray(header.length)));
    } catch {
        return null;
    }
}

/** "" when a frame seals and opens again, its header is the one RFC 9605 gives, and a changed byte fails; else what failed. */
export async function selfTest() {
    try {
        const material = await deriveKeyAndSalt(5, crypto.getRandomValues(new Uint8Array(32)));
        const plain = new TextEncoder().encode("jaw");
        const sealed = await encrypt(material, 5, 300, new Uint8Array(0), plain);
        if (sealed[0] !== 0x59 || sealed[1] !== 0x01 || sealed[2] !== 0x2c) return "the header isn't KID 5, CTR 300";
        const opened = await decrypt(async () => material, new Uint8Array(0), sealed);
        if (!opened || new TextDecoder().decode(opened) !== "jaw") return "a sealed frame didn't open";
        sealed[sealed.length - 1] ^= 1;
        if (await decrypt(async () => material, new Uint8Array(0), sealed) !== null) return "a changed frame opened";
        return "";
    } catch (error) {
        return "SFrame failed: " + error.message;
    }
}
