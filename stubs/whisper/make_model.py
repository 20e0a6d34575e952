#!/usr/bin/env python3
"""Stand-in for a downloaded Whisper model: writes a tiny whisper.cpp model with random weights in
the legacy ggml format, which the real Whisper.net runtime loads and runs. Its words are made-up
syllables, not the spoken ones. Standard library only.

usage: make_model.py OUT.bin [OUT2.bin ...]
"""
import math
import random
import struct
import sys
from array import array

N_VOCAB = 51864          # an English-only model
N_AUDIO_CTX, N_TEXT_CTX = 1500, 448
N_STATE, N_HEAD, N_LAYER = 8, 1, 1
N_MELS, N_FFT = 80, 201
N_TEXT_TOKENS = 50256    # ordinary tokens; whisper.cpp names the special ones itself
SPACE_TOKEN = 220        # whisper.cpp looks up " " when it suppresses blanks


def mel_filters():
    """Triangular filters on the mel scale over the 201 bins of a 400-point FFT at 16 kHz."""
    mel = lambda f: 2595 * math.log10(1 + f / 700)
    hz = lambda m: 700 * (10 ** (m / 2595) - 1)
    edges = [hz(mel(8000) * i / (N_MELS + 1)) for i in range(N_MELS + 2)]
    out = array('f')
    for m in range(N_MELS):
        lo, mid, hi = edges[m:m + 3]
        for b in range(N_FFT):
            f = b * 8000 / (N_FFT - 1)
            out.append(max(0.0, min((f - lo) / (mid - lo), (hi - f) / (hi - mid))))
    return out


def words():
    syllables = [c + v for c in "bdfghjklmnprstvwyzcq" for v in "aeiou"]
    for i in range(N_TEXT_TOKENS):
        if i == SPACE_TOKEN:
            yield " "
            continue
        parts, n = [], i + 1
        while n:
            n, r = divmod(n, len(syllables))
            parts.append(syllables[r])
        yield " " + "".join(parts)


def tensors():
    n, v = N_STATE, N_VOCAB
    yield "encoder.positional_embedding", (n, N_AUDIO_CTX), "rand"
    yield "encoder.conv1.weight", (3, N_MELS, n), "half"
    yield "encoder.conv1.bias", (1, n), "zero"
    yield "encoder.conv2.weight", (3, n, n), "half"
    yield "encoder.conv2.bias", (1, n), "zero"
    yield "encoder.ln_post.weight", (n,), "one"
    yield "encoder.ln_post.bias", (n,), "zero"
    yield "decoder.positional_embedding", (n, N_TEXT_CTX), "rand"
    yield "decoder.token_embedding.weight", (n, v), "half"
    yield "decoder.ln.weight", (n,), "one"
    yield "decoder.ln.bias", (n,), "zero"
    for part in ("encoder", "decoder"):
        for i in range(N_LAYER):
            p = f"{part}.blocks.{i}."
            yield p + "mlp_ln.weight", (n,), "one"
            yield p + "mlp_ln.bias", (n,), "zero"
            yield p + "mlp.0.weight", (n, 4 * n), "half"
            yield p + "mlp.0.bias", (4 * n,), "zero"
            yield p + "mlp.2.weight", (4 * n, n), "half"
            yield p + "mlp.2.bias", (n,), "zero"
            for attn in ("attn", "cross_attn") if part == "decoder" else ("attn",):
                yield p + attn + "_ln.weight", (n,), "one"
                yield p + attn + "_ln.bias", (n,), "zero"
                yield p + attn + ".query.weight", (n, n), "half"
                yield p + attn + ".query.bias", (n,), "zero"
                yield p + attn + ".key.weight", (n, n), "half"
                yield p + attn + ".value.weight", (n, n), "half"
                yield p + attn + ".value.bias", (n,), "zero"
                yield p + attn + ".out.weight", (n, n), "half"
                yield p + attn + ".out.bias", (n,), "zero"


def write(path, rng):
    with open(path, "wb") as f:
        f.write(struct.pack("<I", 0x67676D6C))
        f.write(struct.pack("<11i", N_VOCAB, N_AUDIO_CTX, N_STATE, N_HEAD, N_LAYER,
                            N_TEXT_CTX, N_STATE, N_HEAD, N_LAYER, N_MELS, 1))  # ftype 1: f16
        f.write(struct.pack("<2i", N_MELS, N_FFT))
        mel_filters().tofile(f)
        f.write(struct.pack("<i", N_TEXT_TOKENS))
        for w in words():
            b = w.encode()
            f.write(struct.pack("<I", len(b)) + b)
        for name, shape, init in tensors():
            count = math.prod(shape)
            # Weight matrices and convolutions are f16 (type 1), the rest f32 (type 0).
            f.write(struct.pack("<3i", len(shape), len(name), 1 if init == "half" else 0))
            f.write(struct.pack(f"<{len(shape)}i", *shape))
            f.write(name.encode())
            if init == "half":
                f.write(struct.pack(f"<{count}e", *(rng.uniform(-0.5, 0.5) for _ in range(count))))
                continue
            if init == "rand":
                data = array('f', (rng.uniform(-0.5, 0.5) for _ in range(count)))
            else:
                data = array('f', [1.0 if init == "one" else 0.0]) * count
            data.tofile(f)


if __name__ == "__main__":
    if len(sys.argv) < 2:
        sys.exit(__doc__)
    for out in sys.argv[1:]:
        write(out, random.Random(1234))
