#!/usr/bin/python3
"""Mail server launcher for mideVel: starts Debian's aiosmtpd on 127.0.0.1 with STARTTLS and
AUTH (the account and password given here), and keeps each received mail as a file in a folder.
Not a mail server of its own: aiosmtpd does the SMTP work.

Usage: mail_server.py <port> <mail folder> <cert.pem> <key.pem> <account> <password>
"""
import os
import ssl
import sys
import time
import uuid

from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult


class SaveToFolder:
    def __init__(self, folder):
        self.folder = folder

    async def handle_DATA(self, server, session, envelope):
        name = os.path.join(self.folder, time.strftime("%Y%m%d%H%M%S-") + uuid.uuid4().hex[:8] + ".eml")
        with open(name, "wb") as f:
            f.write(("X-Envelope-From: %s\r\nX-Envelope-To: %s\r\n" % (envelope.mail_from, ", ".join(envelope.rcpt_tos))).encode())
            f.write(envelope.original_content)
        return "250 Message accepted"


def main():
    port, folder, cert, key, account, password = sys.argv[1:7]
    os.makedirs(folder, exist_ok=True)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.set_ciphers("DEFAULT:@SECLEVEL=0")
    context.load_cert_chain(cert, key)

    def authenticator(server, session, envelope, mechanism, auth_data):
        ok = auth_data.login.decode() == account and auth_data.password.decode() == password
        return AuthResult(success=ok)

    controller = Controller(SaveToFolder(folder), hostname="127.0.0.1", port=int(port), tls_context=context,
                            require_starttls=True, authenticator=authenticator, auth_require_tls=True)
    controller.start()
    print("mail_server listening on 127.0.0.1:" + port, flush=True)
    try:
        while True:
            time.sleep(3600)
    finally:
        controller.stop()


if __name__ == "__main__":
    main()
