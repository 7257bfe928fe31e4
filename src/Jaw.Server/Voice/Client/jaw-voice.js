// The voice test page's call: a WebRTC connection to this node's voice host, its offer posted to
// /api/voice/test/{call} and the node's answer taken back, the microphone sent, what others send played, and the
// counters reported to /api/voice/test/report. With a base key, frames are SFrame-sealed end to end.
import { microphone, meter, play, stopStream } from "./jaw-audio.js";

// Receiving seats in the offer besides the one that sends: how many others can be heard.
const Listening = 3;

function gathered(pc) {
    return pc.iceGatheringState === "complete" ? Promise.resolve() : new Promise(resolve =>
        pc.addEventListener("icegatheringstatechange", () => pc.iceGatheringState === "complete" && resolve()));
}

export async function join(call, baseKey) {
    const pc = new RTCPeerConnection({ bundlePolicy: "max-bundle" });
    const mic = await microphone();
    const sealing = baseKey && typeof RTCRtpScriptTransform !== "undefined";
    const worker = sealing ? new Worker(new URL("./jaw-voice-worker.js", import.meta.url), { type: "module" }) : null;
    const kid = crypto.getRandomValues(new Uint32Array(1))[0];
    const { sender } = pc.addTransceiver(mic.getAudioTracks()[0], { direction: "sendrecv" });
    if (sealing) sender.transform = new RTCRtpScriptTransform(worker, { side: "send", baseKey, kid });
    for (let i = 0; i < Listening; i++) pc.addTransceiver("audio", { direction: "recvonly" });
    const heard = [];
    pc.ontrack = event => {
        if (sealing) event.receiver.transform = new RTCRtpScriptTransform(worker, { side: "receive", baseKey });
        heard.push({ audio: play(event.track), meter: meter(new MediaStream([event.track])) });
    };
    await pc.setLocalDescription(await pc.createOffer());
    await gathered(pc);
    const response = await fetch("/api/voice/test/" + encodeURIComponent(call), { method: "POST", body: pc.localDescription.sdp });
    const answer = await response.text();
    if (!response.ok) {
        pc.close();
        stopStream(mic);
        throw new Error(answer || response.statusText);
    }
    await pc.setRemoteDescription({ type: "answer", sdp: answer });

    return {
        sealing,
        state: () => pc.connectionState,
        /** The counters of this connection, as the report carries them. */
        async counters() {
            const counters = { packetsReceived: 0, packetsSent: 0, audioEnergy: 0, samples: 0, concealed: 0 };
            (await pc.getStats()).forEach(stat => {
                if (stat.type === "inbound-rtp" && stat.kind === "audio") {
                    counters.packetsReceived += stat.packetsReceived || 0;
                    counters.audioEnergy += stat.totalAudioEnergy || 0;
                    counters.samples += stat.totalSamplesReceived || 0;
                    counters.concealed += stat.concealedSamples || 0;
                } else if (stat.type === "outbound-rtp" && stat.kind === "audio") {
                    counters.packetsSent += stat.packetsSent || 0;
                }
            });
            counters.level = Math.max(0, ...heard.map(h => h.meter.level()));
            return counters;
        },
        async report(note) {
            const { level, ...counters } = await this.counters();
            await fetch("/api/voice/test/report", { method: "POST", body: JSON.stringify({ ...counters, note }) });
        },
        close() {
            heard.forEach(h => { h.meter.stop(); h.audio.remove(); });
            worker?.terminate();
            pc.close();
            stopStream(mic);
        },
    };
}

export async function report(body) {
    await fetch("/api/voice/test/report", { method: "POST", body: JSON.stringify(body) });
}
