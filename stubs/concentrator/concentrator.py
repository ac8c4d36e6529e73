#!/usr/bin/env python3
"""Stand-in for the concentrator API that the tray app talks to (the real server commands its
clients and can't be had here). It serves, over HTTPS on this machine and from in-memory state,
the endpoints under {base path}{organization code}/ that SecureEdgeService calls:
  GET client_bootstrap, POST client (pair), POST client/status (check-in),
  PUT client/keys (rekey, and log in again), DELETE client/keys (log out: drops the device's
  WireGuard public key and keeps its pairing, client key and secret).
Signed requests carry "Authorization: key=...,timestamp=...,nonce=..." and a hex HMAC-SHA256
"Signature" over the Authorization value, the request path and the body, keyed by the secret
issued at pairing. A paired device stays approval_pending until told otherwise, by --approve or
by a POST to /admin/approve, /admin/reject (?soft_client_config_status=Rejected for the local
policy check) or /admin/rekey, each for every device or for ?key=CLIENT_KEY.

  python3 concentrator.py --cert cert.pem --key key.pem [--port 8443] [--org DEMO] [--approve]
"""
import argparse, base64, hashlib, hmac, json, os, secrets, ssl, threading
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler
from urllib.parse import urlsplit, parse_qs

devices = {}  # client key -> device
lock = threading.Lock()
sequence = [1]


def device_config(args, device):
    digest = hashlib.sha256(device["public_key"].encode()).digest()
    return {
        "config_seqno": device["config_seqno"],
        "teleworker": {"vpns": [{
            "name": args.name,
            "org_code": args.org,
            "license": {"currently_connected_clients": [], "max_connections": 5},
            "interface": {
                "addresses": [{"ip": "100.64.%d.%d" % (digest[0], digest[1] or 1), "mask": 32}],
                "dns": ["100.64.0.1"],
                "dns_search_domain": args.org.lower() + ".internal",
                "mtu": 1420,
            },
            "peers": [{
                "split_routes": [{"ip": "100.64.0.0", "mask": 10}],
                "endpoint": "127.0.0.1",
                "listen_port": 51820,
                "persistent_keepalive": 25,
                "public_key": args.server_public_key,
            }],
        }]},
        "oidc_login": oidc(args),
    }


def oidc(args):
    return {"client_id": "secure-edge-stand-in", "connection": "stand-in",
            "login_domain": "localhost", "redirect_uri": "edge://callback"}


def answer(args, device):
    body = {"status": device["status"]}
    if device["status"] == "ready":
        body["config"] = device_config(args, device)
    if device.get("soft_client_config_status"):
        body["soft_client_config_status"] = device["soft_client_config_status"]
    return body


class Handler(BaseHTTPRequestHandler):
    server_version = "ConcentratorStandIn"

    def send_json(self, code, body):
        data = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def error(self, code, error_type, message):
        self.send_json(code, {"error_type": error_type, "error_message": message})

    def body(self):
        length = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(length) if length else b""

    def authenticated_device(self, path, raw):
        authorization = self.headers.get("Authorization", "")
        fields = dict(part.split("=", 1) for part in authorization.split(",") if "=" in part)
        device = devices.get(fields.get("key"))
        if device is None:
            self.error(401, "client_not_paired", "This device is not paired.")
            return None
        expected = hmac.new(device["secret"].encode(), authorization.encode() + path.encode() + raw, hashlib.sha256).hexdigest()
        if not hmac.compare_digest(expected, self.headers.get("Signature", "")):
            self.error(401, "invalid_signature", "The request signature is not valid.")
            return None
        return device

    def handle_request(self, method):
        args = self.server.args
        url = urlsplit(self.path)
        raw = self.body()
        with lock:
            if url.path.startswith("/admin/") and method == "POST":
                return self.admin(url.path[len("/admin/"):], parse_qs(url.query))
            prefix = args.base_path + args.org + "/"
            if not url.path.startswith(args.base_path):
                return self.error(404, "not_found", "No such endpoint.")
            if not url.path.startswith(prefix):
                return self.error(404, "organization_not_found", "No organization has this code.")
            endpoint = (method, url.path[len(prefix):])
            if endpoint == ("GET", "client_bootstrap"):
                instance = dict(oidc(args), name=args.name)
                return self.send_json(200, {"instance": instance})
            if endpoint == ("POST", "client"):
                request = json.loads(raw or b"{}")
                token = (request.get("user_auth") or {}).get("access_token")
                public_key = (request.get("public_keys") or {}).get("wireguard")
                if not token or not public_key:
                    return self.error(401, "invalid_token", "A sign-in token and a public key are needed.")
                key, secret = secrets.token_hex(16), secrets.token_hex(32)
                devices[key] = {"secret": secret, "public_key": public_key, "config_seqno": next_sequence(),
                                "status": "ready" if args.approve else "approval_pending"}
                return self.send_json(200, {"app_auth": {"client_key": key, "client_secret": secret},
                                            "status": devices[key]["status"]})
            if endpoint not in (("POST", "client/status"), ("PUT", "client/keys"), ("DELETE", "client/keys")):
                return self.error(404, "not_found", "No such endpoint.")
            device = self.authenticated_device(url.path, raw)
            if device is None:
                return
            if endpoint == ("POST", "client/status"):
                return self.send_json(200, answer(args, device))
            if endpoint == ("PUT", "client/keys"):
                public_key = (json.loads(raw or b"{}").get("public_keys") or {}).get("wireguard")
                if not public_key:
                    return self.error(400, "invalid_request", "A public key is needed.")
                device["public_key"] = public_key
                device["config_seqno"] = next_sequence()
                if device["status"] == "needs_rekey":
                    device["status"] = "ready"
                return self.send_json(200, answer(args, device))
            device["public_key"] = None
            return self.send_json(200, {})

    def admin(self, action, query):
        statuses = {"approve": "ready", "reject": "pair_rejected", "rekey": "needs_rekey"}
        if action not in statuses:
            return self.error(404, "not_found", "No such admin action.")
        chosen = [d for k, d in devices.items() if k in query.get("key", devices.keys())]
        for device in chosen:
            device["status"] = statuses[action]
            device["soft_client_config_status"] = query.get("soft_client_config_status", [None])[0]
            device["config_seqno"] = next_sequence()
        self.send_json(200, {"devices": len(chosen)})

    def do_GET(self):
        self.handle_request("GET")

    def do_POST(self):
        self.handle_request("POST")

    def do_PUT(self):
        self.handle_request("PUT")

    def do_DELETE(self):
        self.handle_request("DELETE")


def next_sequence():
    sequence[0] += 1
    return sequence[0]


def main():
    parser = argparse.ArgumentParser(description="Concentrator API stand-in")
    parser.add_argument("--cert", required=True)
    parser.add_argument("--key", required=True)
    parser.add_argument("--host", default="localhost")
    parser.add_argument("--port", type=int, default=8443)
    parser.add_argument("--base-path", default="/api/v1/")
    parser.add_argument("--org", default="DEMO")
    parser.add_argument("--name", default="Demo Organization")
    parser.add_argument("--approve", action="store_true", help="approve every device as it pairs")
    args = parser.parse_args()
    args.server_public_key = base64.b64encode(os.urandom(32)).decode()
    server = ThreadingHTTPServer((args.host, args.port), Handler)
    server.args = args
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(args.cert, args.key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("concentrator stand-in serving https://%s:%d%s%s/" % (args.host, args.port, args.base_path, args.org), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
