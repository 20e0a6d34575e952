"""Stand-in for pyannote.audio (the sidecar's speaker diarization), with only what
ml/meetingbuddy_transcribe.py calls: Pipeline.from_pretrained(config.yaml), calling the pipeline
on a wav file, and itertracks(yield_label=True) on its answer.

Neither PyPI nor the Hugging Face hub can be reached here. The pipeline needs the config.yaml of
the mirror the app downloads, and diarizes plainly: speech regions by energy, each region's median
pitch as its voice feature, and speakers by agglomerative clustering of that feature.
"""

import os
import wave
from collections import namedtuple

import numpy as np

Segment = namedtuple("Segment", "start end")

RATE = 16000
FRAME = RATE // 25  # 40 ms


class Pipeline:
    # Regions whose pitches differ by less than this (log ratio, about 20%) are one voice.
    THRESHOLD = 0.18

    @classmethod
    def from_pretrained(cls, checkpoint, **kwargs):
        if not os.path.isfile(checkpoint):
            raise OSError(f"{checkpoint} is not a pipeline config and the hub cannot be reached here")
        return cls()

    def __call__(self, path):
        with wave.open(path) as w:
            if w.getframerate() != RATE or w.getsampwidth() != 2 or w.getnchannels() != 1:
                raise ValueError("expects 16 kHz 16-bit mono wav")
            samples = np.frombuffer(w.readframes(w.getnframes()), dtype="<i2").astype(np.float32) / 32768
        regions = [(s, e, p) for s, e in _speech(samples) if (p := _pitch(samples[s:e])) is not None]
        labels = _cluster([np.log(p) for _, _, p in regions], self.THRESHOLD)
        return _Annotation([(Segment(s / RATE, e / RATE), f"SPEAKER_{k:02d}") for (s, e, _), k in zip(regions, labels)])


class _Annotation:
    def __init__(self, tracks):
        self._tracks = tracks

    def itertracks(self, yield_label=False):
        for i, (segment, label) in enumerate(self._tracks):
            yield (segment, i, label) if yield_label else (segment, i)


def _speech(samples, min_gap=0.3):
    frames = len(samples) // FRAME
    if frames == 0:
        return []
    rms = np.sqrt(np.mean(samples[:frames * FRAME].reshape(frames, FRAME) ** 2, axis=1))
    loud = np.flatnonzero(rms > max(0.1 * np.percentile(rms, 95), 1e-3))
    regions = []
    for f in loud:
        if regions and f - regions[-1][1] <= min_gap * 25:
            regions[-1][1] = f + 1
        else:
            regions.append([f, f + 1])
    return [(s * FRAME, e * FRAME) for s, e in regions if e - s >= 3]


def _pitch(region):
    """Median pitch of the voiced frames by autocorrelation, or None when nothing is voiced."""
    pitches = []
    lo, hi = RATE // 400, RATE // 60
    for i in range(0, len(region) - FRAME + 1, FRAME):
        frame = region[i:i + FRAME] - region[i:i + FRAME].mean()
        ac = np.correlate(frame, frame, "full")[FRAME - 1:]
        if ac[0] <= 0:
            continue
        lag = lo + int(np.argmax(ac[lo:hi]))
        if ac[lag] / ac[0] > 0.4:
            pitches.append(RATE / lag)
    return float(np.median(pitches)) if pitches else None


def _cluster(features, threshold):
    """Centroid-linkage agglomerative clustering; labels numbered in order of first appearance."""
    clusters = [[i] for i in range(len(features))]
    while len(clusters) > 1:
        mean = [np.mean([features[i] for i in c]) for c in clusters]
        a, b = min(((a, b) for a in range(len(clusters)) for b in range(a + 1, len(clusters))),
                   key=lambda ab: abs(mean[ab[0]] - mean[ab[1]]))
        if abs(mean[a] - mean[b]) >= threshold:
            break
        clusters[a] += clusters.pop(b)
    labels = [0] * len(features)
    for k, c in enumerate(sorted(clusters, key=min)):
        for i in c:
            labels[i] = k
    return labels
