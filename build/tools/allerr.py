#!/usr/bin/env python3
"""allerr.py <Project> [--filter text] [--settled-core] [--no-allin]
Prints every compile error of build/<Project> with its pending files in (AllIn), method bodies
included. For a program, Core's sources (with Core's pending files, unless --settled-core) are
compiled beside it, so a program's files can be mended before Core's files land."""
import os, subprocess, sys, shutil
here = os.path.dirname(os.path.abspath(__file__)); root = os.path.dirname(os.path.dirname(here))
args = sys.argv[1:]; proj = args.pop(0)
flt = args[args.index("--filter") + 1] if "--filter" in args else None
noallin = "--no-allin" in args
settled = "--settled-core" in args or noallin
tool = os.path.join(here, "allerr/bin/Release/net10.0/allerr.dll")
if not os.path.exists(tool):
    subprocess.run(["dotnet", "build", "-c", "Release", os.path.join(here, "allerr/allerr.csproj")], check=True, capture_output=True)
def dump(name, allin):
    d = os.path.join(root, "build", name)
    gen = os.path.join(d, "obj/allerr-gen"); shutil.rmtree(gen, ignore_errors=True)
    subprocess.run(["dotnet", "build", os.path.join(d, name + ".csproj"), "-p:AllIn=" + allin, "-p:BuildProjectReferences=false",
                    "-p:CustomAfterMicrosoftCommonTargets=" + os.path.join(here, "allerr.targets"),
                    "-p:EmitCompilerGeneratedFiles=true", "-p:CompilerGeneratedFilesOutputPath=obj/allerr-gen", "-v:q", "-nologo"],
                   capture_output=True)
    obj = os.path.join(d, "obj/Debug/net10.0"); g2 = os.path.join(obj, "generated"); shutil.rmtree(g2, ignore_errors=True)
    if os.path.isdir(gen): shutil.copytree(gen, g2)
    return obj
dirs = [dump(proj, "false" if noallin else "true")]
cmd = ["dotnet", tool]
if proj not in ("Core",) and not settled:
    dirs.append(dump("Core", "true")); cmd += ["--exclude-ref", "Core.dll"]
if flt: cmd += ["--filter", flt]
sys.exit(subprocess.run(cmd + dirs).returncode)
