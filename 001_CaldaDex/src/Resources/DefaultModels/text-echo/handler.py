from ts.torch_handler.base_handler import BaseHandler


class TextEchoHandler(BaseHandler):
    """Returns each request's text unchanged."""

    def initialize(self, context):
        self.initialized = True

    def handle(self, data, context):
        out = []
        for row in data:
            body = row.get("data") or row.get("body") or b""
            out.append(body.decode("utf-8") if isinstance(body, (bytes, bytearray)) else body)
        return out
