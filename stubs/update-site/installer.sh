#!/bin/sh
# Stand-in for the product's installer, served by the stand-in update site (server.py).
# It does to the service what the installer does before it replaces the files: takes the installer's
# switches (/VERYSILENT ... /LOG="<file>"), writes its log there, stops the service - the process
# $BM_SERVICE_PID, else the one that started it - and waits until it is gone. It installs nothing, so the
# service started again runs the same version and reports the update as not completed.
# Exit codes as the real installer's: 0 done, 7 the service did not stop within a minute.
log=/dev/null
for a in "$@"; do case $a in /LOG=*) log=${a#/LOG=} ;; esac; done
pid=${BM_SERVICE_PID:-$PPID}
echo "Установщик запущен: $*" >> "$log"
echo "Останавливается служба (процесс $pid)" >> "$log"
kill -TERM "$pid" 2>/dev/null
n=0
while kill -0 "$pid" 2>/dev/null; do
  n=$((n + 1))
  [ $n -gt 600 ] && { echo "Служба не остановилась" >> "$log"; exit 7; }
  sleep 0.1
done
echo "Служба остановлена, установка завершена" >> "$log"
exit 0
