#!/usr/bin/env python3
"""Stand-in for GitHub's edge servers: one TLS listener on port 443 of each address in edges.txt.
Each presents its certificate (edge.crt, valid for every target name, unless the line names another)
and answers any HTTP request with a status line after the address's fixed delay.
Usage: edge.py <edges.txt> <certificate folder> <ready file>"""
import socket, ssl, sys, threading, time


def answer(conn, ctx, delay):
    try:
        conn.settimeout(10)
        with ctx.wrap_socket(conn, server_side=True) as tls:
            data = b""
            while b"\r\n\r\n" not in data:
                chunk = tls.recv(4096)
                if not chunk:
                    return
                data += chunk
            time.sleep(delay / 1000.0)
            tls.sendall(b"HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n")
    except OSError:
        pass
    finally:
        conn.close()


def serve(sock, ctx, delay):
    while True:
        conn, _ = sock.accept()
        threading.Thread(target=answer, args=(conn, ctx, delay), daemon=True).start()


def main():
    edges, certs, ready = sys.argv[1:4]
    for line in open(edges, encoding="utf-8"):
        parts = line.split("#")[0].split()
        if not parts:
            continue
        name = parts[2] if len(parts) > 2 else "edge"
        ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        ctx.load_cert_chain(certs + "/" + name + ".crt", certs + "/" + name + ".key")
        sock = socket.create_server((parts[0], 443), backlog=128)
        threading.Thread(target=serve, args=(sock, ctx, int(parts[1])), daemon=True).start()
    open(ready, "w").close()
    threading.Event().wait()


main()
