#!/usr/bin/env python3
"""Recomputes build/out.txt: keeps the lines whose reason is for good (a repeat, nothing calls it),
then builds src/, puts each src/ file that has an error on the list ("does not compile yet") and
repeats until the build is clean. Usage: python3 build/outlist.py [--artifacts DIR] [--from-current]
(--from-current starts from the list as it stands instead of only the for-good entries)."""
import os, re, subprocess, sys

root = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
out = os.path.join(root, "build", "out.txt")
pending = "does not compile yet"
art = sys.argv[sys.argv.index("--artifacts") + 1] if "--artifacts" in sys.argv else None

def read():
    keep = {}
    if os.path.exists(out):
        for line in open(out, encoding="utf-8"):
            line = line.rstrip("\n")
            if line.strip():
                path, _, why = line.partition("\t")
                keep[path] = why
    return keep

def write(entries):
    with open(out, "w", encoding="utf-8") as f:
        for path in sorted(entries, key=str.lower):
            f.write(f"{path}\t{entries[path]}\n")

entries = {p: w for p, w in read().items() if w != pending or "--from-current" in sys.argv}
keep = os.path.join(root, "build", "keep.txt")  # scratch list of for-good entries that helpers add to
if os.path.exists(keep):
    for line in open(keep, encoding="utf-8"):
        path, _, why = line.rstrip("\n").partition("\t")
        if path.strip() and why.strip():
            entries[path.strip()] = why.strip()
write(entries)
err = re.compile(r"^(.*?\.cs)\(\d+,\d+\): error (CS\d+)")
while True:
    cmd = ["dotnet", "build", os.path.join(root, "src", "PassiveTree.csproj"), "-nologo", "-v", "q", "-clp:NoSummary"]
    if art:
        cmd += ["--artifacts-path", art]
    res = subprocess.run(cmd, capture_output=True, text=True)
    bad, other = set(), []
    for line in res.stdout.splitlines():
        m = err.match(line.strip())
        if not m:
            if ": error " in line:
                other.append(line)
            continue
        path = os.path.relpath(m.group(1), os.path.join(root, "src")).replace(os.sep, "/")
        if path.startswith(".."):
            other.append(line)
        else:
            bad.add(path)
    if other:
        print("errors outside src/ (a stand-in does not build):", *sorted(set(other))[:20], sep="\n")
        sys.exit(1)
    if res.returncode == 0 and not bad:
        break
    if not bad:
        print(res.stdout[-3000:])
        sys.exit(1)
    for path in bad:
        entries[path] = pending
    write(entries)
    print(f"{len(bad)} more files out; {len(entries)} out in all", flush=True)
readme = os.path.join(root, "README.md")
text = open(readme, encoding="utf-8").read()
mark = "<!-- out-list -->"
if mark in text:
    rows = [f"- `{p}`: {entries[p]}" for p in sorted(entries, key=str.lower)]
    open(readme, "w", encoding="utf-8").write(text[:text.index(mark) + len(mark)] + "\n" + "\n".join(rows) + "\n")
print(f"clean: {len(entries)} files out")
