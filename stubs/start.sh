#!/bin/bash
# Start command of 更新ツール.exe under Mono, run from the folder that holds update.ttt. Builds the
# tool and the kernel32 stand-in where they are missing, lays out the stand-in host (host.sh) and
# runs the tool. msiapacheconf64.exe is looked for in the working folder alone, so its stand-in is
# linked there for the run.
stubs=$(cd "$(dirname "$0")" && pwd)
exe="$stubs/../src/bin/Debug/net48/更新ツール.exe"
[ -f "$exe" ] || dotnet build "$stubs/../src" -v q -nologo >&2 || exit 1
[ "$stubs/kernel32.so" -nt "$stubs/kernel32.c" ] || gcc -shared -fPIC -o "$stubs/kernel32.so" "$stubs/kernel32.c" || exit 1
. "$stubs/host.sh"
apache='C:\WINDOWS\SysWOW64\msiapacheconf64.exe'
ln -sfn "$VAP_HOST/bin/C:" C: && ln -sf "$VAP_HOST/bin/C:/WINDOWS/SysWOW64/msiapacheconf64.exe" "$apache"
LD_PRELOAD="$stubs/kernel32.so" mono "$exe"
status=$?
rm -f C: "$apache"
exit $status
