#!/usr/bin/env python3
# Stand-in for the Discord chat client's local IPC pipe. Listens on the Unix socket where Mono's
# NamedPipeClientStream looks for "discord-ipc-0" ($TMPDIR or /tmp, CoreFxPipe_discord-ipc-0).
# Frames are int32 opcode, int32 length (little-endian) and UTF-8 JSON. It answers the handshake
# (op 0) with a READY event and each command (op 1) with the command echoed back, and prints each
# SET_ACTIVITY's activity as one JSON line.
import json, os, socket, struct, sys, threading

path = os.path.join(os.environ.get("TMPDIR") or "/tmp", "CoreFxPipe_discord-ipc-0")

def read(conn, n):
    data = b""
    while len(data) < n:
        part = conn.recv(n - len(data))
        if not part:
            raise EOFError
        data += part
    return data

def send(conn, op, payload):
    body = json.dumps(payload).encode()
    conn.sendall(struct.pack("<ii", op, len(body)) + body)

def serve(conn):
    with conn:
        try:
            while True:
                op, length = struct.unpack("<ii", read(conn, 8))
                msg = json.loads(read(conn, length))
                if op == 0:
                    send(conn, 1, {"cmd": "DISPATCH", "evt": "READY", "data": {"v": 1}})
                    continue
                if msg.get("cmd") == "SET_ACTIVITY":
                    print(json.dumps(msg["args"]["activity"]), flush=True)
                send(conn, 1, {"cmd": msg.get("cmd"), "nonce": msg.get("nonce"), "evt": None, "data": msg.get("args")})
        except (EOFError, ConnectionError):
            pass

if os.path.exists(path):
    os.unlink(path)
server = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
server.bind(path)
server.listen()
print("listening on " + path, file=sys.stderr, flush=True)
while True:
    threading.Thread(target=serve, args=(server.accept()[0],), daemon=True).start()
