#!/usr/bin/env bash
# Checks the demo page in Mono's ASP.NET host: serves it, requests /Default.aspx and reads the file
# that the page writes, then stops both servers.
set -euo pipefail
demo="$(cd "$(dirname "$0")/../CompressorDemo" && pwd)"
rm -f "$demo/D:\\data.ocsv" "$demo/fastcgi.pid" "$demo/nginx.pid"
trap 'kill $(cat "$demo/fastcgi.pid" "$demo/nginx.pid" 2>/dev/null) 2>/dev/null' EXIT
bash "$demo/serve.sh" > /dev/null
# nginx answers 502 until the FastCGI server listens.
for i in $(seq 30); do
	status=$(curl -s -o /dev/null -w '%{http_code}' http://127.0.0.1:8080/Default.aspx || true)
	[ "$status" = 502 ] || [ "$status" = 000 ] || break
	sleep 1
done
[ "$status" = 200 ] || { echo "demo: GET /Default.aspx gave $status"; cat "$demo/fastcgi.log"; exit 1; }
python3 - "$demo/D:\\data.ocsv" <<'PY'
import sys, zlib
data = open(sys.argv[1], 'rb').read()
length = int.from_bytes(data[:4], 'big')
lines = zlib.decompress(data[4:4 + length]).decode().splitlines()
assert [line.split('|')[1] for line in lines] == ['Category', 'Size', 'Color', 'Destination', 'Business Type',
                                                  'Country', 'Price', 'Quantity', 'Discount'], lines
assert [line.startswith('Measures|') for line in lines] == [False] * 6 + [True] * 3, lines
print('demo: GET /Default.aspx gave 200 and wrote the nine columns to D:\\data.ocsv')
PY
