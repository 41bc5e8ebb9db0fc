#!/bin/sh
# Stand-in for Windows' MachineGuid (HKLM\SOFTWARE\Microsoft\Cryptography): Mono keeps HKLM in /etc/mono/registry.
# Gives this machine a random MachineGuid once and keeps an existing one. Run as root.
set -e
dir=/etc/mono/registry/LocalMachine/software/microsoft/cryptography
[ -f "$dir/values.xml" ] && grep -q 'name="MachineGuid"' "$dir/values.xml" && exit 0
mkdir -p "$dir"
printf '<values>\n<value name="MachineGuid" type="string">%s</value>\n</values>\n' "$(cat /proc/sys/kernel/random/uuid)" > "$dir/values.xml"
