#!/usr/bin/env python3
"""Stand-in for the game site (https://game-portal.example/releases/), which can't be reached here.

Makes a local release folder that the launcher reads with file:// addresses (--manifest):
    python3 stubs/make_release.py OUT VERSION [--notes TEXT] [--launcher-min V]
                                  [--launcher FILE --launcher-version V]
OUT gets latest.json, the game zip (a top folder holding Game.exe, compiled from Game.cs
beside this script, and version.ini) and, with --launcher, FILE as QuareVik.exe."""
import argparse, hashlib, json, pathlib, subprocess, zipfile

def announce(path):
    data = path.read_bytes()
    return path.resolve().as_uri(), len(data), hashlib.sha256(data).hexdigest()

parser = argparse.ArgumentParser()
parser.add_argument("out")
parser.add_argument("version")
parser.add_argument("--notes", default="")
parser.add_argument("--launcher-min")
parser.add_argument("--launcher")
parser.add_argument("--launcher-version")
args = parser.parse_args()

out = pathlib.Path(args.out)
out.mkdir(parents=True, exist_ok=True)
game = out / "Game.exe"
subprocess.run(["mcs", "-out:" + str(game), str(pathlib.Path(__file__).with_name("Game.cs"))], check=True)
archive = out / ("PokemonRendarex-" + args.version + ".zip")
with zipfile.ZipFile(archive, "w", zipfile.ZIP_DEFLATED) as z:
    z.write(game, "PokemonRendarex/Game.exe")
    z.writestr("PokemonRendarex/version.ini", "version=" + args.version + "\n")
game.unlink()

manifest = {"version": args.version, "notes": args.notes}
manifest["url"], manifest["size"], manifest["sha256"] = announce(archive)
if args.launcher_min:
    manifest["launcher_min"] = args.launcher_min
if args.launcher:
    launcher = out / "QuareVik.exe"
    launcher.write_bytes(pathlib.Path(args.launcher).read_bytes())
    manifest["launcher_version"] = args.launcher_version
    manifest["launcher_url"], manifest["launcher_size"], manifest["launcher_sha256"] = announce(launcher)
(out / "latest.json").write_text(json.dumps(manifest, indent=2, ensure_ascii=False) + "\n", encoding="utf-8")
print((out / "latest.json").resolve().as_uri())
