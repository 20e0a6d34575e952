# One-time setup of the maximum-accuracy sidecar (Windows): uv, a Python 3.12 venv at
# LocalApplicationData\MeetingBuddy\ml\venv, and the libraries meetingbuddy_transcribe.py imports.
# Each phase prints a line the app shows as its progress; any failure exits non-zero.
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'

$ml = Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'MeetingBuddy\ml'
$venv = Join-Path $ml 'venv'
$python = Join-Path $venv 'Scripts\python.exe'
$env:UV_INSTALL_DIR = Join-Path $ml 'uv'
$env:UV_PYTHON_INSTALL_DIR = Join-Path $ml 'python'
$env:UV_CACHE_DIR = Join-Path $ml 'uv-cache'
$env:UV_NO_MODIFY_PATH = '1'
$uv = Join-Path $env:UV_INSTALL_DIR 'uv.exe'
New-Item -ItemType Directory -Force -Path $ml | Out-Null

function Step([string] $what) {
    & $uv @args
    if ($LASTEXITCODE -ne 0) { Write-Output "failed: $what"; exit $LASTEXITCODE }
}

if (-not (Test-Path $uv)) {
    Write-Output 'downloading uv'
    Invoke-RestMethod https://astral.sh/uv/install.ps1 | Invoke-Expression
}

Write-Output 'creating the Python 3.12 venv'
Step 'venv' venv --python 3.12 --allow-existing $venv

Write-Output 'installing torch (the build for this machine''s GPU, if any)'
Step 'torch' pip install --python $python --torch-backend auto torch torchaudio

Write-Output 'installing the speech and speaker libraries (faster-whisper step): onnx-asr, pyannote.audio'
Step 'libraries' pip install --python $python 'onnx-asr[cpu,hub]' 'pyannote.audio>=3.1,<4'

Write-Output 'verifying the install'
& $python -c 'import onnx_asr, pyannote.audio'
if ($LASTEXITCODE -ne 0) { Write-Output 'failed: verify'; exit $LASTEXITCODE }
Write-Output 'done'
