#!/usr/bin/env python3
# Stand-in for a game server run by the generic module (any server the module's data describes;
# none can be had here). It prints its arguments, "Ready", a player Alice joining and chatting and a
# TPS metric line, then reads commands on stdin: "kick <name>" makes that player leave, "say <text>"
# echoes, "crash" exits 3 at once, "stop" exits 0 and SIGTERM/SIGINT exit too. It also prints its
# GAME_* environment variables. With "--telnet <port> <password>" it also
# serves telnet on 127.0.0.1: the password line, then the same commands, with its output copied there.
import signal, socket, sys, threading, time

clients = []

def out(line):
    print(line, flush=True)
    for c in list(clients):
        try:
            c.sendall((line + "\r\n").encode())
        except OSError:
            clients.remove(c)

def command(line):
    line = line.strip()
    if line == "stop":
        out("Stopping server")
        sys.stdout.flush()
        threading.Timer(0.2, lambda: __import__("os")._exit(0)).start()
    elif line.startswith("kick "):
        out(f"{line[5:]} left")
    elif line == "crash":
        out("Crashing")
        __import__("os")._exit(3)
    elif line.startswith("say "):
        out(f"[Server] {line[4:]}")
    elif line:
        out(f"Unknown command: {line}")

def telnet(port, password):
    server = socket.create_server(("127.0.0.1", port))
    while True:
        conn, _ = server.accept()
        reader = conn.makefile("r")
        conn.sendall(b"Password:\r\n")
        if reader.readline().strip() != password:
            conn.close()
            continue
        clients.append(conn)
        out("Telnet client logged in")
        for line in reader:
            command(line)

def quit(signum, frame):
    out(f"Caught signal {signum}")
    sys.exit(0)

signal.signal(signal.SIGTERM, quit)
signal.signal(signal.SIGINT, quit)
out("Arguments: " + " ".join(sys.argv[1:]))
out("Environment: " + " ".join(f"{k}={v}" for k, v in sorted(__import__("os").environ.items()) if k.startswith("GAME_")))
if "--telnet" in sys.argv:
    i = sys.argv.index("--telnet")
    threading.Thread(target=telnet, args=(int(sys.argv[i + 1]), sys.argv[i + 2]), daemon=True).start()
time.sleep(0.5)
out("Ready")
out("Alice joined")
out("<Alice> hello there")
out("TPS 19.5")
for line in sys.stdin:
    command(line)
