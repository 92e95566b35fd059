#!/usr/bin/env bash
# Stand-in setup: starts the time service stand-in (stubs/TimeService) on loopback when it is not
# running yet, points the game's fixed time address at it through http_proxy, then runs the command
# given. Build first: with http_proxy set, a package restore would go through the stand-in too.
here=$(cd "$(dirname "$0")" && pwd)
port=${TIME_SERVICE_PORT:-18093}
up() { (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; }
if ! up; then
  dotnet build -nologo -v q "$here/TimeService" >/dev/null || exit 1
  setsid nohup dotnet "$here/TimeService/bin/Debug/net10.0/TimeService.dll" "$port" >/dev/null 2>&1 &
  for _ in $(seq 100); do up && break; sleep 0.1; done
fi
export http_proxy="http://127.0.0.1:$port"
exec "$@"
