#!/usr/bin/env bash
# Points DIRECTORIOBASE under both vendor keys of Mono's registry (MONO_REGISTRY_PATH) at a folder.
# usage: MONO_REGISTRY_PATH=<dir> scripts/set-base-dir.sh <base folder>
set -eu
base=$(cd "$1" && pwd)
csharp -e "foreach (var k in new[] { @\"SOFTWARE\", @\"SOFTWARE\Wow6432Node\" }) Microsoft.Win32.Registry.SetValue(@\"HKEY_LOCAL_MACHINE\\\" + k + @\"\QuataNia, SA CV\LORLEREL I Servidor de Aplicaciones\", \"DIRECTORIOBASE\", \"$base\");"
