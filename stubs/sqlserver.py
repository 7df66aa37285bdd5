#!/usr/bin/env python3
"""Stand-in for SQL Server, which can't be had here: not the real server, only what the program's
System.Data.SqlClient needs of TDS 7.4, on 127.0.0.1, with the SQL handed to SQLite in memory.
It starts with its own AdventureWorks Sales.Customer rows and accepts any login (sign-in is not
rebuilt). Usage: python3 stubs/sqlserver.py PORT [FILE.sql ...]; each file is split on GO lines
and run batch by batch, and CREATE PROCEDURE keeps its body for RPC requests of that name."""
import re, socketserver, sqlite3, struct, sys, threading

db = sqlite3.connect(":memory:", isolation_level=None, check_same_thread=False)
db.execute("attach database ':memory:' as sales")
db.execute("create table sales.customer (CustomerID integer primary key, TerritoryID integer, CustomerType text)")
db.executemany("insert into sales.customer (TerritoryID, CustomerType) values (?, ?)",
               [(i % 10 + 1, "S" if i % 4 == 0 else "I") for i in range(300)])
lock = threading.Lock()
procedures = {}
COLLATION = bytes.fromhex("0904d00034")  # SQL_Latin1_General_CP1_CI_AS
PRELOGIN = struct.pack(">BHHBHHB", 0, 11, 6, 1, 17, 1, 0xFF) + bytes(6) + b"\x02"  # ENCRYPT_NOT_SUP


def b_varchar(text):
    data = text.encode("utf-16-le")
    return bytes([len(data) // 2]) + data


def token(kind, body):
    return struct.pack("<BH", kind, len(body)) + body


def done(kind, status, count):
    return struct.pack("<BHHQ", kind, status, 0, count)


LOGIN = token(0xAD, b"\x01" + bytes.fromhex("74000004") + b_varchar("sqlserver.py") + bytes([16, 0, 0, 0])) + done(0xFD, 0, 0)


def run(sql):
    """Runs one batch: gives the columns (None for no result set), the rows and the count."""
    procedure = re.search(r"^\s*create\s+proc(?:edure)?\s+(\S+)\s+as\s(.*)", sql, re.I | re.S | re.M)
    if procedure:
        procedures[procedure.group(1).lower()] = procedure.group(2)
        return None, [], 0
    with lock:
        cursor = db.execute(sql)
        rows = cursor.fetchall()
    return cursor.description, rows, len(rows) if cursor.description else max(cursor.rowcount, 0)


def result_set(columns, rows):
    ints = [any(r[i] is not None for r in rows) and all(r[i] is None or isinstance(r[i], int) for r in rows)
            for i in range(len(columns))]
    out = bytearray(struct.pack("<BH", 0x81, len(columns)))  # grows in place, row by row
    for column, is_int in zip(columns, ints):
        out += struct.pack("<IH", 0, 1) + (b"\x26\x08" if is_int else b"\xe7\x40\x1f" + COLLATION) + b_varchar(column[0])
    for row in rows:
        out += b"\xd1"
        for value, is_int in zip(row, ints):
            if value is None:
                out += b"\x00" if is_int else b"\xff\xff"
            elif is_int:
                out += struct.pack("<Bq", 8, value)
            else:
                data = str(value).encode("utf-16-le")
                out += struct.pack("<H", len(data)) + data
    return out


def execute(kind, data):
    data = data[struct.unpack_from("<I", data)[0]:]  # past ALL_HEADERS
    end = 0xFE if kind == 3 else 0xFD
    try:
        if kind == 3:
            name = data[2:2 + 2 * struct.unpack_from("<H", data)[0]].decode("utf-16-le")
            if name.lower() not in procedures:
                raise sqlite3.Error(f"Could not find stored procedure '{name}'.")
            columns, rows, count = run(procedures[name.lower()])
        else:
            columns, rows, count = run(data.decode("utf-16-le"))
    except sqlite3.Error as e:
        text = str(e).encode("utf-16-le")
        body = struct.pack("<iBBH", 50000, 1, 16, len(text) // 2) + text
        return token(0xAA, body + b_varchar("sqlserver.py") + b_varchar("") + struct.pack("<i", 1)) + done(end, 2, 0)
    return (result_set(columns, rows) if columns else b"") + done(end, 0x10, count)


class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        while True:
            kind, data, status = None, b"", 0
            while not status & 1:
                head = self.rfile.read(8)
                if len(head) < 8:
                    return
                kind, status, length = struct.unpack(">BBH", head[:4])
                data += self.rfile.read(length - 8)
            reply = PRELOGIN if kind == 0x12 else LOGIN if kind == 0x10 else execute(kind, data)
            for number, start in enumerate(range(0, len(reply), 4088)):
                chunk = reply[start:start + 4088]
                last = start + 4088 >= len(reply)
                self.wfile.write(struct.pack(">BBHHBB", 4, last, len(chunk) + 8, 0, (number + 1) & 255, 0) + chunk)


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = allow_reuse_address = True


if __name__ == "__main__":
    for path in sys.argv[2:]:
        for batch in re.split(r"^\s*GO\s*$", open(path).read(), flags=re.M | re.I):
            if batch.strip():
                run(batch)
    Server(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
