#!/bin/bash
# Starts what the example host needs, as the tests' fixture (tests/AzureSDKWrapper.Tests/StandIn.cs)
# does, on fixed ports: the blob stand-in on 8091 and, once it listens, the Azure stand-in with the
# example seed on 8090; a certificate for both, trusted by Mono; the blob host names in /etc/hosts;
# and the wrapper's settings (under AZURESDKWRAPPER_SETTINGS_KEY when set).
#   bash stubs/start-standins.sh         start them (PIDs and logs in stubs/.run/)
#   bash stubs/start-standins.sh stop    stop them
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p .run .tls
# stop: SIGKILL, as the tests do (Azurite closes on SIGTERM but its process lingers)
if [ "${1:-}" = stop ]; then kill -KILL $(cat .run/pids) || true; rm .run/pids; exit; fi

BLOB_PORT=8091 PORT=8090
MD_KEY=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==
ACCOUNTS="md-standin:$MD_KEY"
ACCOUNTS+=";demostorage01:RGVtb0tleTFEZW1vS2V5MURlbW9LZXkxRGVtb0tleTFEZW1vS2V5MURlbW9LZXkxRGVtb0tleTE=:RGVtb0tleTJEZW1vS2V5MkRlbW9LZXkyRGVtb0tleTJEZW1vS2V5MkRlbW9LZXkyRGVtb0tleTI="
ACCOUNTS+=";demostorage02:RGVtb0tleTNEZW1vS2V5M0RlbW9LZXkzRGVtb0tleTNEZW1vS2V5M0RlbW9LZXkzRGVtb0tleTM=:RGVtb0tleTREZW1vS2V5NERlbW9LZXk0RGVtb0tleTREZW1vS2V5NERlbW9LZXk0RGVtb0tleTQ="
ACCOUNTS+=";backupsa:cHJpbWFyeS1rZXktZm9yLXRoZS1zdGFuZC1pbg==:c2Vjb25kYXJ5LWtleS1mb3ItdGhlLXN0YW5kLWlu"
HOSTS="md-standin demostorage01 demostorage02 backupsa"

# The certificate (the same file the tests use; made again when it lacks a name), in Mono's trust folder.
NAMES="IP:127.0.0.1,DNS:127.0.0.1"
for h in $HOSTS; do NAMES+=",DNS:$h.blob.localhost"; done
SAN=$(openssl x509 -noout -ext subjectAltName -in .tls/standin.pem 2>/dev/null || true)
for h in $HOSTS; do [[ "$SAN" == *"DNS:$h.blob.localhost"* ]] || rm -f .tls/standin.pem; done
[ -f .tls/standin.pem ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=127.0.0.1/O=standin-$(date +%s%N)" \
    -addext "subjectAltName=$NAMES" -keyout .tls/standin.key -out .tls/standin.pem 2>/dev/null
TRUST="${XDG_CONFIG_HOME:-$HOME/.config}/.mono/new-certs/Trust"
mkdir -p "$TRUST"
cp .tls/standin.pem "$TRUST/$(openssl x509 -hash -noout -in .tls/standin.pem).0"

# The blob host names (sudo when /etc/hosts is not writable).
SUDO=$([ -w /etc/hosts ] || echo sudo)
for h in $HOSTS; do grep -q " $h.blob.localhost" /etc/hosts || echo "127.0.0.1 $h.blob.localhost" | $SUDO tee -a /etc/hosts >/dev/null; done

listens() { for i in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/$1) 2>/dev/null && return; sleep 0.1; done; echo "nothing listens on port $1; see stubs/.run/$2.log" >&2; exit 1; }
AZURITE_ACCOUNTS="$ACCOUNTS" node BlobStandIn/azurite.js --blobHost 127.0.0.1 --blobPort $BLOB_PORT --inMemoryPersistence \
    --skipApiVersionCheck --loose --cert .tls/standin.pem --key .tls/standin.key >.run/blob.log 2>&1 &
echo $! >>.run/pids
listens $BLOB_PORT blob
AZURE_STANDIN_BLOB_BASE_URL=https://md-standin.blob.localhost:$BLOB_PORT AZURE_STANDIN_BLOB_ACCOUNT_KEY=$MD_KEY NODE_EXTRA_CA_CERTS=.tls/standin.pem \
    AZURE_STANDIN_TLS_CERT=.tls/standin.pem AZURE_STANDIN_TLS_KEY=.tls/standin.key node AzureStandIn/server.js AzureStandIn/seed.example.json $PORT >.run/azure.log 2>&1 &
echo $! >>.run/pids
listens $PORT azure

# The settings (Mono keeps HKCU in ~/.mono/registry).
csharp <<EOF
using Microsoft.Win32;
var key = Registry.CurrentUser.CreateSubKey(@"${AZURESDKWRAPPER_SETTINGS_KEY:-Software\AzureSDKWrapper}");
key.SetValue("sCustomAzureManagementEndpointURI", "http://127.0.0.1:$PORT/");
key.SetValue("sCustomAzureAuthorizationEndpointURI", "https://127.0.0.1:$PORT/");
key.SetValue("sCustomAzureInstanceMetadataEndpointURI", "http://127.0.0.1:$PORT");
key.SetValue("sCustomAzureMicrosoftGraphEndpointURI", "http://127.0.0.1:$PORT/");
key.SetValue("sCustomAzureStorageEndpointSuffix", "localhost:$BLOB_PORT");
key.Close();
EOF

echo "Stand-ins listen: Azure on $PORT, blobs on $BLOB_PORT. Stop them: bash stubs/start-standins.sh stop"
echo "For the classic jobs (--classic): export AZURE_CLASSIC_STANDIN_SEED=$PWD/ClassicSDK/seed.example.json"
