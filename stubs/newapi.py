#!/usr/bin/env python3
# Stand-in for a NewAPI gateway, which can't be had on these machines: serves OpenAI's
# GET /v1/models and POST /v1/chat/completions on 127.0.0.1 for the tests.
# Usage: newapi.py PORT TOKEN MODEL [MODEL ...]
import json, sys
from http.server import BaseHTTPRequestHandler, HTTPServer

port, token, models = int(sys.argv[1]), sys.argv[2], sys.argv[3:]

class NewApi(BaseHTTPRequestHandler):
    def answer(self, status, body):
        data = json.dumps(body, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def route(self):
        if self.headers.get("Authorization") != "Bearer " + token:
            return self.answer(401, {"error": {"message": "invalid token"}})
        if self.command == "GET" and self.path == "/v1/models":
            return self.answer(200, {"object": "list", "data": [{"id": m, "object": "model"} for m in models]})
        if self.command == "POST" and self.path == "/v1/chat/completions":
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
            text = f"{body['model']} 回复：{body['messages'][-1]['content']}"
            return self.answer(200, {"choices": [{"index": 0, "message": {"role": "assistant", "content": text}}]})
        self.answer(404, {"error": {"message": "not found"}})

    do_GET = do_POST = route

HTTPServer(("127.0.0.1", port), NewApi).serve_forever()
