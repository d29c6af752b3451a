#!/usr/bin/env python3
# Debian's Mono 6.8 builds its System.Net.Http.dll with mcs, which emits "div; dup; ldc.i4.1; mul.ovf.un; localloc" for
# `Span<byte> result = stackalloc byte[hash.HashSize / 8]` in AuthenticationHelper.ComputeHash; Mono's JIT refuses a
# localloc with a non-empty stack (InvalidProgramException), so every HttpClient digest login fails. This writes a copy
# of that assembly with the same five bytes as "stloc.3; ldloc.3; localloc; ldloc.3" (V_3 is an int32 set only later)
# into the given folder; run mono with MONO_PATH=<folder> so it is loaded instead of the GAC one.
import pathlib, sys
src = pathlib.Path('/usr/lib/mono/4.5/System.Net.Http.dll')
data = bytearray(src.read_bytes())
old, new = bytes.fromhex('5b2517d9fe0f73'), bytes.fromhex('5b0d09fe0f0973')
out = pathlib.Path(sys.argv[1]); out.mkdir(parents=True, exist_ok=True)
if data.count(old) == 1:
    i = data.find(old)
    data[i:i + len(old)] = new
    (out / src.name).write_bytes(data)
