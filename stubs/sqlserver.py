#!/usr/bin/env python3
"""Plain stand-in for SQL Server, which cannot be had here: just enough TDS for SqlServerManager.
Usage: python3 stubs/sqlserver.py PORT DATABASE...; prints its port (0: any)."""
import os, socketserver, struct, sys

PORT, DATABASES = int(sys.argv[1]), sys.argv[2:]
COLLATION = bytes.fromhex("0904d00034")
utf16 = lambda text: text.encode("utf-16le")
b_varchar = lambda text: bytes([len(text)]) + utf16(text)
token = lambda kind, body: struct.pack("<BH", kind, len(body)) + body
done = lambda status=0, count=0: struct.pack("<BHHQ", 0xFD, status, 0, count)
# options (token, offset, length): VERSION, ENCRYPTION (02: none), INSTOPT, THREADID, MARS; their data
PRELOGIN = bytes.fromhex("00001a0006 0100200001 0200210001 0300220000 0400220001 ff 100000000000 02 00 00")
LOGIN = (token(0xE3, b"\x07\x05" + COLLATION + b"\x00")
         + token(0xAD, struct.pack(">BI", 1, 0x74000004) + b_varchar("stand-in") + b"\x10\0\0\0") + done())


def error(number, message):
    return token(0xAA, struct.pack("<iBBH", number, 1, 16, len(message)) + utf16(message) + b"\0\0\1\0\0\0") + done(2)


def answer(values):  # the SQL, then for an RPC the declarations and the values
    if "sys.databases" in values[0]:
        rows = b"".join(b"\xd1" + struct.pack("<H", len(name) * 2) + utf16(name) for name in DATABASES)
        return b"\x81\1\0" + struct.pack("<IHBH", 0, 0, 0xE7, 256) + COLLATION + b_varchar("name") + rows + done(0x10, len(DATABASES))
    if values[0].startswith("BACKUP DATABASE"):
        database, path = values[2:]
        if database not in DATABASES:
            return error(911, f"Database '{database}' does not exist.")
        if not os.path.isdir(os.path.dirname(path)):
            return error(3201, f"Cannot open backup device '{path}'.")
        with open(path, "wb") as backup:
            backup.write(database.encode() * 65536)
    return done()


def rpc_values(data):  # each parameter: name, status, type info, value
    values, at = [], 6
    while at < len(data):
        at += data[at] * 2 + 10
        length = struct.unpack_from("<H", data, at)[0]
        values.append(data[at + 2:at + 2 + length].decode("utf-16le"))
        at += 2 + length
    return values


class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        while header := self.rfile.read(8):
            kind, data = header[0], self.rfile.read(int.from_bytes(header[2:4], "big") - 8)
            while not header[1] & 1:
                header = self.rfile.read(8)
                data += self.rfile.read(int.from_bytes(header[2:4], "big") - 8)
            body = data[int.from_bytes(data[:4], "little"):]  # past ALL_HEADERS, for a batch or an RPC
            if kind in (0x12, 0x10):
                payload = PRELOGIN if kind == 0x12 else LOGIN
            else:
                payload = answer(rpc_values(body) if kind == 0x03 else [body.decode("utf-16le")])
            self.wfile.write(struct.pack(">BBHHBB", 4, 1, len(payload) + 8, 0, 1, 0) + payload)


socketserver.ThreadingTCPServer.daemon_threads = True
server = socketserver.ThreadingTCPServer(("127.0.0.1", PORT), Handler)
print(server.server_address[1], flush=True)
server.serve_forever()
