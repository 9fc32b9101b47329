#!/usr/bin/env python3
# Part of the stand-in (replacement) of the app's web API server, used for local runs and tests.
# Regenerates the sample marker files under data/markers/<id>/: tracker blobs (fixed pseudo-random
# bytes), a small waveform PNG and a short Ogg Vorbis clip per marker. The output is committed, so
# this only needs running when the sample data should change. Needs python3 and oggenc
# (from the vorbis-tools package).
#
#   python3 stubs/server/tools/make_sample_data.py
import math
import os
import random
import struct
import subprocess
import tempfile
import wave
import zlib

HERE = os.path.dirname(os.path.abspath(__file__))
MARKERS = os.path.join(HERE, "..", "data", "markers")
RATE = 22050

# id: (seconds, base frequency Hz, png width, png height, rgb of the waveform, tracker seed)
SAMPLES = {
    "1": (2.0, 440.0, 64, 16, (230, 60, 40), 101),
    "2": (3.0, 330.0, 96, 24, (40, 120, 230), 202),
    "3": (1.0, 550.0, 48, 12, (60, 180, 90), 303),
}


def synth(seconds, freq):
    n = int(seconds * RATE)
    out = []
    for i in range(n):
        t = i / RATE
        env = math.sin(math.pi * t / seconds) * (0.6 + 0.4 * math.sin(2 * math.pi * 3 * t))
        s = env * (0.6 * math.sin(2 * math.pi * freq * t) + 0.3 * math.sin(2 * math.pi * 2 * freq * t))
        out.append(max(-1.0, min(1.0, s)))
    return out


def write_ogg(path, samples):
    with tempfile.TemporaryDirectory() as tmp:
        wav = os.path.join(tmp, "a.wav")
        with wave.open(wav, "wb") as w:
            w.setnchannels(1)
            w.setsampwidth(2)
            w.setframerate(RATE)
            w.writeframes(b"".join(struct.pack("<h", int(s * 32000)) for s in samples))
        subprocess.run(["oggenc", "-Q", "-q", "-1", "-o", path, wav], check=True)


def png_chunk(kind, data):
    c = kind + data
    return struct.pack(">I", len(data)) + c + struct.pack(">I", zlib.crc32(c) & 0xFFFFFFFF)


def write_waveform_png(path, samples, width, height, rgb):
    # One column per slice of the clip; the bar height is the slice's peak amplitude.
    per = max(1, len(samples) // width)
    peaks = [max(abs(s) for s in samples[x * per:(x + 1) * per] or [0.0]) for x in range(width)]
    mid = (height - 1) / 2.0
    rows = []
    for y in range(height):
        row = bytearray([0])  # filter type 0 for each scanline
        for x in range(width):
            half = peaks[x] * height / 2.0
            on = abs(y - mid) <= max(0.5, half)
            row += bytes(rgb + (255,)) if on else b"\x00\x00\x00\x00"
        rows.append(bytes(row))
    raw = b"".join(rows)
    ihdr = struct.pack(">IIBBBBB", width, height, 8, 6, 0, 0, 0)  # 8-bit RGBA
    data = b"\x89PNG\r\n\x1a\n" + png_chunk(b"IHDR", ihdr) + png_chunk(b"IDAT", zlib.compress(raw, 9)) + png_chunk(b"IEND", b"")
    with open(path, "wb") as f:
        f.write(data)


def main():
    for mid, (secs, freq, w, h, rgb, seed) in SAMPLES.items():
        d = os.path.join(MARKERS, mid)
        os.makedirs(d, exist_ok=True)
        rnd = random.Random(seed)
        for ext, size in (("fset", 384), ("fset3", 256), ("iset", 512)):
            with open(os.path.join(d, mid + "." + ext), "wb") as f:
                f.write(bytes(rnd.randrange(256) for _ in range(size + int(mid) * 16)))
        samples = synth(secs, freq)
        write_waveform_png(os.path.join(d, "overlay.png"), samples, w, h, rgb)
        write_ogg(os.path.join(d, "audio.ogg"), samples)
        print(mid, "ok")


if __name__ == "__main__":
    main()
