#!/usr/bin/env python3
"""Stand-in for the mail provider's submission server (smtp.qq.com:587) that the feedback tool
sends through. It speaks SMTP with STARTTLS and AUTH (LOGIN and PLAIN; any account is taken, as
this is no mail provider) and stores each message it receives in MAILDIR: <n>.eml, the message
as received, and <n>/, its attachments.
Usage: server.py MAILDIR --port 587 --cert FILE --key FILE
"""
import argparse, base64, email, os, socketserver, ssl, time
from email import policy


class Handler(socketserver.StreamRequestHandler):
    def send(self, line):
        try:
            self.wfile.write((line + "\r\n").encode())
            self.wfile.flush()
        except OSError:
            pass

    def readline(self):
        raw = self.rfile.readline()
        return raw.decode("utf-8", "replace").rstrip("\r\n") if raw else None

    def tls(self):
        self.request = self.server.context.wrap_socket(self.request, server_side=True)
        self.rfile = self.request.makefile("rb")
        self.wfile = self.request.makefile("wb")

    def handle(self):
        secure = authed = False
        sender, rcpts = "", []
        self.send("220 smtp.qq.com ESMTP stand-in")
        while True:
            line = self.readline()
            if line is None:
                return
            verb = line.split(" ", 1)[0].upper()
            arg = line[len(verb):].strip()
            if verb in ("EHLO", "HELO"):
                caps = ["smtp.qq.com"] + ([] if secure else ["STARTTLS"]) + (["AUTH LOGIN PLAIN"] if secure else []) + ["8BITMIME"]
                for i, c in enumerate(caps):
                    self.send(("250 " if i == len(caps) - 1 else "250-") + c)
            elif verb == "STARTTLS" and not secure:
                self.send("220 Ready to start TLS")
                self.tls()
                secure = True
            elif verb == "AUTH":
                if not secure:
                    self.send("530 Must issue a STARTTLS command first")
                    continue
                mech, _, initial = arg.partition(" ")
                if mech.upper() == "PLAIN":
                    if not initial:
                        self.send("334 ")
                        initial = self.readline()
                    base64.b64decode(initial)
                elif mech.upper() == "LOGIN":
                    self.send("334 VXNlcm5hbWU6")
                    self.readline()
                    self.send("334 UGFzc3dvcmQ6")
                    self.readline()
                else:
                    self.send("504 Unrecognized authentication type")
                    continue
                authed = True
                self.send("235 Authentication successful")
            elif verb == "MAIL":
                if not authed:
                    self.send("530 Authentication required")
                    continue
                sender, rcpts = arg, []
                self.send("250 OK")
            elif verb == "RCPT":
                rcpts.append(arg)
                self.send("250 OK")
            elif verb == "DATA":
                if not rcpts:
                    self.send("503 Need RCPT first")
                    continue
                self.send("354 End data with <CR><LF>.<CR><LF>")
                lines = []
                while True:
                    raw = self.rfile.readline()
                    if raw in (b".\r\n", b".\n", b""):
                        break
                    lines.append(raw[1:] if raw.startswith(b"..") else raw)
                self.store(b"".join(lines))
                self.send("250 OK: queued")
            elif verb == "QUIT":
                self.send("221 Bye")
                return
            else:
                self.send("502 Command not implemented")

    def store(self, data):
        name = time.strftime("%Y%m%d-%H%M%S-") + str(time.time_ns() % 1000000)
        folder = self.server.maildir
        with open(os.path.join(folder, name + ".eml"), "wb") as f:
            f.write(data)
        msg = email.message_from_bytes(data, policy=policy.default)
        for part in msg.iter_attachments():
            os.makedirs(os.path.join(folder, name), exist_ok=True)
            filename = os.path.basename(part.get_filename() or "attachment.bin")
            with open(os.path.join(folder, name, filename), "wb") as f:
                f.write(part.get_payload(decode=True) or b"")
        print("stored", name, "subject:", msg["subject"], flush=True)


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    p = argparse.ArgumentParser()
    p.add_argument("maildir")
    p.add_argument("--port", type=int, default=587)
    p.add_argument("--cert", required=True)
    p.add_argument("--key", required=True)
    a = p.parse_args()
    os.makedirs(a.maildir, exist_ok=True)
    server = Server(("127.0.0.1", a.port), Handler)
    server.maildir = a.maildir
    server.context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    # Older clients (Mono's SmtpClient) still offer TLS 1.0, which submission servers accept.
    server.context.minimum_version = ssl.TLSVersion.TLSv1
    server.context.set_ciphers("DEFAULT:@SECLEVEL=0")
    server.context.load_cert_chain(a.cert, a.key)
    server.serve_forever()


if __name__ == "__main__":
    main()
