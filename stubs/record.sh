#!/bin/sh
# Stand-in for a program of Windows or of the installed VAP (sc.exe, cipher.exe, msiapacheconf64.exe,
# VAPAPTools.exe, python.exe, tar11.exe): records its name and arguments, a line a call, in
# $VAP_HOST/calls.log and exits 0; tar11.exe hands on to Debian's tar.
name=$(basename "$0")
echo "$name $*" >> "$VAP_HOST/calls.log"
[ "$name" = tar11.exe ] && exec tar "$@"
exit 0
