#!/usr/bin/env python3
"""Stand-in for the Multifus update server, which can't be had here: a small HTTPS file server on 127.0.0.1
that serves a release folder laid out as the launcher asks for it (api/releases/stable,
releases/N/Multifus.Host.exe) and logs each request on standard error."""
import argparse
import functools
import http.server
import ssl

parser = argparse.ArgumentParser(description=__doc__)
parser.add_argument("folder", help="the release folder to serve")
parser.add_argument("--port", type=int, required=True)
parser.add_argument("--cert", required=True, help="PEM certificate")
parser.add_argument("--key", required=True, help="PEM private key")
arguments = parser.parse_args()

handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=arguments.folder)
server = http.server.ThreadingHTTPServer(("127.0.0.1", arguments.port), handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(arguments.cert, arguments.key)
server.socket = context.wrap_socket(server.socket, server_side=True)
print(f"Serving {arguments.folder} at https://127.0.0.1:{arguments.port}/", flush=True)
server.serve_forever()
