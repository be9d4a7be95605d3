#!/usr/bin/env python3
"""Stand-in for the hospital's SQL Server database, which cannot be had here.

It speaks only the part of TDS (SQL Server's protocol) that Mono's SqlClient sends for CRMDB's
calls: PRELOGIN (answered with encryption not supported), LOGIN7 (accepted as TDS 7.4), a SQL
batch and an RPC to dbo.str_WellabexReceiver. The data and the procedure's body for each
@ieventid are plain SQL in dbserver.sql, run on an in-memory SQLite database; every column is
sent as a nullable NVARCHAR.

    python3 stubs/dbserver.py [port]      (127.0.0.1, port 51432 by default)
"""
import os
import re
import socket
import sqlite3
import struct
import sys
import threading

SQL_BATCH, RPC, REPLY, LOGIN7, PRELOGIN = 0x01, 0x03, 0x04, 0x10, 0x12
DONE, DONEPROC, DONEINPROC = 0xFD, 0xFE, 0xFF
DONE_MORE, DONE_ERROR, DONE_COUNT = 0x01, 0x02, 0x10
NVARCHAR = 0xE7
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # Latin1_General, case-insensitive


class Params(dict):
    """The call's parameters by name without '@'; one the call does not send binds NULL."""

    def __missing__(self, key):
        return None


def statements(sql):
    out, cur = [], ""
    for line in sql.splitlines(keepends=True):
        cur += line
        if sqlite3.complete_statement(cur):
            out.append(cur.strip())
            cur = ""
    return out + [cur.strip()] if cur.strip() else out


def load(path):
    parts = re.split(r"^-- event (\d+)\s*$", open(path, encoding="utf-8").read(), flags=re.M)
    db = sqlite3.connect(":memory:", check_same_thread=False)
    db.executescript(parts[0])
    return db, {parts[i]: statements(parts[i + 1]) for i in range(1, len(parts), 2)}


DB, EVENTS = load(os.path.join(os.path.dirname(os.path.abspath(__file__)), "dbserver.sql"))
LOCK = threading.Lock()


def run(stmts, params):
    """Runs the statements in order; each one that returns rows gives a result set."""
    sets = []
    with LOCK:
        try:
            for stmt in stmts:
                cur = DB.execute(stmt, params)
                if cur.description:
                    sets.append(([d[0] for d in cur.description], cur.fetchall()))
            DB.commit()
        except sqlite3.Error:
            DB.rollback()
            raise
    return sets


def b_varchar(s):
    return bytes([len(s)]) + s.encode("utf-16-le")


def us_varchar(s):
    return struct.pack("<H", len(s)) + s.encode("utf-16-le")


def token(kind, body):
    return bytes([kind]) + struct.pack("<H", len(body)) + body


def envchange(kind, new, old):
    return token(0xE3, bytes([kind]) + new + old)


def done(kind, status, count=0):
    return struct.pack("<BHHQ", kind, status, 0xC1, count)


def error(message):
    body = struct.pack("<iBB", 50000, 1, 16) + us_varchar(message) + b_varchar("dbserver") + b_varchar("") + struct.pack("<i", 1)
    return token(0xAA, body)


def result_set(cols, rows):
    out = b"\x81" + struct.pack("<H", len(cols))
    for name in cols:
        out += struct.pack("<IHBH", 0, 0x0001, NVARCHAR, 8000) + COLLATION + b_varchar(name)
    for row in rows:
        out += b"\xD1"
        for value in row:
            if value is None:
                out += b"\xFF\xFF"
            else:
                data = str(value).encode("utf-16-le")
                out += struct.pack("<H", len(data)) + data
    return out


def results(sets, done_kind):
    out = b""
    for i, (cols, rows) in enumerate(sets):
        more = DONE_MORE if i < len(sets) - 1 or done_kind == DONEINPROC else 0
        out += result_set(cols, rows) + done(done_kind, DONE_COUNT | more, len(rows))
    return out


def prelogin():
    options = [(0x00, bytes([15, 0, 0x07, 0xD0, 0, 0])), (0x01, b"\x02")]  # version; encryption not supported
    head, body = b"", b""
    for kind, value in options:
        head += struct.pack(">BHH", kind, len(options) * 5 + 1 + len(body), len(value))
        body += value
    return head + b"\xFF" + body


def login(size):
    ack = token(0xAD, b"\x01" + bytes([0x74, 0, 0, 4]) + b_varchar("dbserver stand-in") + bytes([15, 0, 0, 0]))
    return (envchange(7, bytes([len(COLLATION)]) + COLLATION, b"\x00")
            + ack
            + envchange(4, b_varchar(str(size)), b_varchar(str(size)))
            + done(DONE, 0))


def batch(data):
    sql = data[struct.unpack_from("<I", data)[0]:].decode("utf-16-le")
    print("batch:", sql, flush=True)
    try:
        sets = run(statements(re.sub(r"\bdbo\.", "", sql, flags=re.I)), Params())
    except sqlite3.Error as exc:
        return error(str(exc)) + done(DONE, DONE_ERROR)
    return results(sets, DONE) if sets else done(DONE, 0)


def rpc(data):
    pos = struct.unpack_from("<I", data)[0]
    n = struct.unpack_from("<H", data, pos)[0]
    name = data[pos + 2:pos + 2 + 2 * n].decode("utf-16-le")
    pos += 2 + 2 * n + 2
    params = Params()
    while pos < len(data):
        n = data[pos]
        key = data[pos + 1:pos + 1 + 2 * n].decode("utf-16-le").lstrip("@")
        pos += 1 + 2 * n + 1
        if data[pos] != NVARCHAR:
            return error("only NVARCHAR parameters are served") + done(DONEPROC, DONE_ERROR)
        pos += 1 + 2 + len(COLLATION)
        length = struct.unpack_from("<H", data, pos)[0]
        pos += 2
        params[key] = None if length == 0xFFFF else data[pos:pos + length].decode("utf-16-le")
        pos += 0 if length == 0xFFFF else length
    print("rpc:", name, dict(params), flush=True)
    stmts = EVENTS.get(params["ieventid"])
    if name.split(".")[-1] != "str_WellabexReceiver" or stmts is None:
        return error("no procedure %s for @ieventid %s" % (name, params["ieventid"])) + done(DONEPROC, DONE_ERROR)
    try:
        sets = run(stmts, params)
    except sqlite3.Error as exc:
        return error(str(exc)) + done(DONEPROC, DONE_ERROR)
    return results(sets, DONEINPROC) + b"\x79" + struct.pack("<i", 0) + done(DONEPROC, 0)


def recv_exact(conn, n):
    data = b""
    while len(data) < n:
        part = conn.recv(n - len(data))
        if not part:
            return None
        data += part
    return data


def read_message(conn):
    """One message, which may span several packets; (None, None) when the link closes."""
    data = b""
    while True:
        head = recv_exact(conn, 8)
        body = head and recv_exact(conn, struct.unpack(">H", head[2:4])[0] - 8)
        if body is None:
            return None, None
        data += body
        if head[1] & 0x01:
            return head[0], data


def send_message(conn, payload, size):
    chunk = size - 8
    for i, off in enumerate(range(0, len(payload), chunk)):
        part = payload[off:off + chunk]
        status = 0x01 if off + chunk >= len(payload) else 0x00
        conn.sendall(struct.pack(">BBHHBB", REPLY, status, len(part) + 8, 0, (i + 1) % 256, 0) + part)


def serve(conn):
    size = 4096
    with conn:
        while True:
            kind, data = read_message(conn)
            if kind is None:
                return
            if kind == PRELOGIN:
                send_message(conn, prelogin(), size)
            elif kind == LOGIN7:
                size = struct.unpack_from("<I", data, 8)[0]
                send_message(conn, login(size), size)
            elif kind == SQL_BATCH:
                send_message(conn, batch(data), size)
            elif kind == RPC:
                send_message(conn, rpc(data), size)


def main():
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 51432
    server = socket.create_server(("127.0.0.1", port))
    print("dbserver listening on 127.0.0.1:%d" % port, flush=True)
    while True:
        conn, _ = server.accept()
        threading.Thread(target=serve, args=(conn,), daemon=True).start()


if __name__ == "__main__":
    main()
