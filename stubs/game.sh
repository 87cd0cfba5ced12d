#!/usr/bin/env bash
# Stand-in for the game client, which cannot run here: it appends a recorded chat log to the
# watched log one line at a time, as the game writes it, a fraction of a second apart.
# Mono on Linux takes the earlier of a file's modification and change times as its creation time,
# which LogTail compares on every poll. On Windows a log's creation time stays put while the game
# writes, so after each line the modification time is put back to what it was at the start.
# Usage: stubs/game.sh <recorded log> <eqlog_Character_Server.txt>
set -e
if [ $# -ne 2 ] || [ ! -f "$2" ]; then
    echo "Usage: stubs/game.sh <recorded log> <eqlog_Character_Server.txt> (the log must exist)" >&2
    exit 2
fi
stamp=$(stat -c %y "$2")
while IFS= read -r line || [ -n "$line" ]; do
    printf '%s\n' "$line" >> "$2"
    touch -m -d "$stamp" "$2"
    sleep 0.3
done < "$1"
