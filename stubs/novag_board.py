#!/usr/bin/env python3
"""Plain stand-in for the Novag chess computer at the other end of the serial line.

It opens a pseudo-terminal, links it at the given path (default COM1 in the current folder, where
Mono opens the drivers' default port name), prints each line the driver sends and answers as the
device does. Each line typed on standard input goes to the driver as the device's own line (its
moves, "m e7-e5", and its search lines). It plays no chess itself.

    python3 stubs/novag_board.py [--port PATH] [LEVEL ...]   (the first LEVEL is the current one)
"""
import argparse
import os
import pty
import re
import select
import sys
import tty


def answer(line, state):
    """The device's answer to one line of the driver, or None."""
    fixed = {"N": "New Game", "X on": "Xmit on", "H": "Human Mode",
             "U ON": ".Referee on", "U OFF": ".Referee off"}
    if line in fixed:
        return fixed[line]
    move = re.match(r"^M ([a-h][1-8])([a-h][1-8])(/[QRBN])?$", line)
    if move:
        return "m %s-%s%s" % (move.group(1), move.group(2), move.group(3) or "")
    if line == "L":
        return "Level - " + state["level"]
    if line.startswith("L "):
        state["level"] = line[2:].strip()
        return "L " + state["level"]
    if line.startswith("pc"):
        return line
    if line == "p":
        return ".1"
    return None


def main():
    parser = argparse.ArgumentParser(description="Novag chess computer stand-in on a pseudo-terminal")
    parser.add_argument("--port", default="COM1", help="path of the link to the pseudo-terminal")
    parser.add_argument("levels", nargs="*", default=["N1"], help="levels; the first is the current one")
    args = parser.parse_args()
    state = {"level": args.levels[0]}

    master, slave = pty.openpty()
    tty.setraw(slave)  # kept open so that the line stays up between the driver's connections
    if os.path.lexists(args.port):
        os.remove(args.port)
    os.symlink(os.ttyname(slave), args.port)
    print("Board on %s (%s), level %s" % (args.port, os.ttyname(slave), state["level"]), flush=True)

    def send(text):
        os.write(master, (text + "\r\n").encode("ascii", "replace"))
        print(">>> " + text, flush=True)

    pending, typed = b"", b""
    inputs = [master, sys.stdin]
    try:
        while True:
            ready, _, _ = select.select(inputs, [], [])
            if master in ready:
                pending += os.read(master, 1024)
                *lines, pending = re.split(rb"\r\n|\r|\n", pending)
                for raw in lines:
                    line = raw.decode("ascii", "replace")
                    if not line:
                        continue
                    print("<<< " + line, flush=True)
                    reply = answer(line, state)
                    if reply is not None:
                        send(reply)
            if sys.stdin in ready:
                data = os.read(sys.stdin.fileno(), 1024)
                if not data:
                    inputs.remove(sys.stdin)
                    data = b"\n"
                *lines, typed = re.split(rb"\r\n|\r|\n", typed + data)
                for raw in lines:
                    if raw.strip():
                        send(raw.decode("ascii", "replace"))
    except KeyboardInterrupt:
        pass
    finally:
        if os.path.islink(args.port):
            os.remove(args.port)


if __name__ == "__main__":
    main()
