#!/usr/bin/env python3
# Stand-in for a WiFi logger and a WiFi group, which can't be had here. It plays one logger and
# one group on this machine, each on its own address: over UDP it answers the who's-there and
# group broadcasts and the logger's connect request with the messages written at the top of
# src/DHGUDPClient.cs (read from that file); over TCP it accepts connections and sends each
# length-prefixed message (4-byte little-endian length) back as it came.
# Prints "ready" once listening. Standard input: the line "close" closes the open TCP
# connections; end of input exits.
import argparse, os, re, select, socket, struct, sys, threading

p = argparse.ArgumentParser()
p.add_argument("--logger", default="127.0.0.2", help="the logger's address")
p.add_argument("--group", default="127.0.0.3", help="the group's address")
p.add_argument("--name", default="WiFi Logger")
p.add_argument("--protocol", default="gp")
p.add_argument("--group-name", default="WiFi Group")
p.add_argument("--tcp-port", type=int, default=5000, help="TCP port of the logger and of the group")
p.add_argument("--source", default=os.path.join(os.path.dirname(os.path.abspath(__file__)),
                                                "..", "..", "src", "DHGUDPClient.cs"))
a = p.parse_args()

src = open(a.source).read()
msg = dict(re.findall(r'const string (\w+) = "([^"]*)";', src))
port = int(re.search(r"const int LOGGER_PORT = (\d+);", src).group(1))
conns = {a.logger: [], a.group: []}  # open TCP connections of each address
lock = threading.Lock()


def status(addr):
    return "Connected" if conns[addr] else "OnDemand"


def udp(addr, udp_port):
    s = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    s.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    s.bind((addr, udp_port))
    return s


# Broadcasts reach only a socket on the any-address; replies leave from each device's own address
bcast, logger, group = udp("", port), udp(a.logger, port), udp(a.group, 0)


def answer_udp():
    while True:
        for s in select.select([bcast, logger], [], [])[0]:
            data, peer = s.recvfrom(1500)
            text = data.decode("ascii", "replace")
            if text == msg["WHOS_THERE"]:
                logger.sendto(msg["LOGGER_REPLY"].format(a.name, a.protocol, port).encode(), peer)
            elif text == msg["GROUP_REQUEST"]:
                group.sendto(msg["GROUP_REPLY"].format(a.group_name, a.tcp_port, status(a.group)).encode(), peer)
            elif text == msg["CONNECT_REQUEST"] and s is logger:
                logger.sendto(msg["CONNECT_REPLY"].format(a.tcp_port, status(a.logger)).encode(), peer)


def echo(c, addr):
    f = c.makefile("rb")
    try:
        while True:
            head = f.read(4)
            if len(head) < 4:
                break
            body = f.read(struct.unpack("<i", head)[0])
            if len(body) < struct.unpack("<i", head)[0]:
                break
            c.sendall(head + body)
    except OSError:
        pass
    with lock:
        conns[addr].remove(c)
    f.close()
    c.close()


def accept(listener, addr):
    while True:
        c, _ = listener.accept()
        with lock:
            conns[addr].append(c)
        threading.Thread(target=echo, args=(c, addr), daemon=True).start()


for addr in (a.logger, a.group):
    threading.Thread(target=accept, args=(socket.create_server((addr, a.tcp_port)), addr), daemon=True).start()
threading.Thread(target=answer_udp, daemon=True).start()
print("ready", flush=True)
for line in sys.stdin:
    if line.strip() == "close":
        with lock:
            for c in conns[a.logger] + conns[a.group]:
                try:
                    c.shutdown(socket.SHUT_RDWR)
                except OSError:
                    pass
