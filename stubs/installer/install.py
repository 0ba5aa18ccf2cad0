#!/usr/bin/env python3
"""Stand-in for the full installer.

install <site> <release> <install folder>
    Writes a release that the update server stand-in published into <site> into the install folder:
    its files, .lansavex/installation.json (schema 2, that release, its minimum major, installedChannel
    set to its notice) and .lansavex/installed-manifest.json, so the launcher and the updater can run.
"""
import gzip, json, os, sys


def install(site, release, folder):
    with open(os.path.join(site, "manifests", release + ".json"), "rb") as source:
        manifest = source.read()
    with open(os.path.join(site, "notices", release + ".json")) as source:
        notice = json.load(source)
    for entry in json.loads(manifest)["files"]:
        with open(os.path.join(site, entry["url"]), "rb") as source:
            payload = source.read()
        target = os.path.join(folder, *entry["path"].split("/"))
        os.makedirs(os.path.dirname(target), exist_ok=True)
        with open(target, "wb") as output:
            output.write(gzip.decompress(payload) if entry["compression"] == "gzip" else payload)
    metadata = os.path.join(folder, ".lansavex")
    os.makedirs(metadata, exist_ok=True)
    with open(os.path.join(metadata, "installed-manifest.json"), "wb") as output:
        output.write(manifest)
    with open(os.path.join(metadata, "installation.json"), "w") as output:
        json.dump({"schemaVersion": 2, "release": release, "minimumMajor": notice["minimumMajor"],
                   "launchFailed": False, "installedChannel": notice}, output, indent=2)
    print(f"installed {release} into {folder}")


if __name__ == "__main__":
    if len(sys.argv) == 5 and sys.argv[1] == "install":
        install(sys.argv[2], sys.argv[3], sys.argv[4])
    else:
        sys.exit(__doc__)
