#!/usr/bin/env python3
"""Rewrites the README's list of first-commit files that are out of the build, from build/parts/*.props."""
import glob, html, os, re
root = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
rows = []
for pf in sorted(glob.glob(os.path.join(root, "build/parts/0*.props"))):
    for m in re.finditer(r'<OutOfBuild Include="\$\(Root\)([^"]+)" Project="([^"]+)"[^>]*?Reason="([^"]*)"', open(pf).read()):
        rows.append(f"- `{m.group(1)}` ({m.group(2)}): {html.unescape(m.group(3))}")
readme = os.path.join(root, "README.md")
text = open(readme).read()
start, end = "<!-- out-of-build:start -->", "<!-- out-of-build:end -->"
text = text[:text.index(start) + len(start)] + "\n" + "\n".join(rows) + "\n" + text[text.index(end):]
open(readme, "w").write(text)
