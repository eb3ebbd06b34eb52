#!/bin/bash
# Runs both programs as their callers do and checks exit code and output; the last line counts the cases.
cd "$(dirname "$0")/.."
home=$(mktemp -d)
trap 'rm -rf "$home"' EXIT
passed=0 failed=0

check() { # name, expected exit code, expected output, command...
  local name=$1 code=$2 want=$3 got rc
  shift 3
  got=$("$@")
  rc=$?
  if [ "$rc" = "$code" ] && [ "$got" = "$want" ]; then passed=$((passed + 1))
  else failed=$((failed + 1)); echo "FAIL $name: exit $rc, printed: $got"; fi
}

# The update guard, called with the two install roots under the local application data folder.
programs=$home/.local/share/Programs
phone=$programs/CellMasterProUSB pc=$programs/CellMasterWhatsAppPC
guard() { HOME=$home XDG_DATA_HOME=$home/.local/share mono build/CellMasterUpdateGuard.exe "$@"; }
old() { mkdir -p "$1/resources/app" && echo "{\"name\": \"$2\"}" > "$1/resources/app/package.json"; }
fresh() { rm -rf "$programs"; old "$phone/app-1.0.5" cellmaster-pro-desktop; old "$pc/app-0.1.1" cellmaster-whatsapp-pc; }
refuse() { # message, then the fault to make in fresh roots
  fresh; eval "$2"; check "$2" 10 "$1" guard "$phone" "$pc"
}

fresh
check "old versions of both products may go" 0 "" guard "$phone" "$pc"
check "roots swapped" 10 "Ruta de actualización inválida." guard "$pc" "$phone"
check "one root" 10 "Ruta de actualización inválida." guard "$phone"
refuse "La carpeta anterior no pertenece a Cell Master; se conserva." 'old "$pc/app-0.1.1" cellmaster-pro-desktop'
refuse "Se encontraron enlaces en la versión anterior; no se eliminará." 'ln -s package.json "$phone/app-1.0.5/resources/app/link.json"'
refuse "Se encontraron enlaces en la versión anterior; no se eliminará." 'ln -s app "$phone/app-1.0.5/resources/link"'
refuse "La carpeta anterior contiene enlaces; se conserva para revisión manual." 'mv "$phone/app-1.0.5" "$phone/kept"; ln -s kept "$phone/app-1.0.5"'
refuse "Se encontró una sesión local antigua; se conserva para revisión manual." 'mkdir "$pc/app-0.1.1/resources/app/runtime"'
refuse "No se pudo verificar la versión anterior; no se eliminará." 'rm "$phone/app-1.0.5/resources/app/package.json"'

# MtpMetadata on the stand-in for the Windows Portable Devices classes (stubs/ole32.c).
printf '%s\t%s\t%s\n' '\\?\usb#vid_2717&pid_ff48#abc' Xiaomi 'Redmi Note 12' '\\?\swd#wpdbusenum#ghi' Xiaomi 'Mi 11' \
  '\\?\usb#vid_04e8&pid_6860#def' samsung SM-G991B '\\?\usb#vid_18d1&pid_4ee1#jkl' Google '' > "$home/devices.txt"
check "USB devices with brand and model" 0 '[{"id":"\\\\?\\usb#vid_2717&pid_ff48#abc","brand":"Xiaomi","model":"Redmi Note 12"},{"id":"\\\\?\\usb#vid_04e8&pid_6860#def","brand":"samsung","model":"SM-G991B"}]' \
  env LD_LIBRARY_PATH=build/stubs WPD_DEVICES="$home/devices.txt" mono build/MtpMetadata.exe
check "no Portable Devices classes" 1 "[]" env -u LD_LIBRARY_PATH mono build/MtpMetadata.exe

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
