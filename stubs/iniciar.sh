#!/usr/bin/env bash
# Levanta los stand-ins de desarrollo y pruebas: PostgreSQL (un cluster propio, paquete de Debian) y el
# stand-in de SQL Server (stubs/SqlServer) y el de correo: python3-aiosmtpd de Debian en 127.0.0.1:25, que deja
# cada mail en el maildir stubs/.bin/correo, y el de la AFIP (stubs/Afip) en 127.0.0.1:8099 con un certificado de
# prueba autofirmado. Instala lo que falta y deja como está lo que ya responde.
set -euo pipefail
cd "$(dirname "$0")/.."
mkdir -p stubs/.bin

escucha() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
espera() {
  for _ in $(seq 1 240); do escucha "$1" && return 0; sleep 0.5; done
  echo "iniciar.sh: nada responde en el puerto $1" >&2; return 1
}

if ! command -v pg_createcluster >/dev/null; then
  apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
version=$(ls /usr/lib/postgresql | sort -n | tail -1)
if ! pg_lsclusters -h | awk '{print $2}' | grep -qx telsalix; then
  pg_createcluster "$version" telsalix -- --auth=trust >/dev/null
fi
pg_puerto=$(pg_lsclusters -h | awk '$2 == "telsalix" {print $3}')
escucha "$pg_puerto" || pg_ctlcluster "$version" telsalix start
espera "$pg_puerto"

if ! escucha 1433; then
  dotnet build stubs/SqlServer -c Release -o stubs/.bin/sqlserver -v q -nologo >/dev/null
  PG_PUERTO=$pg_puerto ESQUEMA=src/schema.sql \
    nohup dotnet stubs/.bin/sqlserver/SqlServerStandIn.dll >stubs/.bin/sqlserver.log 2>&1 &
  espera 1433
fi
if ! escucha 25; then
  /usr/bin/python3 -c 'import aiosmtpd' 2>/dev/null ||
    { apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y python3-aiosmtpd; }
  nohup /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:25 -c aiosmtpd.handlers.Mailbox stubs/.bin/correo \
    >stubs/.bin/correo.log 2>&1 &
  espera 25
fi
if [ ! -f stubs/.bin/afip.p12 ]; then
  command -v openssl >/dev/null || { apt-get update && apt-get install -y openssl; }
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=telsalix/serialNumber=CUIT 20123456786" \
    -keyout stubs/.bin/afip.key -out stubs/.bin/afip.crt 2>/dev/null
  openssl pkcs12 -export -in stubs/.bin/afip.crt -inkey stubs/.bin/afip.key -out stubs/.bin/afip.p12 -passout pass:telsalix
fi
if ! escucha 8099; then
  dotnet build stubs/Afip -c Release -o stubs/.bin/afip -v q -nologo >/dev/null
  nohup dotnet stubs/.bin/afip/AfipStandIn.dll >stubs/.bin/afip.log 2>&1 &
  espera 8099
fi
echo "iniciar.sh: PostgreSQL en $pg_puerto, SQL Server stand-in en 1433, correo en 25, AFIP en 8099"
