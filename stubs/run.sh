#!/bin/sh
# Starts memo_terminal on this machine with the stand-ins in place: the claude stand-in where the
# program looks for claude.exe and ~/.claude/projects as a used Claude CLI leaves it (the program
# reads that folder), stubs/bin (codex, tailscale) on PATH, the server stand-in on
# 127.0.0.1:8791 with the program's fixed hosts pointed at it; then the program, on $DISPLAY or
# under Xvfb. Arguments go to the program (--workspace NAME, --pty-test CMD, ...).
set -e
repo=$(cd "$(dirname "$0")/.." && pwd)
mkdir -p "$HOME/.local/bin" "$HOME/.claude/projects" && ln -sf "$repo/stubs/bin/claude" "$HOME/.local/bin/claude.exe"
export PATH="$repo/stubs/bin:$PATH" MONO_IOMAP=all
export MEMO_TERMINAL_SERVER="${MEMO_TERMINAL_SERVER:-http://127.0.0.1:8791}" MEMO_TERMINAL_PUSH_TEST_HOST=127.0.0.1
python3 "$repo/stubs/server/server.py" 8791 & srv=$!
trap 'kill $srv 2>/dev/null' EXIT INT TERM
exe="$repo/src/bin/Debug/net48/memo_terminal.exe"
if [ -n "$DISPLAY" ]; then mono "$exe" "$@"; else xvfb-run -a -s "-screen 0 1600x1000x24" mono "$exe" "$@"; fi
