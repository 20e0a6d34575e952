"""Maximum-accuracy sidecar: re-transcribes the "Them" recording and identifies its speakers.

Run by the app in the venv that the one-time setup provisions:

    python meetingbuddy_transcribe.py --them WAV --out JSON --engine parakeet [--no-diarize]

Progress goes to stderr as "MBPROGRESS <fraction> <text>". The answer written to JSON is
{"segments": [{"source": "Them", "text", "start", "end", "speaker"}]} (seconds; speaker is a
0-based number, only when diarizing) or {"error": "..."}.
"""

import argparse
import json
import os
import sys
import wave

PARAKEET = "nemo-parakeet-tdt-0.6b-v2"


def progress(fraction, text):
    print(f"MBPROGRESS {fraction:.3f} {text}", file=sys.stderr, flush=True)


def duration(path):
    with wave.open(path) as w:
        return w.getnframes() / w.getframerate()


def transcribe(path):
    import onnx_asr

    progress(0.02, "Loading the speech model")
    model = onnx_asr.load_model(PARAKEET).with_vad(onnx_asr.load_vad("silero"))
    total = max(duration(path), 1e-6)
    segments = []
    for result in model.recognize(path):
        text = result.text.strip()
        if text:
            segments.append({"source": "Them", "text": text,
                             "start": round(result.start, 3), "end": round(result.end, 3)})
        progress(0.05 + 0.65 * min(result.end / total, 1.0), "Transcribing")
    return segments


def diarize(path, segments):
    from pyannote.audio import Pipeline

    progress(0.72, "Identifying speakers")
    pyannote_dir = os.environ.get("MB_PYANNOTE_DIR")
    pipeline = Pipeline.from_pretrained(os.path.join(pyannote_dir, "config.yaml") if pyannote_dir
                                        else "pyannote/speaker-diarization-3.1")
    turns = [(turn.start, turn.end, label)
             for turn, _, label in pipeline(path).itertracks(yield_label=True)]
    numbers = {}
    for _, _, label in sorted(turns):
        numbers.setdefault(label, len(numbers))
    # Each segment takes the speaker whose turns overlap it the most.
    for seg in segments:
        overlap = {}
        for start, end, label in turns:
            shared = min(end, seg["end"]) - max(start, seg["start"])
            if shared > 0:
                overlap[label] = overlap.get(label, 0.0) + shared
        if overlap:
            seg["speaker"] = numbers[max(overlap, key=overlap.get)]


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--them", required=True)
    parser.add_argument("--out", required=True)
    parser.add_argument("--engine", choices=["parakeet"], default="parakeet")
    parser.add_argument("--no-diarize", action="store_true")
    args = parser.parse_args()
    try:
        segments = transcribe(args.them)
        if not args.no_diarize:
            diarize(args.them, segments)
        answer, code = {"segments": segments}, 0
    except Exception as e:
        answer, code = {"error": f"{type(e).__name__}: {e}"}, 1
    with open(args.out, "w", encoding="utf-8") as f:
        json.dump(answer, f)
    progress(1.0, "Done")
    return code


if __name__ == "__main__":
    sys.exit(main())
