#!/bin/sh
# Stand-in for the running game: a process named "fm" whose path carries the game's version, the
# way VersoesFM.DaPasta reads it (a Linux build has no product version, so VersoesFM.DoProcesso
# falls back to the path). It is /bin/sleep copied as "fm" and runs for ten minutes.
#   stubs/jogo.sh <versao> <pasta>
set -e
pasta="$2/Football Manager $1"
mkdir -p "$pasta"
cp /bin/sleep "$pasta/fm"
exec "$pasta/fm" 600
