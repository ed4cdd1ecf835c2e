#!/usr/bin/env python3
"""SQL Server stand-in for GTRestarter: a TDS 7.4 server on loopback, enough of it for the
Open, ExecuteNonQuery and Close of Mono's System.Data.SqlClient (PRELOGIN without encryption,
LOGIN7, SQL batch) and for the statements USE [name] and DELETE table, nothing else.

usage: tds_server.py PORT USER PASSWORD DATA_FOLDER
DATA_FOLDER holds a folder for each database and, in it, a file for each table, a line a row."""
import os, re, socket, struct, sys, threading

port, user, password, data = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
DONE_MORE, DONE_ERROR, DONE_COUNT = 0x01, 0x02, 0x10
BRACKETED = r"\[(?:[^\]]|\]\])*\]"  # [name], with "]]" standing for "]"


def b_varchar(text):
    return bytes([len(text)]) + text.encode("utf-16-le")


def done(status, count=0):
    return struct.pack("<BHHQ", 0xFD, status, 0, count)


def error(number, text):
    body = struct.pack("<iBB", number, 1, 16) + struct.pack("<H", len(text)) + text.encode("utf-16-le")
    body += b_varchar("stub") + b_varchar("") + struct.pack("<i", 1)
    return struct.pack("<BH", 0xAA, len(body)) + body + done(DONE_ERROR)


def read_message(conn):
    kind, payload, status = None, b"", 0
    while not status & 0x01:
        header = conn.recv(8, socket.MSG_WAITALL)
        if len(header) < 8:
            return None, None, 0
        kind, status, length = struct.unpack(">BBH", header[:4])
        payload += conn.recv(length - 8, socket.MSG_WAITALL)
    return kind, payload, status


def send(conn, payload):
    conn.sendall(struct.pack(">BBHHBB", 0x04, 0x01, len(payload) + 8, 0, 1, 0) + payload)


def field(payload, at):
    offset, chars = struct.unpack_from("<HH", payload, at)
    return payload[offset:offset + 2 * chars]


def login(payload):
    # LOGIN7 hides the password: each byte had its nibbles swapped, then was XORed with 0xA5.
    given = bytes(((b ^ 0xA5) << 4 & 0xF0) | ((b ^ 0xA5) >> 4) for b in field(payload, 44))
    login_user = field(payload, 40).decode("utf-16-le")
    if login_user != user or given.decode("utf-16-le") != password:
        return None, error(18456, "Login failed for user '%s'." % login_user)
    body = b"\x01\x74\x00\x00\x04" + b_varchar("stub") + b"\x0c\x00\x00\x00"
    return field(payload, 68).decode("utf-16-le"), struct.pack("<BH", 0xAD, len(body)) + body + done(0)


def name(token):
    return token[1:-1].replace("]]", "]") if token.startswith("[") else token


def batch(database, text):
    answer = b""
    for statement in re.findall(r"(?:" + BRACKETED + r"|[^;\[])+", text):
        use = re.fullmatch(r"\s*USE\s*(" + BRACKETED + r"|\w+)\s*", statement, re.I)
        delete = re.fullmatch(r"\s*DELETE\s+(?:FROM\s+)?(" + BRACKETED + r"|\w+)\s*", statement, re.I)
        if use:
            if not os.path.isdir(os.path.join(data, name(use[1]))):
                return database, answer + error(911, "Database '%s' does not exist." % name(use[1]))
            database = name(use[1])
            answer += done(DONE_MORE)
        elif delete:
            table = os.path.join(data, database or "", name(delete[1]))
            if not database or not os.path.isfile(table):
                return database, answer + error(208, "Invalid object name '%s'." % name(delete[1]))
            with open(table, "r+") as rows:
                count = len(rows.read().splitlines())
                rows.truncate(0)
            answer += done(DONE_MORE | DONE_COUNT, count)
        elif statement.strip():
            return database, answer + error(102, "Incorrect syntax near '%s'." % statement.strip())
    return database, answer + done(0)


def serve(conn):
    first = database = None
    with conn:
        while True:
            kind, payload, status = read_message(conn)
            if kind is None:
                return
            if kind == 0x12:
                # VERSION, ENCRYPTION = 0x02 (not supported: all in clear text), INSTOPT, THREADID, MARS
                send(conn, bytes.fromhex("00001a0006 0100200001 0200210001 0300220000 0400220001 ff 0c0000000000 02 00 00"))
            elif kind == 0x10:
                first, answer = login(payload)
                send(conn, answer)
                database = first
                if first is None:
                    return
            elif kind == 0x01:
                if status & 0x08:
                    database = first
                text = payload[struct.unpack_from("<I", payload)[0]:].decode("utf-16-le")
                database, answer = batch(database, text)
                send(conn, answer)


server = socket.create_server(("127.0.0.1", port))
print("listening on 127.0.0.1,%d" % port, flush=True)
while True:
    threading.Thread(target=serve, args=(server.accept()[0],), daemon=True).start()
