#!/usr/bin/env python3
"""Stand-in for the device at the far end of the cable: a board, radio module or signal source.

    python3 stubs/device.py PORT REPLY...

Listens on 127.0.0.1:PORT and serves one connection after another. It prints each chunk that it
receives, escaped so that control bytes show, and answers it with the next REPLY, in which Python
escapes such as \\0 and \\x96 stand for bytes; after the last REPLY it answers nothing. It knows
nothing of the MKVIII protocol: the replies are whatever its user gives.
"""
import codecs
import socket
import sys

port = int(sys.argv[1])
replies = [codecs.decode(reply, 'unicode_escape').encode('latin-1') for reply in sys.argv[2:]]
with socket.create_server(('127.0.0.1', port)) as server:
    while True:
        connection, _ = server.accept()
        with connection:
            while chunk := connection.recv(4096):
                print(repr(chunk)[2:-1], flush=True)
                if replies:
                    connection.sendall(replies.pop(0))
