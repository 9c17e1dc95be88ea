#!/usr/bin/env bash
# Stand-in for the Windows machine id: HKLM\SOFTWARE\Microsoft\Cryptography, value MachineGuid,
# which the User edition's local vault mode (LocalVaultProtection) binds the vault to. Writes it
# once into Mono's machine registry ($MONO_REGISTRY_PATH, else /etc/mono/registry), derived from
# /etc/machine-id (or a new random GUID when that is missing). Idempotent: a seeded id is kept.
set -euo pipefail
root="${MONO_REGISTRY_PATH:-/etc/mono/registry}"
dir="$root/LocalMachine/software/microsoft/cryptography"
file="$dir/values.xml"
if [ -f "$file" ] && grep -q 'name="MachineGuid"' "$file"; then
  echo "MachineGuid already seeded in $file"; exit 0
fi
id="$(tr -d '\n -' < /etc/machine-id 2>/dev/null || true)"
[[ "$id" =~ ^[0-9a-fA-F]{32}$ ]] || id="$(od -An -N16 -tx1 /dev/urandom | tr -d ' \n')"
id="${id,,}"
guid="${id:0:8}-${id:8:4}-${id:12:4}-${id:16:4}-${id:20:12}"
mkdir -p "$dir"
entry="<value name=\"MachineGuid\"
type=\"string\">$guid</value>"
if [ -f "$file" ]; then
  tmp="$(mktemp "$dir/values.XXXXXX")"
  awk -v e="$entry" '/<\/values>/ { print e } { print }' "$file" > "$tmp" && mv "$tmp" "$file"
else
  printf '<values>\n%s\n</values>\n' "$entry" > "$file"
fi
echo "MachineGuid $guid seeded in $file"
