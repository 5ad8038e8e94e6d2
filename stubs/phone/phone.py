#!/usr/bin/env python3
"""Stand-in for a Siemens mobile phone (series 65) on a pseudo-terminal.

It exists so the program can be run and tested without a real phone. It opens a pty,
links it as COMn (default COM3) in the current working folder and answers like the
phone would: AT commands in AT mode (identity, SMS memory, address book, clock) and,
after AT^SQWE=3, OBEX folder browsing over the data folder's file tree until "+++".
Every answer is computed from the data folder; deletes are written back to it, so run
it on a copy of the sample data (stubs/phone/data), never on the sample itself.

    python3 stubs/phone/phone.py --data DIR [--port COM3] [--mute]

Data folder (all JSON in UTF-8):
  identity.json   {"manufacturer": "SIEMENS", "model": "S65", "imei": "<15 digits>"}
  sms.json        {"total": <memory size>, "messages": [{"index", "stat", "pdu"}]}; stat in AT
                  coding (0 unread, 1 read, 2 stored unsent, 3 stored sent); pdu in hex with
                  its SMSC field
  phonebook.json  {"total": <last index>, "entries": [{"index", "number", "name"}]}
  files/          the OBEX root (series 65 archive: files/Data/Sms Archive/Inbox|Sent|Draft)
"""
import argparse, datetime, json, os, re, select, signal, sys, time, tty

FOLDER_BROWSING = bytes.fromhex("F9EC7BC4953C11D2984E525400DC9E09")
OK, CONTINUE, BAD_REQUEST, NOT_FOUND, NOT_IMPLEMENTED = 0xA0, 0x90, 0xC0, 0xC4, 0xD1
CONNECT, DISCONNECT, PUT, GET, SETPATH, ABORT = 0x80, 0x81, 0x02, 0x03, 0x85, 0xFF
KNOWN = {0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x80, 0x81, 0x82, 0x83, 0x84,
         0x85, 0x86, 0x87, 0xFF}
MAX_PACKET = 1024


class Phone:
    def __init__(self, data, mute):
        self.data, self.mute = os.path.abspath(data), mute
        self.root = os.path.join(self.data, "files")
        self.obex, self.enter_obex, self.echo, self.buf = False, False, True, b""
        self.clock_offset = datetime.timedelta(0)
        self.reset_obex()

    def reset_obex(self):
        self.cwd, self.get_data, self.get_pos, self.put = [], None, 0, None
        self.mps = MAX_PACKET

    # ---- data folder -------------------------------------------------------------
    def load(self, name):
        with open(os.path.join(self.data, name), encoding="utf-8") as f:
            return json.load(f)

    def save(self, name, obj):
        path = os.path.join(self.data, name)
        items = []                          # one list item a line, as the sample is written
        for key, value in obj.items():
            if isinstance(value, list):
                value = "[\n  " + ",\n  ".join(json.dumps(x, ensure_ascii=False) for x in value) + "\n ]"
            else:
                value = json.dumps(value, ensure_ascii=False)
            items.append(" %s: %s" % (json.dumps(key), value))
        with open(path + ".tmp", "w", encoding="utf-8") as f:
            f.write("{\n" + ",\n".join(items) + "\n}\n")
        os.replace(path + ".tmp", path)

    # ---- input -------------------------------------------------------------------
    def feed(self, data):
        if self.mute:
            return b""
        self.buf += data
        out = b""
        while True:
            if self.obex:
                reply = self.obex_step()
            else:
                reply = self.at_step()
            if reply is None:
                return out
            out += reply

    # ---- AT mode -----------------------------------------------------------------
    def at_step(self):
        if self.buf.startswith(b"+++"):     # a stray escape while already in AT mode
            self.buf = self.buf[3:]
        m = re.search(rb"[\r\n]", self.buf)
        if not m:
            return None
        line, self.buf = self.buf[:m.start()], self.buf[m.end():]
        if not line.strip():
            return b""
        out = (line + b"\r\n") if self.echo else b""
        lines, final = self.at_command(line.decode("utf-8", "replace").strip())
        for l in lines + [final]:
            out += l.encode("utf-8") + b"\r\n"
        if self.enter_obex:                 # AT^SQWE=3: OBEX after the OK
            self.obex, self.enter_obex = True, False
            self.reset_obex()
        return out

    def at_command(self, cmd):
        m = re.fullmatch(r"(?i)AT([+^&]?[A-Z]*)(.*)", cmd)
        if not m:
            return [], "ERROR"
        name, arg = m.group(1).upper(), m.group(2).strip()
        if name == "" and arg == "":
            return [], "OK"
        if name == "E" and arg in ("", "0", "1"):
            self.echo = arg == "1"
            return [], "OK"
        if arg == "" and name in ("+CGMI", "+CGMM", "+CGSN"):
            key = {"+CGMI": "manufacturer", "+CGMM": "model", "+CGSN": "imei"}[name]
            return [str(self.load("identity.json")[key])], "OK"
        if name == "+CCLK":
            return self.at_clock(arg)
        if name == "+CPMS":
            sms = self.load("sms.json")
            used, total = len(sms["messages"]), sms["total"]
            if arg == "?":
                return ['+CPMS: "MT",%d,%d,"MT",%d,%d,"MT",%d,%d' % ((used, total) * 3)], "OK"
            if arg == "=?":
                return ['+CPMS: ("MT","SM","ME"),("MT","SM","ME"),("MT","SM","ME")'], "OK"
            if arg.startswith("="):
                return ["+CPMS: %d,%d,%d,%d,%d,%d" % ((used, total) * 3)], "OK"
        if name in ("^SMGL", "+CMGL", "^SMGR", "+CMGR"):
            return self.at_list(name, arg)
        if name == "+CMGD":
            return self.at_delete(arg)
        if name == "+CMGF" and arg in ("=0", "?", "=?"):
            return ({"=0": [], "?": ["+CMGF: 0"], "=?": ["+CMGF: (0)"]}[arg]), "OK"
        if name == "+CSCS" and arg.startswith("="):
            return [], "OK"
        if name == "+CPBR":
            return self.at_phonebook(arg)
        if name == "^SQWE" and arg in ("=0", "=1", "=2", "=3"):
            self.enter_obex = arg == "=3"
            return [], "OK"
        if name == "^SQWE" and arg == "?":
            return ["^SQWE: 0"], "OK"
        return [], "ERROR"

    def at_clock(self, arg):
        if arg == "?":
            now = datetime.datetime.now() + self.clock_offset
            return ['+CCLK: "%s"' % now.strftime("%y/%m/%d,%H:%M:%S")], "OK"
        m = re.fullmatch(r'="(\d\d/\d\d/\d\d,\d\d:\d\d:\d\d)(?:[+-]\d\d)?"', arg)
        if not m:
            return [], "ERROR"
        try:
            t = datetime.datetime.strptime(m.group(1), "%y/%m/%d,%H:%M:%S")
        except ValueError:
            return [], "ERROR"
        self.clock_offset = t - datetime.datetime.now()
        return [], "OK"

    def at_list(self, name, arg):
        m = re.fullmatch(r"(?:=(\d+))?", arg)
        if not m:
            return [], "ERROR"
        sms = self.load("sms.json")
        n = int(m.group(1) or 0)
        if name.endswith("GR"):             # read one message by index
            chosen = [x for x in sms["messages"] if x["index"] == n]
            if not chosen:
                return [], "+CMS ERROR: 321"
        elif n > 4:
            return [], "ERROR"
        else:
            chosen = [x for x in sms["messages"] if n == 4 or x["stat"] == n]
        lines, changed = [], False
        for msg in sorted(chosen, key=lambda x: x["index"]):
            pdu = bytes.fromhex(msg["pdu"])
            length = len(pdu) - (pdu[0] + 1)
            if name.endswith("GL"):
                lines.append("%s: %d,%d,,%d" % (name[:5], msg["index"], msg["stat"], length))
            else:
                lines.append("%s: %d,,%d" % (name[:5], msg["stat"], length))
            lines.append(pdu.hex().upper())
            if name[0] == "+" and msg["stat"] == 0:    # +CMGL/+CMGR mark unread as read
                msg["stat"], changed = 1, True
        if changed:
            self.save("sms.json", sms)
        return lines, "OK"

    def at_delete(self, arg):
        m = re.fullmatch(r"=(\d+)(?:,0)?", arg)
        if not m:
            return [], "ERROR"
        sms = self.load("sms.json")
        keep = [x for x in sms["messages"] if x["index"] != int(m.group(1))]
        if len(keep) == len(sms["messages"]):
            return [], "+CMS ERROR: 321"
        sms["messages"] = keep
        self.save("sms.json", sms)
        return [], "OK"

    def at_phonebook(self, arg):
        book = self.load("phonebook.json")
        if arg == "=?":
            return ["+CPBR: (1-%d),40,14" % book["total"]], "OK"
        m = re.fullmatch(r"=(\d+)(?:,(\d+))?", arg)
        if not m:
            return [], "ERROR"
        a = int(m.group(1))
        b = int(m.group(2) or a)
        if a < 1 or b > book["total"] or a > b:
            return [], "+CME ERROR: 21"
        lines = []
        for e in sorted(book["entries"], key=lambda x: x["index"]):
            if a <= e["index"] <= b:
                number = e["number"]
                kind = 145 if number.startswith("+") else 129
                lines.append('+CPBR: %d,"%s",%d,"%s"' % (e["index"], number.lstrip("+"), kind, e["name"]))
        return lines, "OK"

    # ---- OBEX mode ---------------------------------------------------------------
    def obex_step(self):
        buf = self.buf
        if not buf:
            return None
        if buf[:1] == b"+":                 # "+++" escape back to AT mode
            if b"+++".startswith(buf[:3]) and len(buf) < 3:
                return None
            if buf[:3] == b"+++":
                self.buf, self.obex = buf[3:], False
                self.reset_obex()
                return b""
        if buf[0] not in KNOWN:
            self.buf = b""
            return bytes([NOT_IMPLEMENTED, 0, 3])
        if len(buf) < 3:
            return None
        length = buf[1] << 8 | buf[2]
        if length < 3:
            self.buf = b""
            return bytes([BAD_REQUEST, 0, 3])
        if len(buf) < length:
            return None
        packet, self.buf = buf[:length], buf[length:]
        try:
            return self.obex_request(packet)
        except (IndexError, ValueError, OSError):
            self.get_data = self.put = None
            return self.reply(BAD_REQUEST)

    @staticmethod
    def headers(data):
        """Parse OBEX headers into a list of (id, value)."""
        out, i = [], 0
        while i < len(data):
            hid, kind = data[i], data[i] >> 6
            if kind in (0, 1):
                n = data[i + 1] << 8 | data[i + 2]
                raw = data[i + 3:i + max(n, 3)]
                if kind == 0:
                    raw = raw.decode("utf-16-be", "replace").rstrip("\0")
                out.append((hid, raw))
                i += max(n, 3)
            elif kind == 2:
                out.append((hid, data[i + 1]))
                i += 2
            else:
                out.append((hid, int.from_bytes(data[i + 1:i + 5], "big")))
                i += 5
        return out

    @staticmethod
    def reply(code, body=b""):
        return bytes([code]) + (len(body) + 3).to_bytes(2, "big") + body

    @staticmethod
    def header(hid, value):
        return bytes([hid]) + (len(value) + 3).to_bytes(2, "big") + value

    def folder(self, parts=None):
        return os.path.join(self.root, *(self.cwd if parts is None else parts))

    def obex_request(self, p):
        op = p[0]
        if op == CONNECT:
            client = p[5] << 8 | p[6] if len(p) >= 7 else MAX_PACKET
            self.reset_obex()
            self.mps = max(255, min(MAX_PACKET, client))
            body = bytes([0x10, 0x00]) + self.mps.to_bytes(2, "big")
            body += bytes([0xCB]) + (1).to_bytes(4, "big") + self.header(0x4A, FOLDER_BROWSING)
            return self.reply(OK, body)
        if op in (DISCONNECT, ABORT):
            self.get_data, self.put = None, None
            return self.reply(OK)
        if op == SETPATH:
            return self.setpath(p[3] if len(p) > 3 else 0, dict(self.headers(p[5:])))
        hdrs = self.headers(p[3:])
        if op & 0x7F == GET:
            return self.get(dict(hdrs))
        if op & 0x7F == PUT:
            return self.put_request(hdrs, op & 0x80)
        return self.reply(NOT_IMPLEMENTED)

    def setpath(self, flags, hdrs):
        if flags & 1:
            if not self.cwd:
                return self.reply(NOT_FOUND)
            self.cwd = self.cwd[:-1]
            return self.reply(OK)
        name = hdrs.get(0x01, "")
        parts = [x for x in re.split(r"[\\/]", name) if x]
        if not parts:
            self.cwd = []
            return self.reply(OK)
        target = list(self.cwd)
        for part in parts:
            found = self.find(target, part, True)
            if found is None:
                return self.reply(NOT_FOUND)
            target.append(found)
        self.cwd = target
        return self.reply(OK)

    def find(self, parts, name, want_dir):
        """The entry called name (exact, else case-insensitive) in folder parts, or None."""
        if name in (".", "..") or "/" in name or "\\" in name:
            return None
        try:
            names = sorted(os.listdir(self.folder(parts)))
        except OSError:
            return None
        for n in [x for x in names if x == name] + [x for x in names if x.lower() == name.lower()]:
            if os.path.isdir(os.path.join(self.folder(parts), n)) == want_dir:
                return n
        return None

    def get(self, hdrs):
        if 0x01 in hdrs or 0x42 in hdrs:
            kind = bytes(hdrs.get(0x42, b"")).rstrip(b"\0").decode("latin-1")
            if kind == "x-obex/folder-listing" and not hdrs.get(0x01):
                self.get_data = self.listing()
            else:
                found = self.find(self.cwd, hdrs.get(0x01, ""), False)
                if found is None:
                    self.get_data = None
                    return self.reply(NOT_FOUND)
                with open(os.path.join(self.folder(), found), "rb") as f:
                    self.get_data = f.read()
            self.get_pos = 0
            return self.send_chunk(bytes([0xC3]) + len(self.get_data).to_bytes(4, "big"))
        if self.get_data is None:
            return self.reply(BAD_REQUEST)
        if self.get_pos >= len(self.get_data):
            self.get_data = None
            return self.reply(OK, self.header(0x49, b""))
        return self.send_chunk(b"")

    def send_chunk(self, before):
        size = self.mps - 3 - len(before) - 3
        chunk = self.get_data[self.get_pos:self.get_pos + size]
        self.get_pos += len(chunk)
        if not before and self.get_pos >= len(self.get_data):   # the last bytes end the Get
            self.get_data = None
            return self.reply(OK, self.header(0x49, chunk))
        return self.reply(CONTINUE, before + self.header(0x48, chunk))

    def listing(self):
        def stamp(path):
            t = time.strftime("%Y%m%dT%H%M%S", time.localtime(os.stat(path).st_mtime))
            return 'modified="%s" created="%s" user-perm="RWD"' % (t, t)

        def attr(s):
            return s.replace("&", "&amp;").replace('"', "&quot;").replace("<", "&lt;").replace(">", "&gt;")
        here = self.folder()
        names = sorted(x for x in os.listdir(here) if not x.startswith("."))
        lines = ['<?xml version="1.0"?>', '<folder-listing version="1.0">']
        if self.cwd:
            lines.append("<parent-folder/>")
        for n in names:
            path = os.path.join(here, n)
            if os.path.isdir(path):
                lines.append('<folder name="%s" %s/>' % (attr(n), stamp(path)))
        for n in names:
            path = os.path.join(here, n)
            if os.path.isfile(path):
                lines.append('<file name="%s" size="%d" %s/>' % (attr(n), os.path.getsize(path), stamp(path)))
        lines.append("</folder-listing>")
        return ("\n".join(lines) + "\n").encode("utf-8")

    def put_request(self, hdrs, final):
        names = [v for h, v in hdrs if h == 0x01]
        if names:
            self.put = {"name": names[0], "data": None}
        if self.put is None:
            return self.reply(BAD_REQUEST)
        for h, v in hdrs:
            if h in (0x48, 0x49):
                self.put["data"] = (self.put["data"] or b"") + bytes(v)
        if not final:
            return self.reply(CONTINUE)
        put, self.put = self.put, None
        name = put["name"]
        if not name or name in (".", "..") or re.search(r"[\\/]", name):
            return self.reply(BAD_REQUEST)
        if put["data"] is None:              # a PUT without a body deletes the file
            found = self.find(self.cwd, name, False)
            if found is None:
                return self.reply(NOT_FOUND)
            os.remove(os.path.join(self.folder(), found))
            return self.reply(OK)
        with open(os.path.join(self.folder(), name), "wb") as f:
            f.write(put["data"])
        return self.reply(OK)


def main():
    ap = argparse.ArgumentParser(description="Stand-in for a Siemens phone on a pty.")
    ap.add_argument("--data", required=True, help="data folder (use a copy of the sample)")
    ap.add_argument("--port", default="COM3", help="name of the link made in the working folder")
    ap.add_argument("--mute", action="store_true", help="read everything, never answer")
    args = ap.parse_args()
    if not os.path.isfile(os.path.join(args.data, "identity.json")):
        sys.exit("no identity.json in " + args.data)
    phone = Phone(args.data, args.mute)

    master, slave = os.openpty()
    tty.setraw(slave)                       # no echo, no CR/LF translation
    slave_path = os.ttyname(slave)          # the slave stays open so the pty survives the client
    link = os.path.join(os.getcwd(), args.port)
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(slave_path, link)

    def stop(signum, frame):
        raise SystemExit(0)
    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)
    try:
        print("ready " + args.port, flush=True)
        while True:
            select.select([master], [], [])
            try:
                data = os.read(master, 4096)
            except OSError:
                time.sleep(0.05)
                continue
            out = phone.feed(data)
            while out:
                out = out[os.write(master, out):]
    finally:
        if os.path.islink(link) and os.readlink(link) == slave_path:
            os.remove(link)


if __name__ == "__main__":
    main()
