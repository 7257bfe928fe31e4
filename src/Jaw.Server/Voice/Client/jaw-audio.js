// Microphone, playback and a level meter for the voice test page.

export function microphone() {
    return navigator.mediaDevices.getUserMedia({ audio: { echoCancellation: true, noiseSuppression: true } });
}

/** Plays a remote track in an audio element added to the page. */
export function play(track) {
    const audio = document.createElement("audio");
    audio.autoplay = true;
    audio.srcObject = new MediaStream([track]);
    document.body.append(audio);
    return audio;
}

/** The level of a stream, 0 to 1, read whenever level() is called. */
export function meter(stream) {
    const context = new AudioContext();
    const analyser = context.createAnalyser();
    context.createMediaStreamSource(stream).connect(analyser);
    const samples = new Float32Array(analyser.fftSize);
    return {
        level() {
            analyser.getFloatTimeDomainData(samples);
            return Math.sqrt(samples.reduce((sum, s) => sum + s * s, 0) / samples.length);
        },
        stop() { context.close(); },
    };
}

export function stopStream(stream) {
    stream.getTracks().forEach(track => track.stop());
}
