#!/usr/bin/env bash
# Installs what the build needs, builds Ice for .NET from Debian's zeroc-ice source, then the
# plug-in, the stand-ins and the tests.
#   bash build.sh         build everything and run the tests
#   bash build.sh start   build everything and start the host stand-in
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v slice2cs >/dev/null
then
    apt-get update -qq && apt-get install -y -qq zeroc-ice-compilers
fi
if [ ! -d .ice/gen ]
then
    # apt-get source needs a deb-src entry: the machine's own Debian entry, for sources.
    if ! grep -qs deb-src /etc/apt/sources.list.d/*.sources /etc/apt/sources.list
    then
        sed 's/^Types: deb$/Types: deb-src/' /etc/apt/sources.list.d/debian.sources > /etc/apt/sources.list.d/debian-src.sources
    fi
    apt-get update -qq
    rm -rf .ice && mkdir -p .ice/src/gen
    (cd .ice && apt-get source -qq --download-only zeroc-ice)
    tar xJf .ice/zeroc-ice_*.orig.tar.xz -C .ice/src --strip-components=1 ice-3.7.8/csharp/src/Ice ice-3.7.8/slice/Ice
    slice2cs --ice -I.ice/src/slice --output-dir .ice/src/gen .ice/src/slice/Ice/*.ice
    mv .ice/src/gen .ice/gen
fi
if [ "${1:-}" = start ]
then
    dotnet run --project stubs/Host
else
    dotnet test tests
fi
