#!/usr/bin/env python3
# Stand-in for the update servers: serves FOLDER over HTTPS on 127.0.0.1:443 with the certificate
# that .ci/run makes for their host names and adds to the system's (and Mono's) trusted certificates.
# usage: httpsserve.py FOLDER
import functools, http.server, ssl, sys

server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), functools.partial(
    http.server.SimpleHTTPRequestHandler, directory=sys.argv[1]))
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain("/usr/local/share/ca-certificates/flashstub.crt", "/etc/ssl/private/flashstub.key")
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
