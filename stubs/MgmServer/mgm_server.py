#!/usr/bin/env python3
"""Stand-in for the management server that ng2app.Ng2Agent activates with and links to.

Answers the activation POST (config mgmUrl) with status "OK", or "ERROR" and a description when
brno or wsno is empty, and accepts the agent's websocket (config wsUrl + matcherId), logging the
activations and every message that arrives. Python 3 standard library only.
    python3 stubs/MgmServer/mgm_server.py [port]      (default 38080, on 127.0.0.1)
"""
import base64, hashlib, json, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

WS_PATH = "/AppToServer/"


def log(text):
    print(text, flush=True)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        log("ACTIVATE " + body.decode("utf-8"))
        msg = json.loads(body)
        empty = [k for k in ("brno", "wsno") if not msg.get(k)]
        if empty:
            reply = {"status": "ERROR", "description": "、".join(empty) + " 未設定"}
        else:
            reply = {"status": "OK"}
        data = json.dumps(reply, ensure_ascii=False).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        key = self.headers.get("Sec-WebSocket-Key")
        if not self.path.startswith(WS_PATH) or not key:
            self.send_error(404)
            return
        accept = base64.b64encode(hashlib.sha1((key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11").encode()).digest())
        self.send_response(101)
        self.send_header("Upgrade", "websocket")
        self.send_header("Connection", "Upgrade")
        self.send_header("Sec-WebSocket-Accept", accept.decode())
        self.end_headers()
        self.wfile.flush()
        matcher_id = self.path[len(WS_PATH):]
        log("WS-OPEN " + matcher_id)
        message = b""
        while True:
            frame = self.read_frame()
            if frame is None or frame[0] == 8:
                break
            if frame[0] == 9:
                self.send_frame(10, frame[1])
            elif frame[0] in (0, 1, 2):
                message += frame[1]
                if frame[2]:
                    log("WS-RECV " + matcher_id + " " + message.decode("utf-8", "replace"))
                    message = b""
        if frame is not None:
            self.send_frame(8, frame[1][:2])
        log("WS-CLOSE " + matcher_id)
        self.close_connection = True

    def read_frame(self):
        head = self.rfile.read(2)
        if len(head) < 2:
            return None
        size = head[1] & 127
        if size == 126:
            size = int.from_bytes(self.rfile.read(2), "big")
        elif size == 127:
            size = int.from_bytes(self.rfile.read(8), "big")
        mask = self.rfile.read(4) if head[1] & 128 else b"\0\0\0\0"
        data = bytes(b ^ mask[i % 4] for i, b in enumerate(self.rfile.read(size)))
        return head[0] & 15, data, head[0] & 128

    def send_frame(self, opcode, data):
        self.wfile.write(bytes([128 | opcode, len(data)]) + data)
        self.wfile.flush()

    def log_message(self, format, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 38080
    log("management server stand-in on 127.0.0.1:%d" % port)
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
