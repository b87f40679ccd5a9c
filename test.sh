#!/usr/bin/env bash
# Builds src and stubs, then runs ccreader as a user does, against the stand-ins.
cd "$(dirname "$0")" && dotnet build src -nologo -v q && dotnet build stubs -nologo -v q || exit 1
root=$PWD; cd "$(mktemp -d)" && cp "$root/cs.ini" . || exit 1
export unit=7
pass=0; fail=0
ok() { if [ $? = 0 ]; then pass=$((pass+1)); else fail=$((fail+1)); echo "FAIL: $1"; fi; }
check() { # the line the program must print last
	out=$(dotnet "$root/src/bin/Debug/net10.0/ccreader.dll" | tail -1)
	[[ "$out" == $1 ]]; ok "got '$out', want '$1'"
}
check 'ERROR: Initialization threw excepton: *'
good='%B4111111111111111^DOE/JOHN    ^2512101?'
printf '%s\n' "$good" '' '%B^DOE/JOHN^2512101?' "$good" "$good" > swipes
dotnet "$root/stubs/bin/Debug/net10.0/stubs.dll" < swipes > /dev/null &
pid=$!
for i in {1..100}; do (: < /dev/tcp/127.0.0.1/12000) 2> /dev/null && break; sleep 0.2; done
tok=$(printf 4111111111111111 | sha256sum | cut -c1-16)
check "OK: $tok 2512 DOE/JOHN"
[ "$(cat ccreader_07.txt)" = "$(printf %-100s "OK    $tok 2512 DOE/JOHN")" ]; ok ccreader_07.txt
check 'ERROR: User canceled transaction'
check 'ERROR: Response: no card number'
sed -i 's/8111/8112/' cs.ini
check 'ERROR: No response from server'
python3 -c 'import http.server as h
class H(h.BaseHTTPRequestHandler):
	def do_POST(s): s.rfile.read(int(s.headers["Content-Length"])); s.send_response(200); s.end_headers(); s.wfile.write(b"status=OK&data=TOKER7")
h.HTTPServer(("127.0.0.1",8112),H).serve_forever()' 2> /dev/null &
sleep 1
check 'OK: TOKER7 2512 DOE/JOHN'
kill $pid $!
echo "$pass passed, $fail failed"
[ $fail = 0 ]
