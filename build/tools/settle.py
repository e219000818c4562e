#!/usr/bin/env python3
"""settle.py <Project>: moves the project's pending files in, then moves out every file that
has a compile error (reason = its first error), until the project compiles. Edits build/parts/*.props lines."""
import re, subprocess, sys, os, glob, html
proj=sys.argv[1]; here=os.path.dirname(os.path.abspath(__file__)); root=os.path.dirname(os.path.dirname(here))
csproj=f"{root}/build/{proj}/{proj}.csproj"
LINE=re.compile(r'^(\s*)<(Compile|OutOfBuild|AvaloniaResource) Include="\$\(Root\)([^"]+)"(.*)/>\s*$')
def load():
    d={}
    for pf in sorted(glob.glob(f"{root}/build/parts/0*.props")):
        for i,l in enumerate(open(pf).read().split("\n")):
            m=LINE.match(l)
            if m: d[m.group(3)]=(pf,i,m)
    return d
def set_state(path, inb, reason=None):
    pf,i,m=load()[path]
    ls=open(pf).read().split("\n")
    ind=m.group(1)
    tag="AvaloniaResource" if path.endswith(".axaml") else "Compile"
    if inb: ls[i]=f'{ind}<{tag} Include="$(Root){path}" Condition="\'$(MSBuildProjectName)\'==\'{proj}\'" />'
    else: ls[i]=f'{ind}<OutOfBuild Include="$(Root){path}" Project="{proj}" Pending="true" Reason="{reason.replace("&","&amp;").replace("<","&lt;").replace(">","&gt;").replace(chr(34),"&quot;")}" />'
    open(pf,"w").write("\n".join(ls))
def mine(d):
    res={}
    for path,(pf,i,m) in d.items():
        rest=m.group(4)
        if m.group(2)=="OutOfBuild":
            if f'Project="{proj}"' in rest and 'Pending="true"' in rest: res[path]=False
        elif f"=='{proj}'" in rest: res[path]=True
    return res
d=load(); cur=mine(d)
for p,inb in cur.items():
    if not inb and p.endswith(".cs"): set_state(p,True)
first=True
while True:
    if proj!="Core": subprocess.run(["dotnet","build",f"{root}/build/Core/Core.csproj","-v:q","-nologo"],capture_output=True)
    out=subprocess.run(["python3",f"{here}/allerr.py",proj,"--no-allin"],capture_output=True,text=True).stdout
    errs={}
    for l in out.split("\n"):
        m=re.match(r'^(/.*?)\((\d+),\d+\): error (CS\d+: .*)$',l)
        if not m: continue
        f=os.path.relpath(m.group(1),root)
        if f.startswith(".."): continue
        errs.setdefault(f,f"{m.group(3)} (line {m.group(2)})")
    if not errs:
        b=subprocess.run(["dotnet","build",csproj,"--no-restore","-v:q","-nologo"],capture_output=True,text=True).stdout
        for l in b.split("\n"):
            m=re.match(r'^(/.*?)\((\d+),\d+\): error (CS\d+: .*?) \[',l)
            if m:
                f=os.path.relpath(m.group(1),root)
                if not f.startswith(".."): errs.setdefault(f,f"{m.group(3)} (line {m.group(2)})")
        if not errs: break
    known=load()
    for f,r in errs.items():
        if f in known: set_state(f,False,"does not compile yet: "+r[:160])
    print(f"moved out {len(errs)}", file=sys.stderr)
print("settled", file=sys.stderr)
