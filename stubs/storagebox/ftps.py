# FTPS (explicit AUTH TLS) part of the stand-in Storage Box: one account on 127.0.0.1:21.
# Usage: ftps.py USER PASSWORD DIR CERT KEY
import sys
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import TLS_FTPHandler
from pyftpdlib.servers import FTPServer

user, password, root, cert, key = sys.argv[1:6]
authorizer = DummyAuthorizer()
authorizer.add_user(user, password, root, perm="elradfmw")
handler = TLS_FTPHandler
handler.certfile = cert
handler.keyfile = key
handler.authorizer = authorizer
handler.passive_ports = range(60000, 60100)
FTPServer(("127.0.0.1", 21), handler).serve_forever()
