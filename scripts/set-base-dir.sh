#!/usr/bin/env bash
# Points DIRECTORIOBASE under both vendor keys of Mono's registry (MONO_REGISTRY_PATH) at a folder:
# the application server's (parts 001, 003, 005) and the commercial system's (001 reads CAC.ini there).
# usage: MONO_REGISTRY_PATH=<dir> scripts/set-base-dir.sh <base folder>
set -eu
base=$(cd "$1" && pwd)
csharp -e "foreach (var k in new[] { @\"SOFTWARE\", @\"SOFTWARE\Wow6432Node\" }) foreach (var p in new[] { @\"QuataNia, SA CV\LORLEREL I Servidor de Aplicaciones\", @\"Example Vendor\LORLEREL I Servidor de Aplicaciones\", @\"Example Vendor\LORLEREL I COMERCIAL\" }) Microsoft.Win32.Registry.SetValue(@\"HKEY_LOCAL_MACHINE\\\" + k + @\"\\\" + p, \"DIRECTORIOBASE\", \"$base\");"
