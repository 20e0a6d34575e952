"""Stand-in for the onnx-asr package (the sidecar's parakeet speech recognition), with only what
ml/meetingbuddy_transcribe.py calls: load_model(...).with_vad(load_vad(...)).recognize(wav).

Neither PyPI nor the Hugging Face hub can be reached here. The "silero" VAD finds speech by
energy, and each speech region is recognized by Debian's pocketsphinx (python3-pocketsphinx with
pocketsphinx-en-us, usable from /usr/bin/python3 only). Like the real package, load_model reads
the model from the Hugging Face cache under HF_HOME and fails when it is not there, since nothing
can be downloaded.
"""

import os
import wave
from collections import namedtuple

import numpy as np

SegmentResult = namedtuple("SegmentResult", "start end text")

RATE = 16000
_REPOS = {"nemo-parakeet-tdt-0.6b-v2": "istupakov/parakeet-tdt-0.6b-v2-onnx"}


def load_model(model, path=None, **kwargs):
    home = os.environ.get("HF_HOME") or os.path.join(os.path.expanduser("~"), ".cache", "huggingface")
    cached = os.path.join(home, "hub", "models--" + _REPOS[model].replace("/", "--"))
    if path is None and not os.path.isdir(cached):
        raise OSError(f"{_REPOS[model]} is not in the Hugging Face cache ({cached}) and cannot be downloaded here")
    return _Model()


def load_vad(model="silero", **kwargs):
    return _EnergyVad()


def _read_wav(path):
    with wave.open(path) as w:
        if w.getsampwidth() != 2:
            raise ValueError("only 16-bit PCM wav files are supported")
        samples = np.frombuffer(w.readframes(w.getnframes()), dtype="<i2").astype(np.float32) / 32768
        samples = samples.reshape(-1, w.getnchannels()).mean(axis=1)
        rate = w.getframerate()
    if rate != RATE:
        samples = np.interp(np.arange(0, len(samples), rate / RATE), np.arange(len(samples)), samples)
    return samples.astype(np.float32)


class _EnergyVad:
    FRAME = RATE // 100  # 10 ms

    def regions(self, samples, min_silence=0.5, min_speech=0.2, pad=0.3):
        """(start, end) sample ranges of speech, frames well above the recording's quiet level, with
        some of the quiet around them kept."""
        frames = len(samples) // self.FRAME
        if frames == 0:
            return []
        rms = np.sqrt(np.mean(samples[:frames * self.FRAME].reshape(frames, self.FRAME) ** 2, axis=1))
        loud = rms > max(0.1 * np.percentile(rms, 95), 1e-3)
        regions, start, quiet = [], None, 0
        for i, on in enumerate(np.append(loud, False)):
            if on:
                start = i if start is None else start
                quiet = 0
            elif start is not None:
                quiet += 1
                if quiet >= min_silence * 100 or i == frames:
                    end = i - quiet + 1
                    if end - start >= min_speech * 100:
                        regions.append((max(0, int((start / 100 - pad) * RATE)),
                                        min(len(samples), int((end / 100 + pad) * RATE))))
                    start, quiet = None, 0
        return regions


class _Model:
    def with_vad(self, vad, **kwargs):
        return _VadModel(vad)


class _VadModel:
    def __init__(self, vad):
        from pocketsphinx import Decoder, get_model_path

        models = get_model_path()
        config = Decoder.default_config()
        config.set_string("-hmm", os.path.join(models, "en-us"))
        config.set_string("-lm", os.path.join(models, "en-us.lm.bin"))
        config.set_string("-dict", os.path.join(models, "cmudict-en-us.dict"))
        config.set_string("-logfn", os.devnull)
        # Noise removal and silence removal change the words from run to run and shift their times.
        config.set_boolean("-remove_noise", False)
        config.set_boolean("-remove_silence", False)
        self._decoder = Decoder(config)
        self._vad = vad

    def recognize(self, path, **kwargs):
        samples = _read_wav(path)
        for start, end in self._vad.regions(samples):
            pcm = (np.clip(samples[start:end], -1, 1) * 32767).astype("<i2").tobytes()
            self._decoder.start_utt()
            self._decoder.process_raw(pcm, False, True)
            self._decoder.end_utt()
            # seg() counts 100 frames a second; fillers (<s>, <sil>, [NOISE]) are not words.
            words = [(s.word.split("(")[0], s.start_frame, s.end_frame) for s in self._decoder.seg()
                     if not s.word.startswith(("<", "["))]
            if words:
                yield SegmentResult(start / RATE + words[0][1] / 100, start / RATE + (words[-1][2] + 1) / 100,
                                    " ".join(w for w, _, _ in words))
