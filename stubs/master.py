#!/usr/bin/env python3
"""STAND-IN for the master: the remote program that commands the capture slave over TCP.

The real master is another program that can't be had here. This one connects, prints what the
slave sends, then sends each COMMAND as ">" + COMMAND and prints every message the slave sends
until it has been quiet for a second. After SlaveImageSend or SlaveEvfImageSend it reads the
number of bytes that the last SlaveFilePropReturn or SlaveEvfReturn announced, and saves them in
DIR under the announced name (without --save it says how many it read). "wait:N" waits N seconds
and prints what arrives.

usage: python3 stubs/master.py [--host 127.0.0.1] [--port 8090] [--save DIR] COMMAND...
"""
import argparse
import os
import socket
import time

IMAGE_SENDS = ('SlaveImageSend', 'SlaveEvfImageSend')
ANNOUNCES = ('SlaveFilePropReturn', 'SlaveEvfReturn')


class Master:
    def __init__(self, host, port, save):
        self.sock = socket.create_connection((host, port), timeout=10)
        self.save = save
        self.pending = b''
        self.announced = None  # (name, size) of the last file announced

    def read(self, seconds):
        """Prints the messages that arrive until the slave has been quiet for `seconds`."""
        self.sock.settimeout(seconds)
        while True:
            try:
                data = self.sock.recv(65536)
            except socket.timeout:
                return
            if not data:
                print('(connection closed)')
                return
            self.pending += data
            self.messages()

    def messages(self):
        while self.pending.startswith(b'>'):
            end = self.pending.find(b'>', 1)
            text = (self.pending if end < 0 else self.pending[:end])[1:].decode('ascii', 'replace')
            name = text.split(',')[0]
            if name in IMAGE_SENDS:
                print('<', name)
                self.pending = self.pending[1 + len(name):]
                self.receive_file()
                continue
            if end < 0:
                self.pending = b''
            else:
                self.pending = self.pending[end:]
            print('<', text)
            parts = text.split(',')
            if parts[0] in ANNOUNCES and len(parts) == 3:
                self.announced = (parts[1], int(parts[2]))

    def receive_file(self):
        name, size = self.announced or ('unknown', 0)
        data, self.pending = self.pending[:size], self.pending[size:]
        self.sock.settimeout(10)
        while len(data) < size:
            chunk = self.sock.recv(size - len(data))
            if not chunk:
                break
            data += chunk
        if self.save:
            path = os.path.join(self.save, name)
            with open(path, 'wb') as f:
                f.write(data)
            print('  saved %d bytes in %s' % (len(data), path))
        else:
            print('  read %d bytes' % len(data))

    def send(self, command):
        print('>', command)
        self.sock.sendall(('>' + command).encode('ascii'))


def main():
    parser = argparse.ArgumentParser(description='Drives a capture slave.')
    parser.add_argument('--host', default='127.0.0.1')
    parser.add_argument('--port', type=int, default=8090)
    parser.add_argument('--save', metavar='DIR')
    parser.add_argument('commands', nargs='+', metavar='COMMAND')
    args = parser.parse_args()

    master = Master(args.host, args.port, args.save)
    master.read(1)
    for command in args.commands:
        if command.startswith('wait:'):
            time.sleep(float(command[5:]))
        else:
            master.send(command)
        master.read(1)
    master.sock.close()


if __name__ == '__main__':
    main()
