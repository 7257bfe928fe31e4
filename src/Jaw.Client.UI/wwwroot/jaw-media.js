// Pictures and files for JsMediaTools (Media/JsMediaTools.cs): reading an image's size,
// shrinking it, cutting a square out of it, object URLs and downloads. Bytes arrive as
// Uint8Array and go back as Uint8Array.

// Decodes an image; null when this browser can't read it (HEIC is the common case).
async function decode(bytes, mime) {
    const blob = new Blob([bytes], mime ? { type: mime } : {});
    try {
        return await createImageBitmap(blob);
    } catch {
        // Some types (SVG) only decode through an <img>.
        const url = URL.createObjectURL(blob);
        try {
            const img = new Image();
            img.src = url;
            await img.decode();
            return img.naturalWidth > 0 && img.naturalHeight > 0 ? img : null;
        } catch {
            return null;
        } finally {
            URL.revokeObjectURL(url);
        }
    }
}

function widthOf(image) { return image.naturalWidth || image.width; }
function heightOf(image) { return image.naturalHeight || image.height; }

// The size that fits within `side` on the longer edge, never larger than the image itself.
function fit(width, height, side) {
    const scale = Math.min(1, side / Math.max(width, height));
    return [Math.max(1, Math.round(width * scale)), Math.max(1, Math.round(height * scale))];
}

function draw(image, sx, sy, sw, sh, width, height, background) {
    const canvas = document.createElement("canvas");
    canvas.width = width;
    canvas.height = height;
    const context = canvas.getContext("2d");
    if (background) {
        // JPEG has no transparency: see-through parts come out white rather than black.
        context.fillStyle = background;
        context.fillRect(0, 0, width, height);
    }
    context.imageSmoothingEnabled = true;
    context.imageSmoothingQuality = "high";
    context.drawImage(image, sx, sy, sw, sh, 0, 0, width, height);
    return canvas;
}

async function encode(canvas, type, quality) {
    const blob = await new Promise(done => canvas.toBlob(done, type, quality));
    return blob ? new Uint8Array(await blob.arrayBuffer()) : null;
}

function release(image) {
    if (image && typeof image.close === "function") image.close();
}

/** "WIDTHxHEIGHT" of the image, or "" when it can't be read. */
export async function dimensions(bytes, mime) {
    const image = await decode(bytes, mime);
    if (!image) return "";
    try {
        return widthOf(image) + "x" + heightOf(image);
    } finally {
        release(image);
    }
}

/**
 * A JPEG of the image fitted within `side`, at the best quality that stays within `maxBytes`
 * (the smallest one tried when none does, so the caller can try a smaller side). Empty when
 * the image can't be read.
 */
export async function thumbnail(bytes, mime, side, maxBytes) {
    const image = await decode(bytes, mime);
    if (!image) return new Uint8Array(0);
    try {
        const [width, height] = fit(widthOf(image), heightOf(image), side);
        const canvas = draw(image, 0, 0, widthOf(image), heightOf(image), width, height, "#fff");
        let best = null;
        for (const quality of [0.86, 0.76, 0.64, 0.5, 0.36]) {
            const jpeg = await encode(canvas, "image/jpeg", quality);
            if (!jpeg) break;
            if (!best || jpeg.length < best.length) best = jpeg;
            if (jpeg.length <= maxBytes) return jpeg;
        }
        return best ?? new Uint8Array(0);
    } finally {
        release(image);
    }
}

/** A PNG of the image fitted within `maxSide`, to crop from; null when it can't be read. */
export async function pictureSource(bytes, mime, maxSide) {
    const image = await decode(bytes, mime);
    if (!image) return null;
    try {
        const [width, height] = fit(widthOf(image), heightOf(image), maxSide);
        return await encode(draw(image, 0, 0, widthOf(image), heightOf(image), width, height), "image/png");
    } finally {
        release(image);
    }
}

/** The square at (x, y) of `size` pixels in `png`, as a PNG of `side` by `side`. Empty on failure. */
export async function cropPicture(png, x, y, size, side) {
    const image = await decode(png, "image/png");
    if (!image) return new Uint8Array(0);
    try {
        return await encode(draw(image, x, y, size, size, side, side), "image/png") ?? new Uint8Array(0);
    } finally {
        release(image);
    }
}

export function objectUrl(bytes, mime) {
    return URL.createObjectURL(new Blob([bytes], { type: mime }));
}

export function revoke(url) {
    URL.revokeObjectURL(url);
}

/** Hands the browser a download of the bytes under `name`. */
export function download(bytes, name, mime) {
    const url = objectUrl(bytes, mime || "application/octet-stream");
    const link = document.createElement("a");
    link.href = url;
    link.download = name;
    link.rel = "noopener";
    link.style.display = "none";
    document.body.appendChild(link);
    link.click();
    link.remove();
    // The browser reads the URL after the click returns, so it is released a little later.
    setTimeout(() => URL.revokeObjectURL(url), 60000);
}
