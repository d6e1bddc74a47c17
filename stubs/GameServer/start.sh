#!/bin/bash
# Starts the stand-in for the Soul Chain game server (GameServer.cs) in the background on the port of
# SOULCHAIN_GATEWAY (default 127.0.0.1:8443). Once, it makes a CA and a certificate for 127.0.0.1 in
# $SOULCHAIN_STUB_HOME (default ~/.soulchain-stub, outside git); each run lets Mono trust the CA (cert-sync --user).
# Extra arguments go to the server: --manifest F --build B --network-contract C --lobbies N.
# The pid goes to $SOULCHAIN_STUB_HOME/server-<port>.pid; a server started there before is stopped first.
set -e
here=$(cd "$(dirname "$0")" && pwd)
state=${SOULCHAIN_STUB_HOME:-$HOME/.soulchain-stub}
gateway=${SOULCHAIN_GATEWAY:-127.0.0.1:8443}
port=${gateway##*:}
mkdir -p "$state"
cd "$state"
if [ ! -f server.p12 ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Soul Chain stand-in CA" -keyout ca.key -out ca.pem \
    -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=127.0.0.1" -keyout server.key -out server.csr 2>/dev/null
  printf 'subjectAltName=IP:127.0.0.1\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n' > server.ext
  openssl x509 -req -in server.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 825 -extfile server.ext -out server.pem 2>/dev/null
  openssl pkcs12 -export -in server.pem -inkey server.key -out server.p12 -passout pass:soulchain \
    -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
fi
cert-sync --user ca.pem >/dev/null
exe=$(ls "$here"/bin/*/net48/SoulchainGameServer.exe 2>/dev/null | head -n 1)
if [ -z "$exe" ]; then
  dotnet build "$here/GameServer.csproj" -nologo -v q >/dev/null
  exe="$here/bin/Debug/net48/SoulchainGameServer.exe"
fi
if [ -f "server-$port.pid" ] && kill -0 "$(cat "server-$port.pid")" 2>/dev/null; then
  kill "$(cat "server-$port.pid")"
  sleep 0.5
fi
nohup mono "$exe" --port "$port" --pfx "$state/server.p12" --pfx-password soulchain "$@" > "server-$port.log" 2>&1 &
echo $! > "server-$port.pid"
for _ in $(seq 50); do
  if (echo > "/dev/tcp/127.0.0.1/$port") 2>/dev/null; then echo "stand-in game server: https://127.0.0.1:$port (pid $(cat "server-$port.pid"))"; exit 0; fi
  sleep 0.2
done
echo "stand-in game server did not start; see $state/server-$port.log" >&2
exit 1
