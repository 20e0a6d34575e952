#!/usr/bin/env bash
# One-time setup of the maximum-accuracy sidecar (macOS): uv, a Python 3.12 venv at
# ~/Library/Application Support/MeetingBuddy/ml/venv (the app's LocalApplicationData), and the
# libraries meetingbuddy_transcribe.py imports. Each phase prints a line the app shows as its
# progress; any failure exits non-zero.
set -euo pipefail

ml="$HOME/Library/Application Support/MeetingBuddy/ml"
venv="$ml/venv"
python="$venv/bin/python"
export UV_INSTALL_DIR="$ml/uv" UV_PYTHON_INSTALL_DIR="$ml/python" UV_CACHE_DIR="$ml/uv-cache" UV_NO_MODIFY_PATH=1
uv="$UV_INSTALL_DIR/uv"
mkdir -p "$ml"

if [ ! -x "$uv" ]; then
  echo "downloading uv"
  curl -LsSf https://astral.sh/uv/install.sh | sh
fi

echo "creating the Python 3.12 venv"
"$uv" venv --python 3.12 --allow-existing "$venv"

echo "installing torch"
"$uv" pip install --python "$python" torch torchaudio

echo "installing the speech and speaker libraries (faster-whisper step): onnx-asr, pyannote.audio"
"$uv" pip install --python "$python" "onnx-asr[cpu,hub]" "pyannote.audio>=3.1,<4"

echo "verifying the install"
"$python" -c "import onnx_asr, pyannote.audio"
echo "done"
