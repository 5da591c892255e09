#!/usr/bin/env bash
# Stand-in for the download site: builds the three zips the installer fetches, with placeholder files, and serves them on 127.0.0.1.
# Usage: stubs/site.sh PORT NAME...  (a NAME for each package zip, the first 15 characters of an installer's file name)
set -e
port=$1; shift
stubs=$(cd "$(dirname "$0")" && pwd)
work=$(mktemp -d)
site=$work/site/TRAD/Download
mkdir -p "$site/Windows" "$work/font/fixed-width-font" "$work/jre/JRE-23.0.1" "$work/app/conf" "$work/app/icons"
echo font > "$work/font/fixed-width-font/font.txt"
echo jre > "$work/jre/JRE-23.0.1/release"
cd "$work/app"
echo history > conf/.TRADhistory
touch icons/DandD.ico icons/TRADfile.ico TRAD.exe install.vbs .DS_Store
mcs -out:Shortcut.exe "$stubs/Shortcut.cs" >&2
(cd ../font && python3 -m zipfile -c "$site/fixed-width-font.zip" fixed-width-font)
(cd ../jre && python3 -m zipfile -c "$site/Windows/JRE-23.0.1.zip" JRE-23.0.1)
for name; do python3 -m zipfile -c "$site/Windows/$name.zip" conf icons TRAD.exe install.vbs .DS_Store Shortcut.exe; done
exec python3 -m http.server "$port" --bind 127.0.0.1 --directory "$work/site"
