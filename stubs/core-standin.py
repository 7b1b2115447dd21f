#!/usr/bin/env python3
"""Stand-in for Xray and sing-box, the outside cores VelroVia starts: not the real programs.

It takes `run -c FILE` like both of them, reads the JSON config and opens a TCP listener on
127.0.0.1 for every inbound that has a `port` (Xray's form) or `listen_port` (sing-box's form).
Each listener accepts connections and closes them at once: nothing is proxied. It prints one line
per listener and runs until it is ended. A config it can't read, or one with no inbounds, makes it
exit 1 with a message. The tests copy it to core/xray/xray.exe and core/sing-box/sing-box.exe.
"""
import json
import socket
import sys
import threading


def serve(listener):
    while True:
        conn, _ = listener.accept()
        conn.close()


def main(argv):
    if len(argv) != 4 or argv[1:3] != ["run", "-c"]:
        print("usage: run -c FILE", file=sys.stderr)
        return 1
    try:
        with open(argv[3], encoding="utf-8") as f:
            inbounds = json.load(f).get("inbounds") or []
    except (OSError, ValueError, AttributeError) as e:
        print(f"failed to read config: {e}", file=sys.stderr)
        return 1
    if not inbounds:
        print("config has no inbounds", file=sys.stderr)
        return 1
    for inbound in inbounds:
        port = inbound.get("port", inbound.get("listen_port"))
        if port is None:
            continue  # TUN: no listener
        listener = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
        try:
            listener.bind(("127.0.0.1", int(port)))
        except (OSError, ValueError) as e:
            print(f"inbound {inbound.get('tag', '')}: {e}", file=sys.stderr)
            return 1
        listener.listen()
        threading.Thread(target=serve, args=(listener,), daemon=True).start()
        print(f"inbound {inbound.get('tag', '')} listening on 127.0.0.1:{port}", flush=True)
    threading.Event().wait()
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv))
