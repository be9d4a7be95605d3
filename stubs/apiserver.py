#!/usr/bin/env python3
"""Stand-in for the remote API server that the service registers with and takes requests from,
which cannot be had here.

It accepts the service's connection and prints every frame it receives (the REG/HOSPITAL
registration, each RES/... reply) with its type and body. Each line on standard input,
`<CONTENT-TYPE> <JSON>`, goes out as one frame in CRMNet.MakeMessage's format. When the link
drops, it waits for the next connection.

    python3 stubs/apiserver.py [port]     (127.0.0.1, port 1250 by default)
"""
import socket
import sys
import threading

SEP = b"\\\\"
current = None


def make_message(content_type, content):
    body = content.encode("utf-8")
    return (b"MSGP 1.0" + SEP + b"CONTENT-TYPE " + content_type.encode("utf-8") + SEP
            + b"LENGTH %d" % len(body) + SEP + body)


def read_frames(conn):
    data = b""
    while True:
        part = conn.recv(4096)
        if not part:
            return
        data += part
        while True:
            fields = data.split(SEP, 3)
            if len(fields) < 4:
                break
            length = int(fields[2].split(b" ")[1])
            if len(fields[3]) < length:
                break
            content_type = fields[1].split(b" ")[1].decode("utf-8")
            print(content_type, fields[3][:length].decode("utf-8"), flush=True)
            data = fields[3][length:]


def accept(server):
    global current
    while True:
        conn, peer = server.accept()
        current = conn
        print("connected: %s:%d" % peer, flush=True)
        try:
            read_frames(conn)
        except OSError:
            pass
        current = None
        conn.close()
        print("disconnected", flush=True)


def main():
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 1250
    server = socket.create_server(("127.0.0.1", port))
    print("apiserver listening on 127.0.0.1:%d" % port, flush=True)
    threading.Thread(target=accept, args=(server,), daemon=True).start()
    for line in sys.stdin:
        content_type, _, content = line.strip().partition(" ")
        if not content_type:
            continue
        if current is None:
            print("no connection", flush=True)
        else:
            current.sendall(make_message(content_type, content))


if __name__ == "__main__":
    main()
