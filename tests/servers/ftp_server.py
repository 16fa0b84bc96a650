"""FTP (plain), explicit FTPS and implicit FTPS for the tests: python3 ftp_server.py ROOT CERT KEY."""
import os, sys
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler, TLS_DTPHandler, TLS_FTPHandler
from pyftpdlib.servers import FTPServer

root, cert, key = sys.argv[1:4]
auth = DummyAuthorizer()
auth.add_user(os.environ['BM_FTP_USER'], os.environ['BM_FTP_PASSWORD'], root, perm='elradfmwMT')


class Plain(FTPHandler):
    authorizer = auth
    passive_ports = range(30000, 30100)


class Data(TLS_DTPHandler):
    """Keeps a data connection whose client starts TLS before the transfer command."""

    def readable(self):
        return self._ssl_accepting or super().readable()


class Explicit(TLS_FTPHandler):
    authorizer = auth
    dtp_handler = Data
    certfile, keyfile = cert, key
    passive_ports = range(30100, 30200)


class Implicit(Explicit):
    """TLS from the first byte; the greeting follows the handshake."""
    passive_ports = range(30200, 30300)

    def handle(self):
        self.secure_connection(self.ssl_context)

    def handle_ssl_established(self):
        FTPHandler.handle(self)


for port, handler in ((os.environ['BM_FTP_PORT'], Plain), (os.environ['BM_FTPS_PORT'], Explicit),
                      (os.environ['BM_FTPS_IMPLICIT_PORT'], Implicit)):
    server = FTPServer(('127.0.0.1', int(port)), handler)
server.serve_forever()
