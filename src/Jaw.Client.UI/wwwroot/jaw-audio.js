// Microphone and speaker for JsAudioTools (Media/JsAudioTools.cs): device lists, voice clips
// recorded with MediaRecorder (Ogg Opus where the browser records it, else WebM Opus, which
// the C# side re-boxes as Ogg), a level meter, a test tone and clip playback. Calls that can
// fail answer "" on success and the problem in words otherwise.

const inputKey = "jaw.audio.input";
const outputKey = "jaw.audio.output";

let input = remembered(inputKey);
let output = remembered(outputKey);
let recording = null; // { recorder, stream, chunks, meter }
let recordedMime = "";
const meters = new Map(); // meter element -> { stream, context, frame }

function remembered(key) {
    try { return localStorage.getItem(key) || ""; } catch { return ""; }
}

function remember(key, value) {
    try { localStorage.setItem(key, value); } catch { /* storage refused: kept for this visit */ }
}

function explain(error) {
    switch (error && error.name) {
        case "NotAllowedError":
        case "SecurityError":
            return "Jaw isn't allowed to use the microphone. Allow it in the browser or system settings.";
        case "NotFoundError":
        case "OverconstrainedError":
            return "No microphone was found.";
        case "NotReadableError":
        case "AbortError":
            return "The microphone is busy or couldn't be started.";
        default:
            return "The microphone couldn't be used" + (error && error.message ? ": " + error.message : ".");
    }
}

function microphone() {
    const audio = { echoCancellation: true, noiseSuppression: true };
    if (input) audio.deviceId = { exact: input };
    return navigator.mediaDevices.getUserMedia({ audio });
}

function stopStream(stream) {
    if (stream) stream.getTracks().forEach(track => track.stop());
}

function recordingType() {
    for (const type of ["audio/ogg;codecs=opus", "audio/webm;codecs=opus", "audio/webm"]) {
        if (MediaRecorder.isTypeSupported(type)) return type;
    }
    return "";
}

export function canRecord() {
    return !!(navigator.mediaDevices && navigator.mediaDevices.getUserMedia && window.MediaRecorder);
}

export function canChooseOutput() {
    return typeof HTMLMediaElement !== "undefined" && "setSinkId" in HTMLMediaElement.prototype;
}

/** The devices as JSON { inputs, outputs, input, output, named, problem }; `ask` asks for the microphone first. */
export async function devices(ask) {
    if (!navigator.mediaDevices || !navigator.mediaDevices.enumerateDevices) {
        return JSON.stringify({ problem: "This device offers no microphone." });
    }
    let problem = "";
    if (ask) {
        try {
            stopStream(await navigator.mediaDevices.getUserMedia({ audio: true }));
        } catch (error) {
            problem = explain(error);
        }
    }
    const all = await navigator.mediaDevices.enumerateDevices();
    // "default" and "communications" stand for other entries; the empty choice is the default.
    const list = kind => all
        .filter(d => d.kind === kind && d.deviceId && d.deviceId !== "default" && d.deviceId !== "communications")
        .map(d => ({ id: d.deviceId, label: d.label }));
    const inputs = list("audioinput");
    const outputs = list("audiooutput");
    return JSON.stringify({
        inputs,
        outputs,
        input,
        output,
        named: all.some(d => d.kind === "audioinput" && d.label),
        problem
    });
}

export function setInput(id) {
    input = id || "";
    remember(inputKey, input);
}

export function setOutput(id) {
    output = id || "";
    remember(outputKey, output);
}

/** Starts recording a clip, drawing its level into `meter`. */
export async function start(meter) {
    if (!canRecord()) return "This device can't record audio.";
    cancel();
    let stream;
    try {
        stream = await microphone();
    } catch (error) {
        return explain(error);
    }
    try {
        const type = recordingType();
        const recorder = new MediaRecorder(stream, type ? { mimeType: type, audioBitsPerSecond: 32000 } : {});
        const chunks = [];
        recorder.ondataavailable = e => { if (e.data && e.data.size > 0) chunks.push(e.data); };
        recording = { recorder, stream, chunks, meter };
        recordedMime = recorder.mimeType || type;
        recorder.start(1000);
        // A meter that can't run leaves the recording going without it.
        if (meter) await watch(meter, stream, false).catch(() => { });
        return "";
    } catch (error) {
        stopStream(stream);
        recording = null;
        return "This device can't record audio: " + (error && error.message ? error.message : "unknown error");
    }
}

/** Stops recording and hands back the clip's bytes; null when nothing was recorded. */
export async function stop() {
    const current = recording;
    if (!current) return null;
    recording = null;
    const { recorder, stream, chunks, meter } = current;
    if (recorder.state !== "inactive") {
        await new Promise(done => {
            recorder.addEventListener("stop", done, { once: true });
            recorder.stop();
        });
    }
    stopStream(stream);
    if (meter) meterStop(meter);
    recordedMime = recorder.mimeType || recordedMime;
    if (chunks.length === 0) return null;
    return new Uint8Array(await new Blob(chunks, { type: recordedMime }).arrayBuffer());
}

/** The MIME type of the last recording. */
export function recordedType() {
    return recordedMime;
}

/** Stops recording and keeps nothing. */
export function cancel() {
    const current = recording;
    recording = null;
    if (!current) return;
    current.recorder.ondataavailable = null;
    if (current.recorder.state !== "inactive") current.recorder.stop();
    stopStream(current.stream);
    if (current.meter) meterStop(current.meter);
}

/** Shows the microphone's level in `meter` until meterStop. */
export async function meterStart(meter) {
    if (!canRecord()) return "This device offers no microphone.";
    meterStop(meter);
    let stream;
    try {
        stream = await microphone();
    } catch (error) {
        return explain(error);
    }
    try {
        await watch(meter, stream, true);
        return "";
    } catch {
        stopStream(stream);
        return "The level meter couldn't start on this device.";
    }
}

export function meterStop(meter) {
    const running = meters.get(meter);
    if (!running) return;
    meters.delete(meter);
    cancelAnimationFrame(running.frame);
    if (running.owned) stopStream(running.stream);
    running.context.close().catch(() => { });
    const bar = meter.firstElementChild;
    if (bar) bar.style.width = "0%";
}

// Draws the stream's level as the width of the meter's inner span; `owned` streams stop with it.
async function watch(meter, stream, owned) {
    const context = new AudioContext();
    if (context.state === "suspended") await context.resume().catch(() => { });
    const analyser = context.createAnalyser();
    analyser.fftSize = 1024;
    context.createMediaStreamSource(stream).connect(analyser);
    const samples = new Float32Array(analyser.fftSize);
    const running = { stream, context, owned, frame: 0 };
    meters.set(meter, running);
    const bar = meter.firstElementChild;
    const tick = () => {
        analyser.getFloatTimeDomainData(samples);
        let sum = 0;
        for (const s of samples) sum += s * s;
        // Speech sits around 0.05-0.2 RMS; the square root spreads that over the bar.
        const level = Math.min(100, Math.round(Math.sqrt(Math.sqrt(sum / samples.length)) * 160));
        if (bar) bar.style.width = level + "%";
        running.frame = requestAnimationFrame(tick);
    };
    tick();
}

// Plays a Blob through an <audio> on the chosen output; resolves once playing starts.
async function play(blob) {
    const url = URL.createObjectURL(blob);
    const audio = new Audio();
    audio.src = url;
    const done = () => URL.revokeObjectURL(url);
    audio.addEventListener("ended", done, { once: true });
    audio.addEventListener("error", done, { once: true });
    try {
        await applyOutput(audio);
        await audio.play();
        return "";
    } catch (error) {
        done();
        return error && error.name === "NotAllowedError"
            ? "The browser didn't let Jaw play sound yet. Click on the page and try again."
            : "This device couldn't play that sound.";
    }
}

/** A short two-note chime on the chosen speaker. */
export function playTestSound() {
    const rate = 44100;
    const length = Math.round(rate * 0.6);
    const wav = new DataView(new ArrayBuffer(44 + length * 2));
    const text = (at, s) => [...s].forEach((c, i) => wav.setUint8(at + i, c.charCodeAt(0)));
    text(0, "RIFF"); wav.setUint32(4, 36 + length * 2, true); text(8, "WAVE");
    text(12, "fmt "); wav.setUint32(16, 16, true); wav.setUint16(20, 1, true); wav.setUint16(22, 1, true);
    wav.setUint32(24, rate, true); wav.setUint32(28, rate * 2, true); wav.setUint16(32, 2, true); wav.setUint16(34, 16, true);
    text(36, "data"); wav.setUint32(40, length * 2, true);
    for (let i = 0; i < length; i++) {
        const t = i / rate;
        const note = t < 0.3 ? 660 : 880;
        const local = t < 0.3 ? t : t - 0.3;
        const envelope = Math.min(1, local * 80) * Math.exp(-local * 9);
        wav.setInt16(44 + i * 2, Math.round(Math.sin(2 * Math.PI * note * t) * envelope * 0.5 * 32767), true);
    }
    return play(new Blob([wav.buffer], { type: "audio/wav" }));
}

export function playClip(bytes, mime) {
    return play(new Blob([bytes], { type: mime || "audio/ogg" }));
}

/** Sends an <audio> element's sound to the chosen output, where the browser lets a page choose. */
export async function applyOutput(audio) {
    if (!audio || !output || typeof audio.setSinkId !== "function") return;
    try {
        await audio.setSinkId(output);
    } catch {
        // The device is gone: the default output plays it.
    }
}
