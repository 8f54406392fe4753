# Stand-in for Sentry's event ingestion (the host named in PANTRYDESK_SENTRY_DSN): accepts
# POST /api/<project>/envelope/ and /api/<project>/store/, keeps each request body (ungzipped)
# as a file in the folder given to handle(), and answers 200 {"id": <event id>}.
# Served by ../tls_front.py (started by ../start.sh).
import json
import os
import re
import time
import uuid
import zlib

_PATH = re.compile(r"^/api/(\d+)/(envelope|store)/?$")


def _event_id(kind, body):
    try:
        if kind == "envelope":
            header = json.loads(body.split(b"\n", 1)[0] or b"{}")
        else:
            header = json.loads(body)
        if isinstance(header, dict) and header.get("event_id"):
            return re.sub(r"[^0-9a-zA-Z]", "", str(header["event_id"]))[:64] or uuid.uuid4().hex
    except ValueError:
        pass
    return uuid.uuid4().hex


def handle(method, path, query, headers, body, folder):
    """Keeps one event request. headers: lower-cased names. Returns (status, json body)."""
    m = _PATH.match(path)
    if not m:
        return 404, {"detail": "not found"}
    if method != "POST":
        return 405, {"detail": "method not allowed"}
    auth = headers.get("x-sentry-auth", "") + " " + headers.get("authorization", "")
    if "sentry_key=" not in auth and not query.get("sentry_key"):
        return 401, {"detail": "missing authorization information"}

    encoding = headers.get("content-encoding", "").strip().lower()
    suffix = ""
    if encoding in ("gzip", "deflate"):
        try:
            body = zlib.decompress(body, 47)  # 47: zlib or gzip header, detected
        except zlib.error:
            return 400, {"detail": "bad compressed body"}
    elif encoding:
        suffix = "." + re.sub(r"[^a-z0-9]", "", encoding)  # kept as sent, e.g. .br

    project, kind = m.group(1), m.group(2)
    event_id = _event_id(kind, body)
    os.makedirs(folder, exist_ok=True)
    name = f"{time.strftime('%Y%m%dT%H%M%S')}-p{project}-{kind}-{event_id}{suffix}"
    with open(os.path.join(folder, name), "wb") as f:
        f.write(body)
    return 200, {"id": event_id}
