#!/usr/bin/env python3
"""Stand-in for a Puck board on a serial line, for trying the program where no board is plugged in.

It links the far end of a pseudo-terminal at the path given (default /dev/ttyACM0) and answers
like the board's setup prompt. Control words, one a line on standard input:
  unplug  the board stops answering and ignores what it receives
  plug    a fresh board: prompt closed, nothing stored, answering again
  ppp     the board sends bytes above 0x7F every half second and answers nothing, until plug or unplug
"""
import os
import select
import sys
import time
import tty

PROMPT = "!#PuckSetupCli#!"
PPP_BYTES = bytes([0xFF, 0x83, 0xC0, 0xA1])


class Board:
    def __init__(self):
        self.plug()

    def plug(self):
        self.answering, self.ppp, self.in_prompt, self.stored = True, False, False, {}

    def replies(self, line):
        if not self.in_prompt:
            self.in_prompt = line == PROMPT
            return ["OK"] if self.in_prompt else []
        words = line.split(" ", 2)
        if len(words) == 3 and words[0] == "set" and words[1] in ("SSID", "PWD"):
            self.stored[words[1]] = words[2]
            return [line, "OK"]
        if line == "save":
            print("saved SSID %r, password %r" % (self.stored.get("SSID"), self.stored.get("PWD")), flush=True)
            return [line, "OK"]
        return [line, "Unknown command: " + line, "ERR"]


def main():
    path = sys.argv[1] if len(sys.argv) > 1 else "/dev/ttyACM0"
    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.islink(path):
        os.remove(path)  # left by a stand-in that was killed
    os.symlink(os.ttyname(slave), path)
    os.close(slave)
    print("Puck board stand-in on %s; control words: plug, unplug, ppp" % path, flush=True)
    board, received, next_ppp = Board(), b"", 0.0
    poller = select.poll()
    poller.register(master, select.POLLIN)
    poller.register(sys.stdin, select.POLLIN)
    try:
        while True:
            events = dict(poller.poll(100))
            if sys.stdin.fileno() in events:
                words = os.read(sys.stdin.fileno(), 1024).decode().split()
                if not words:
                    break
                for word in words:
                    if word == "plug":
                        board.plug()
                    elif word in ("unplug", "ppp"):
                        board.answering, board.ppp = False, word == "ppp"
            state = events.get(master, 0)
            if state & select.POLLHUP:
                time.sleep(0.1)  # nothing holds the port open
                continue
            if state & select.POLLIN:
                received += os.read(master, 1024)
                *lines, received = received.replace(b"\r", b"\n").split(b"\n")
                for line in filter(None, (l.decode("utf-8", "replace") for l in lines)):
                    print("received: " + line, flush=True)
                    if board.answering:
                        os.write(master, "".join(r + "\r\n" for r in board.replies(line)).encode())
            if board.ppp and time.monotonic() >= next_ppp:
                os.write(master, PPP_BYTES)
                next_ppp = time.monotonic() + 0.5
    finally:
        os.remove(path)


if __name__ == "__main__":
    try:
        main()
    except KeyboardInterrupt:
        pass
