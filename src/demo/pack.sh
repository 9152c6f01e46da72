#!/bin/sh
# Packs the demo's sample files into the bundle Demo.Entries reads: gzip of a line "AISDEMO1",
# then for each entry its name line, its length line and its raw bytes.
# Usage: pack.sh <output .gz>
set -e
cd "$(dirname "$0")"
{
  printf 'AISDEMO1\n'
  for f in *.html facts_lines.tsv; do
    printf '%s\n%s\n' "$f" "$(wc -c < "$f" | tr -d ' ')"
    cat "$f"
  done
} | gzip -9 -n > "$1"
