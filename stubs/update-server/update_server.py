#!/usr/bin/env python3
"""Stand-in for the update server at https://updates.example/patch/v2/ (a host these machines lack).

publish <site> <release folder> <release> <minimum major>
    Computes from the release folder what the client reads and adds it to <site>: a payload per
    distinct content (gzip where that is smaller, else as is), manifests/<release>.json beside the
    older ones, notices/<release>.json and channel.json (the notice of the release just published).
serve <site>
    Maps updates.example to 127.0.0.1 in /etc/hosts, makes a self-signed certificate for it, trusts
    it in the system store and in Mono's (cert-sync), and serves <site> as /patch/v2/ over HTTPS on
    port 443. Needs root.
"""
import gzip, hashlib, http.server, json, os, ssl, subprocess, sys

HOST = "updates.example"
PREFIX = "/patch/v2/"


def write_json(path, value):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    data = json.dumps(value, indent=2).encode()
    with open(path, "wb") as output:
        output.write(data)
    return data


def publish(site, folder, release, minimum_major):
    files = []
    os.makedirs(os.path.join(site, "payloads"), exist_ok=True)
    for directory, _, names in os.walk(folder):
        for name in sorted(names):
            full = os.path.join(directory, name)
            with open(full, "rb") as source:
                content = source.read()
            sha256 = hashlib.sha256(content).hexdigest()
            packed = gzip.compress(content, mtime=0)
            payload, compression = (packed, "gzip") if len(packed) < len(content) else (content, "none")
            with open(os.path.join(site, "payloads", sha256), "wb") as output:
                output.write(payload)
            files.append({"path": os.path.relpath(full, folder).replace(os.sep, "/"), "sha256": sha256, "size": len(content),
                          "url": "payloads/" + sha256, "compression": compression, "downloadSize": len(payload)})
    manifest = write_json(os.path.join(site, "manifests", release + ".json"),
                          {"schemaVersion": 2, "release": release, "files": sorted(files, key=lambda f: f["path"])})
    notice = {"schemaVersion": 2, "release": release, "minimumMajor": minimum_major, "manifestUrl": f"manifests/{release}.json",
              "manifestSize": len(manifest), "manifestSha256": hashlib.sha256(manifest).hexdigest()}
    write_json(os.path.join(site, "notices", release + ".json"), notice)
    write_json(os.path.join(site, "channel.json"), notice)
    print(f"published {release}: {len(files)} files")


def trust_host(state):
    with open("/etc/hosts") as hosts:
        if not any(HOST in line.split()[1:] for line in hosts if not line.startswith("#")):
            with open("/etc/hosts", "a") as append:
                append.write(f"127.0.0.1 {HOST}\n")
    cert, key = os.path.join(state, HOST + ".crt"), os.path.join(state, HOST + ".key")
    if not os.path.exists(cert):
        os.makedirs(state, exist_ok=True)
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "365", "-subj", "/CN=" + HOST,
                        "-addext", "subjectAltName=DNS:" + HOST, "-keyout", key, "-out", cert], check=True)
    subprocess.run(["cp", cert, f"/usr/local/share/ca-certificates/{HOST}.crt"], check=True)
    subprocess.run(["update-ca-certificates"], check=True)
    subprocess.run(["cert-sync", "/etc/ssl/certs/ca-certificates.crt"], check=True)
    return cert, key


class Handler(http.server.SimpleHTTPRequestHandler):
    def translate_path(self, path):
        path = path.split("?", 1)[0]
        if not path.startswith(PREFIX):
            return os.path.join(self.directory, "\0missing")
        return super().translate_path("/" + path[len(PREFIX):])

    def list_directory(self, path):
        self.send_error(404)


def serve(site):
    cert, key = trust_host(os.path.join(site, ".certificate"))
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), lambda *a: Handler(*a, directory=site))
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print(f"serving {site} at https://{HOST}{PREFIX}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    if len(sys.argv) == 6 and sys.argv[1] == "publish":
        publish(sys.argv[2], sys.argv[3], sys.argv[4], int(sys.argv[5]))
    elif len(sys.argv) == 3 and sys.argv[1] == "serve":
        serve(os.path.abspath(sys.argv[2]))
    else:
        sys.exit(__doc__)
