#!/usr/bin/env python3
"""Stand-in for the Claude Messages API (POST /v1/messages), which cannot be reached here.

It checks the x-api-key and anthropic-version headers and answers in the API's shapes: an error
body for a bad request, and for a good one a message whose text is a summary computed from the
transcript it was sent, under the headings that the system prompt asks for. No model runs.

usage: messages_api.py [PORT]   (listens on 127.0.0.1, 8765 by default)
"""
import json
import re
import sys
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

LINE = re.compile(r"^\[(\d\d:\d\d:\d\d)\] ([^:]+): (.*)$")
ACTION = re.compile(r"\b(will|should|must|need to|needs to|let's|please|send|book|follow up|by (monday|tuesday|wednesday|thursday|friday))\b", re.I)


def sentences(text):
    return [s.strip() for s in re.split(r"(?<=[.!?])\s+", text) if s.strip()]


def summarize(system, transcript):
    lines = [m.groups() for m in map(LINE.match, transcript.splitlines()) if m]
    speakers = {}
    turns, last = [], None
    for at, who, text in lines:
        speakers[who] = speakers.get(who, 0) + 1
        if who != last:
            turns.append((at, who, sentences(text)[0] if sentences(text) else text))
            last = who
    said = [(who, s) for _, who, text in lines for s in sentences(text)]
    sections = {
        "overview": [f"A conversation of {len(lines)} lines between {len(speakers)} speakers: "
                     + ", ".join(f"{w} ({n} lines)" for w, n in speakers.items()) + "."] if lines else [],
        "key": [f"- {at} {who}: {s}" for at, who, s in turns],
        "action": [f"- {who}: {s}" for who, s in said if ACTION.search(s) and not s.endswith("?")],
        "question": [f"- {who}: {s}" for who, s in said if s.endswith("?")],
    }
    out = []
    for heading in re.findall(r"^## (.+)$", system, re.M):
        body = next((v for k, v in sections.items() if k in heading.lower()), [])
        if body:
            out.append(f"## {heading}\n" + "\n".join(body))
    return "\n\n".join(out) if out else "No dialogue found in the transcript."


class Handler(BaseHTTPRequestHandler):
    def error(self, status, kind, message):
        self.reply(status, {"type": "error", "error": {"type": kind, "message": message}})

    def reply(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        if self.path.rstrip("/") != "/v1/messages":
            return self.error(404, "not_found_error", "Not found")
        if not self.headers.get("x-api-key"):
            return self.error(401, "authentication_error", "x-api-key header is required")
        if not self.headers.get("anthropic-version"):
            return self.error(400, "invalid_request_error", "anthropic-version header is required")
        try:
            req = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
            transcript = "\n".join(m["content"] for m in req["messages"] if m["role"] == "user")
            model, system = req["model"], req.get("system", "")
        except (ValueError, KeyError, TypeError) as e:
            return self.error(400, "invalid_request_error", f"Malformed request: {e}")
        text = summarize(system, transcript)
        self.reply(200, {
            "id": "msg_" + uuid.uuid4().hex[:24], "type": "message", "role": "assistant", "model": model,
            "content": [{"type": "text", "text": text}], "stop_reason": "end_turn", "stop_sequence": None,
            "usage": {"input_tokens": len(transcript.split()), "output_tokens": len(text.split())},
        })


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8765), Handler).serve_forever()
