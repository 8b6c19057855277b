#!/usr/bin/python3
"""Stand-in for the program's FTP servers: one pyftpdlib server on 127.0.0.1:21 with the three
accounts the code names, each in its own folder under ROOT. The code's host names reach it
through /etc/hosts (see README). Usage: /usr/bin/python3 ftp_server.py ROOT [PORT]"""
import os
import sys

from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler
from pyftpdlib.servers import FTPServer

# account -> (password, folder): the games and slides server, the media server, the cases server.
ACCOUNTS = {
    "trivia-host": ("FTP_PASSWORD_PLACEHOLDER", "trivia-host"),
    "media-user@quiz-host.example": ("<FTP_PASSWORD>", "quiz-host"),
    "uploads@casehost.example": ("<ftp-password>", "casehost"),
}


def main():
    root = os.path.abspath(sys.argv[1])
    port = int(sys.argv[2]) if len(sys.argv) > 2 else 21
    authorizer = DummyAuthorizer()
    for user, (password, folder) in ACCOUNTS.items():
        home = os.path.join(root, folder)
        os.makedirs(home, exist_ok=True)
        authorizer.add_user(user, password, home, perm="elradfmwMT")
    handler = FTPHandler
    handler.authorizer = authorizer
    handler.passive_ports = range(60000, 60200)
    server = FTPServer(("127.0.0.1", port), handler)
    print("ready", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
