#!/usr/bin/env bash
# Starts the plug-in with its stand-ins: builds the solution, serves stubs/RepositoryServer/www on 127.0.0.1:5055
# (its requests go to out/RepositoryServer.log) and runs the terminal stand-in FrontHost on the ready plug-in folder
# out/SamplePlugin. Arguments are passed to FrontHost after the folder: [storage folder] [host data json].
set -euo pipefail
cd "$(dirname "$0")"
dotnet build SamplePlugin.slnx -nologo -v q -clp:ErrorsOnly
mono out/RepositoryServer/RepositoryServer.exe >out/RepositoryServer.log 2>&1 &
trap 'kill $!' EXIT
MONO_IOMAP=all mono out/FrontHost/FrontHost.exe out/SamplePlugin "$@"
