#!/usr/bin/env bash
# Starts the updater as a user would, on the stand-ins of this folder: the SQL Server stand-in
# (SqlServer/, on 127.0.0.1:14330, left running so that a later run finds the updated database),
# the installer stand-in (Registry/ and Install/) and the sign-in stand-in (gss-ntlmssp with the
# signed-in Windows account in SqlServer/windows-users.txt). Arguments go to the updater unchanged.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
top=$(dirname "$here")
port=14330
export NTLM_USER_FILE="$here/SqlServer/windows-users.txt"
dotnet build "$top/ElriNex.sln" -nologo -v q > /dev/null

# The installer's registry, with the install path filled in, in a folder of its own.
registry=$(mktemp -d)
trap 'rm -rf "$registry"' EXIT
cp -r "$here/Registry/." "$registry"
find "$registry" -name values.xml -exec sed -i "s|@STUBS@|$here|" {} +

if ! (exec 3<> "/dev/tcp/127.0.0.1/$port") 2> /dev/null; then
    nohup dotnet "$here/SqlServer/bin/Debug/net10.0/SqlServer.dll" "$port" > "${TMPDIR:-/tmp}/sqlserver-standin.log" 2>&1 &
    echo "SQL Server stand-in started (pid $!, log ${TMPDIR:-/tmp}/sqlserver-standin.log)"
    until (exec 3<> "/dev/tcp/127.0.0.1/$port") 2> /dev/null; do sleep 0.2; done
fi

cd "$top/src/ElriNex/bin/Debug/net48"
MONO_IOMAP=all PROCESSOR_ARCHITECTURE=AMD64 MONO_REGISTRY_PATH="$registry" mono ElriNex.exe "$@"
