#!/usr/bin/env bash
# Stand-in for Chrome's side of native messaging: frames the JSON message in $1 as Chrome does
# (4-byte little-endian length, then UTF-8), pipes it into the built AgentChromium.exe and prints
# the reply without its length prefix.
set -e
exe="$(dirname "$0")/../src/AgentChromium/bin/Debug/net48/AgentChromium.exe"
len=$(printf %s "$1" | wc -c)
{
	printf "$(printf '\\x%02x' $((len & 255)) $((len >> 8 & 255)) $((len >> 16 & 255)) $((len >> 24 & 255)))"
	printf %s "$1"
} | mono "$exe" | tail -c +5
echo
