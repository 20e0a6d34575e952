#!/usr/bin/env bash
# Starts MeetingBuddy on a machine without Windows audio, with its stand-ins from stubs/: it
# installs what is missing, builds, makes the stand-in audio devices (WAV files spoken by
# espeak-ng) when there are none, starts Xvfb when no display is set, and runs the app.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
cd "$root"

# --max-accuracy also lays down the stand-in of a finished maximum-accuracy setup (see below).
sidecar=false
[ "${1:-}" = "--max-accuracy" ] && sidecar=true

need=()
packages=(xvfb libmp3lame0 libgomp1 espeak-ng sox)
$sidecar && packages+=(python3-pocketsphinx pocketsphinx-en-us python3-numpy)
for pkg in "${packages[@]}"; do
  dpkg -s "$pkg" > /dev/null 2>&1 || need+=("$pkg")
done
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" > /dev/null
fi

dotnet build MeetingBuddy.App/MeetingBuddy.App.csproj -v q -nologo -clp:ErrorsOnly

# The default output folder is Documents/MeetingBuddy, and the system names no Documents folder
# that does not exist.
mkdir -p "$HOME/Documents"

data="${XDG_DATA_HOME:-$HOME/.local/share}/MeetingBuddy"
export MEETINGBUDDY_AUDIO_DEVICES="${MEETINGBUDDY_AUDIO_DEVICES:-$data/audio-devices}"

# Stand-in devices: one microphone (one voice) and one speaker (two other voices taking turns),
# their sentences interleaved like a conversation.
if [ ! -d "$MEETINGBUDDY_AUDIO_DEVICES" ]; then
  tmp="$(mktemp -d)"
  say() { espeak-ng -v "$1" -p "$2" -s 150 -w "$tmp/s.wav" "$3"; sox "$tmp/s.wav" -r 48000 "$tmp/$4.wav" pad 0 "$5"; }
  say en-us+m3 35 "Good morning everyone, thanks for joining the planning call." t1 1.5
  say en-us+m1 45 "Morning. I have the numbers from last week ready to share." m1 1.5
  say en-gb+f4 80 "Great. Can we start with the release date for the new version?" t2 1.5
  say en-us+m1 45 "We are on track for Friday, but the installer still needs testing." m2 1.5
  say en-us+m3 35 "Okay. Sarah, will you send the test plan by Wednesday?" t3 1.5
  say en-gb+f4 80 "Yes, I will send it tomorrow and book a review on Thursday." t4 1.5
  len() { soxi -D "$tmp/$1.wav"; }
  mkdir -p "$MEETINGBUDDY_AUDIO_DEVICES/microphones" "$MEETINGBUDDY_AUDIO_DEVICES/speakers"
  # The microphone stays silent while the speakers talk, and the other way round.
  sox "$tmp/m1.wav" "$tmp/m1p.wav" pad "$(len t1)" "$(len t2)"
  sox "$tmp/m1p.wav" "$tmp/m2.wav" "$MEETINGBUDDY_AUDIO_DEVICES/microphones/Desk Microphone.wav"
  sox "$tmp/t1.wav" "$tmp/t1p.wav" pad 0 "$(len m1)"
  sox "$tmp/t2.wav" "$tmp/t2p.wav" pad 0 "$(len m2)"
  sox "$tmp/t1p.wav" "$tmp/t2p.wav" "$tmp/t3.wav" "$tmp/t4.wav" -c 2 -e floating-point -b 32 \
    "$MEETINGBUDDY_AUDIO_DEVICES/speakers/Desk Speakers.wav"
  # The speaker's active audio sessions: a line naming zoom.exe here means a Zoom call plays.
  : > "$MEETINGBUDDY_AUDIO_DEVICES/speakers/Desk Speakers.sessions"
  rm -rf "$tmp"
fi

# Whisper models cannot be downloaded here: the generated stand-in goes where WhisperModels looks
# for the live model (small.en) and the cleanup's models (small.en for Good, medium.en for Best).
mkdir -p "$data/models"
for model in smallen mediumen; do
  [ -f "$data/models/ggml-$model.bin" ] || python3 stubs/whisper/make_model.py "$data/models/ggml-$model.bin"
done

# The diarization stand-in loads no model but, like the engine, needs its two model files to be
# there; with them in place DiarizationModels downloads nothing.
for model in pyannote-segmentation-3-0 3dspeaker-eres2net-base-16k; do
  [ -f "$data/models/$model.onnx" ] || echo "stand-in for a diarization model" > "$data/models/$model.onnx"
done

# Sets one key of the app's settings.json, keeping the others.
setting() {
  python3 - "$data/settings.json" "$1" "$2" <<'PY'
import json, os, sys
path, key, value = sys.argv[1:]
settings = json.load(open(path)) if os.path.exists(path) else {}
settings[key] = value
os.makedirs(os.path.dirname(path), exist_ok=True)
json.dump(settings, open(path, "w"), indent=2)
PY
}

# The Claude Messages API cannot be reached here: its stand-in answers on this machine.
python3 stubs/claude/messages_api.py 8765 > /dev/null 2>&1 &
setting ClaudeApiUrl http://127.0.0.1:8765/v1/messages

# The update server cannot be had either: stubs/update (a manifest naming version 1.1.0 and its
# installer with the installer's SHA-256) is served here instead.
python3 -m http.server 8766 --bind 127.0.0.1 --directory stubs/update > /dev/null 2>&1 &
setting UpdateManifestUrl http://127.0.0.1:8766/latest.json

# The diarization mirror cannot be reached: its stand-in bundle (the pipeline's config.yaml) is
# zipped and served here.
mirror="$(mktemp -d)"
python3 -c 'import sys, zipfile; zipfile.ZipFile(sys.argv[1], "w").write(sys.argv[2], "config.yaml")' \
  "$mirror/pyannote-3.1.zip" stubs/pyannote-mirror/config.yaml
python3 -m http.server 8767 --bind 127.0.0.1 --directory "$mirror" > /dev/null 2>&1 &
setting PyannoteMirrorUrl http://127.0.0.1:8767/pyannote-3.1.zip

# What a finished maximum-accuracy setup leaves behind, when asked: the venv's python (the
# stand-in that runs Debian's python3 with the stand-in engines of stubs/ml) and the speech
# model's folder in the Hugging Face cache. Without it, choosing Best runs the real setup.
if $sidecar; then
  mkdir -p "$data/ml/venv/Scripts" "$data/ml/hf/hub/models--istupakov--parakeet-tdt-0.6b-v2-onnx"
  ln -sf "$root/stubs/ml/venv-python" "$data/ml/venv/Scripts/python.exe"
fi

if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:77
  Xvfb "$DISPLAY" -screen 0 1280x800x24 -nolisten tcp > /dev/null 2>&1 &
  sleep 1
fi

trap 'kill $(jobs -p) 2> /dev/null; rm -rf "$mirror"' EXIT
dotnet run --project MeetingBuddy.App/MeetingBuddy.App.csproj --no-build
