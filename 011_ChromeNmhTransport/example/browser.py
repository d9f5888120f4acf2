#!/usr/bin/env python3
"""Does the browser's part for ChromeNmhTransport, as an example: starts the host as a browser would,
writes native-messaging frames (4-byte little-endian length, UTF-8 JSON) to its standard input and
prints the frames it writes back.

  python3 011_ChromeNmhTransport/example/browser.py [out-folder] [ws-url]

Tab 1 connects to the launcher (ws://127.0.0.1:8181), gets the MachineNameGetter plug-in and calls
getMachineName; tab 2 connects alongside and disconnects; tab 3 connects to a port where nothing
listens. Closing standard input then ends the host.
"""
import json, os, struct, subprocess, sys, threading, time

out = sys.argv[1] if len(sys.argv) > 1 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "..", "out")
url = sys.argv[2] if len(sys.argv) > 2 else "ws://127.0.0.1:8181"
host = subprocess.Popen(["mono", "ChromeNmhTransport.exe"], cwd=out, stdin=subprocess.PIPE, stdout=subprocess.PIPE,
                        env=dict(os.environ, MONO_IOMAP="all"))
answers = []

def read():
    while True:
        head = host.stdout.read(4)
        if len(head) < 4:
            return
        answer = json.loads(host.stdout.read(struct.unpack("<I", head)[0]).decode("utf-8"))
        print("<-", json.dumps(answer, ensure_ascii=False), flush=True)
        answers.append(answer)

def send(tab_id, cmd, data=""):
    message = json.dumps({"tab_id": tab_id, "id": 1, "cmd": cmd, "data": data})
    print("->", message, flush=True)
    body = message.encode("utf-8")
    host.stdin.write(struct.pack("<I", len(body)) + body)
    host.stdin.flush()

def wait(tab_id, cmd, after=0):
    for _ in range(300):
        for answer in answers[after:]:
            if answer["tab_id"] == tab_id and answer["cmd"] in (cmd, "error"):
                return answer
        time.sleep(0.1)
    sys.exit("no %s for tab %d" % (cmd, tab_id))

def call(tab_id, object_id, method, *params):
    after = len(answers)
    send(tab_id, "message", json.dumps({"method": method, "type": "call", "queryID": method, "objectID": object_id,
                                        "Params": list(params)}))
    return json.loads(wait(tab_id, "message", after)["data"])["answer"]

threading.Thread(target=read, daemon=True).start()
send(1, "connect", url)
send(2, "connect", url)
wait(1, "connect")
wait(2, "connect")
plugin = call(1, "", "getPlugin", "MachineNameGetter", "1.0.0.0", {})
print("machine name:", call(1, plugin["objectID"], "getMachineName"))
send(2, "disconnect")
wait(2, "disconnect")
send(3, "connect", "ws://127.0.0.1:1")
wait(3, "error")
host.stdin.close()
print("host exited with", host.wait(30))
