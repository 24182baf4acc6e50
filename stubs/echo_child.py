# Stand-in for the real child script: sends each 4-byte little-endian length-prefixed frame back unchanged.
import sys

source, sink = sys.stdin.buffer, sys.stdout.buffer
while True:
    header = source.read(4)
    if len(header) < 4:
        sys.exit(0)
    body = source.read(int.from_bytes(header, "little"))
    sink.write(header + body)
    sink.flush()
