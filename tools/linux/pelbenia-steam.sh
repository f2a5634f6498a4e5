#!/bin/sh
# Steam's launch options run this in place of the game:
#   "/path/to/pelbenia-steam.sh" ["--pelbenia-userdir=DIR"] %command%
# It starts the Pelbenia command the launcher wrote to steam-launch.txt, or, once after the
# launcher left a launch-original marker, the game's own command. Each start is noted in
# steam-launch.log.

userdir=
case "$1" in
--pelbenia-userdir=*) userdir=${1#--pelbenia-userdir=}; shift ;;
esac
dir=${userdir:-${XDG_CONFIG_HOME:-$HOME/.config}/Pelbenia}
log=$dir/steam-launch.log
mkdir -p "$dir"

if [ -e "$dir/launch-original" ]; then
    rm -f "$dir/launch-original"
    echo "$(date '+%Y-%m-%d %H:%M:%S') original: $*" >> "$log"
    exec "$@"
fi

if [ ! -f "$dir/steam-launch.txt" ]; then
    echo "$(date '+%Y-%m-%d %H:%M:%S') no $dir/steam-launch.txt: original: $*" >> "$log"
    exec "$@"
fi

# The line is "EXE" or "EXE" --path "PROJECT", each path as it stands between quotes.
line=$(tr -d '\r\n' < "$dir/steam-launch.txt")
exe=${line#\"}
exe=${exe%%\"*}
rest=${line#\"$exe\"}
case "$rest" in
' --path "'*'"') project=${rest#' --path "'}; project=${project%\"}; set -- "$exe" --path "$project" -- --steam ;;
*) set -- "$exe" -- --steam ;;
esac
[ -n "$userdir" ] && set -- "$@" "--userdir=$userdir"
echo "$(date '+%Y-%m-%d %H:%M:%S') pelbenia: $*" >> "$log"
exec "$@"
