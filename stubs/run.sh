#!/usr/bin/env bash
# Usage: stubs/run.sh COMMAND...
# Builds the native stand-ins and Security.sln, then runs COMMAND with the stand-ins loaded and
# exits with its status.
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
out=$stubs/out
mkdir -p "$out"
cc -shared -fPIC -o "$out/libVisionBoostLogger.so" "$stubs/VisionBoostLogger.c"
cc -shared -fPIC -o "$out/libwininet.so" "$stubs/wininet.c"
dotnet build "$stubs/../Security.sln" -v q -nologo

export LD_LIBRARY_PATH=$out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
export VISION_LOG_FILE=${VISION_LOG_FILE:-$out/vision.log}
set +e
"$@"
