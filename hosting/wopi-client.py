#!/usr/bin/env python3
# Sends one request to a WOPI site as Office Online (the WOPI client) sends it: with X-WOPI-TimeStamp and the proof
# headers X-WOPI-Proof/X-WOPI-ProofOld, an RSA-SHA256 signature (openssl) made with
# 013_MeldaRixStorageCenterWopi/standin/proof-key.pem, whose public half the discovery stand-in publishes, over the
# access token, the URL (as https, upper case) and the time stamp. The rest of the arguments go to curl.
#   hosting/wopi-client.py '<url with access_token=...>' [curl options, e.g. -X POST -H 'X-WOPI-Override: LOCK']
import base64, os, struct, subprocess, sys, time, urllib.parse

url = sys.argv[1]
token = dict(urllib.parse.parse_qsl(urllib.parse.urlsplit(url).query)).get("access_token", "")
ticks = int(time.time() * 10**7) + 621355968000000000  # .NET ticks (UTC)
signed = b""
for part in (token.encode(), url.replace("http://", "https://").upper().encode(), struct.pack(">q", ticks)):
    signed += struct.pack(">i", len(part)) + part
key = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "013_MeldaRixStorageCenterWopi", "standin", "proof-key.pem")
proof = base64.b64encode(subprocess.run(["openssl", "dgst", "-sha256", "-sign", key], input=signed,
                                        capture_output=True, check=True).stdout).decode()
os.execvp("curl", ["curl", "-sS", *sys.argv[2:], "-H", "X-WOPI-TimeStamp: %d" % ticks,
                   "-H", "X-WOPI-Proof: " + proof, "-H", "X-WOPI-ProofOld: " + proof, url])
