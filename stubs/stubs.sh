# Sourced by ./start.sh and ./test.sh: installs what a new machine lacks, builds, and starts and
# stops the stand-ins (SQL Server, bank APIs, mail server). Ports are set here.
ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
RUN=$ROOT/.run
SQL_PORT=14330      # must match the encrypted connection strings in src/App.config
BANK_PORT=${BANK_PORT:-18080}
MAIL_PORT=${MAIL_PORT:-2525}
MAIL_DIR=$RUN/mail
PIDS=()

install_deps() {
  local missing=()
  for p in mono-complete mono-4.0-service python3-aiosmtpd openssl ca-certificates-mono; do
    dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p")
  done
  if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
  fi
}

build() {
  dotnet build "$ROOT/src/mideVel.csproj" -nologo -v q -c Debug "$@" &&
  dotnet build "$ROOT/stubs/SqlServer/SqlServerStub.csproj" -nologo -v q -o "$RUN/sqlstub"
}

# A CA and a certificate for localhost, made here and trusted by Mono for SendMail's STARTTLS.
make_cert() {
  local d=$RUN/cert
  [ -f "$d/server.pem" ] && return 0
  mkdir -p "$d"
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=mideVel test CA $(date +%s%N)" \
    -keyout "$d/ca.key" -out "$d/ca.pem" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout "$d/server.key" -out "$d/server.csr" 2>/dev/null
  printf 'subjectAltName=DNS:localhost\n' > "$d/ext.cnf"
  openssl x509 -req -in "$d/server.csr" -CA "$d/ca.pem" -CAkey "$d/ca.key" -CAcreateserial -days 365 \
    -extfile "$d/ext.cnf" -out "$d/server.pem" 2>/dev/null
  cert-sync --user "$d/ca.pem" >/dev/null
}

wait_port() {
  for _ in $(seq 1 100); do
    (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
    sleep 0.2
  done
  echo "nothing listens on port $1" >&2
  return 1
}

# start_stubs <data folder> [<database>=<T-SQL file> ...]
start_stubs() {
  local data=$1; shift
  make_cert
  rm -rf "$data"
  dotnet "$RUN/sqlstub/SqlServerStub.dll" "$SQL_PORT" "$data" "$ROOT/db" "$@" >> "$RUN/sqlstub.log" 2>&1 &
  PIDS+=($!)
  /usr/bin/python3 "$ROOT/stubs/bank_api.py" "$BANK_PORT" "$ROOT/stubs/bank-data.json" >> "$RUN/bank_api.log" 2>&1 &
  PIDS+=($!)
  /usr/bin/python3 "$ROOT/stubs/mail_server.py" "$MAIL_PORT" "$MAIL_DIR" "$RUN/cert/server.pem" "$RUN/cert/server.key" \
    midevel@localhost SMTP_PASSWORD_PLACEHOLDER >> "$RUN/mail_server.log" 2>&1 &
  PIDS+=($!)
  wait_port "$SQL_PORT" && wait_port "$BANK_PORT" && wait_port "$MAIL_PORT"
}

stop_stubs() {
  [ ${#PIDS[@]} -gt 0 ] && kill "${PIDS[@]}" 2>/dev/null
  wait 2>/dev/null
  PIDS=()
}
