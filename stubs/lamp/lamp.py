#!/usr/bin/env python3
"""lamp: stand-in for the lamp (a device), a controller board and 0..n driver boards behind one USB serial port.

It opens a pseudo-terminal, links it as /dev/ttyUSB<n> (so Mono's SerialPort.GetPortNames lists it) and answers as
the lamp described by an ini file (see the *.ini beside this file). It keeps the lamp's state for real and writes it,
after every change and at the end, to the state file (ini: [lamp], [controller], [driver1]..[driverN]).

    python3 lamp.py DESCRIPTION.ini [--port N] [--state FILE] [--mode AP|BT] [--stop-after BLOCKS]
                        [--calibration-delay N[,N...]]

--stop-after: the lamp answers that many firmware blocks, then answers nothing more (the failure path).
--calibration-delay: per driver, how many calibration reads after a CAL asks for a new mode still answer the old one
(a driver slow to switch; 9 or more: one that does not switch within the program's tries). A missing value is 0.

Wire contract (src/cls_universal.cs speaks it):
- Commands are ASCII lines "NAME arg..." ended by CR LF; the reply is one line ended by CR LF. "NAK" refuses.
- The port talks to the controller, or after DRIVER to the driver bus. ID 0 is the board the port talks to (on the
  bus: driver 1), IDs 1..n are the drivers (from the controller line the controller passes the command on).
- A board in its bootloader (mode BT) answers only MODE, BTVER and the firmware transfer.
  MODE                      -> AP | BT            mode of the board the port talks to (on the bus: BT if any is)
  MODEL <ID>                -> application model name
  BTVER                     -> bootloader model name
  VER <ID> / SN <ID>        -> firmware version (V<major>.<minor>[.<patch>]) / serial number
  QTY                       -> number of drivers
  BOOTME <ID> <board>       -> OK; board 1: the controller, board 0: driver ID (0: every driver) enters its bootloader
  DRIVER                    -> OK; the controller passes the line to the drivers
  REBOOT                    -> OK; every board back to its application, calibration mode 1, line back to the controller
  CAL <ID> <mode> / CALGET <ID>          -> OK / the driver's calibration mode (3 = write, 1 = normal)
  WEE <ID> <row> <128 bytes hex>         -> OK,<row>; a row of the full table (rows 0-507)
  WKP <ID> <channel> <value> <32 bytes hex> -> OK; a KP row
  WLUX <ID> <row> <12 bytes hex>         -> OK; a LUX row (16 rows)
      (the EEPROM writes need calibration mode 3)
  CRC <ID> <region> <mode>  -> decimal CRC-16 of what the driver stores: region 1 = rows 0-3, 2 = rows 4-7,
                               3 = rows 8-507 (128 data bytes a row; a row never written reads 0xFF), 5 = the LUX table
  EESAVE <ID> <version> <day> / EEREAD <ID> -> OK / "<version>_<day>"
- Firmware transfer is YMODEM with CRC-16 (XMODEM polynomial 0x1021, start 0), answered by one byte, ACK (0x06) or
  NAK (0x15): SOH 00 FF + 128 bytes (file name NUL size NUL) + CRC, STX <seq> <~seq> + 1024 bytes + CRC (seq from 1),
  EOT, and the empty SOH block 0 that ends it. The boards in their bootloader on the line receive it; after the end
  block the image (cut to its size) becomes their firmware if it carries the board's keyword followed by its version
  (ASCII, ended by NUL), and they return to their application with that version; otherwise the end block gets NAK.
"""
import argparse
import configparser
import os
import re
import select
import signal
import sys
import tty

SOH, STX, EOT, ACK, NAK = 0x01, 0x02, 0x04, 0x06, 0x15


def _crc_table():
    table = []
    for i in range(256):
        crc = i << 8
        for _ in range(8):
            crc = ((crc << 1) ^ 0x1021) if crc & 0x8000 else crc << 1
        table.append(crc & 0xFFFF)
    return table


CRC_TABLE = _crc_table()


def crc16(data):
    crc = 0
    for b in data:
        crc = ((crc << 8) & 0xFFFF) ^ CRC_TABLE[(crc >> 8) ^ b]
    return crc


class Board:
    def __init__(self, section, mode, sn):
        self.model_ap = section.get('model_ap', '')
        self.model_bt = section.get('model_bt', '')
        self.keyword = section.get('keyword', '')
        self.version = section.get('version', '')
        self.sn = sn
        self.mode = mode
        self.image_size = 0
        self.image_crc = 0
        self.calibration = 1
        self.target = 1
        self.wait = 0
        self.delay = 0
        self.eeprom_version = section.get('eeprom_version', '')
        self.rows = {}
        self.kp = {}
        self.lux = {}

    def region(self, region):
        if region == 5:
            return b''.join(self.lux.get(r, b'\xff' * 12) for r in range(16))
        first, last = {1: (0, 4), 2: (4, 8), 3: (8, 508)}[region]
        return b''.join(self.rows.get(r, b'\xff' * 128) for r in range(first, last))

    def state(self):
        s = {'mode': self.mode, 'model': self.model_ap, 'version': self.version, 'sn': self.sn,
             'image_size': self.image_size, 'image_crc': self.image_crc}
        if self.eeprom_version or self.rows or self.kp or self.lux:
            s.update({'calibration': self.calibration, 'eeprom_version': self.eeprom_version,
                      'eeprom_rows': len(self.rows), 'kp_rows': len(self.kp), 'lux_rows': len(self.lux),
                      'crc1': crc16(self.region(1)), 'crc2': crc16(self.region(2)),
                      'crc3': crc16(self.region(3)), 'crc5': crc16(self.region(5))})
        return s


class Lamp:
    def __init__(self, desc, mode, stop_after, state_file, delays=()):
        self.controller = Board(desc['controller'], mode, desc['controller'].get('sn', ''))
        qty = desc['lamp'].getint('driver_qty', 0)
        sns = [s.strip() for s in desc['driver'].get('sn', '').split(',')] if qty else []
        self.drivers = [Board(desc['driver'], 'AP', sns[i]) for i in range(qty)]
        for d, delay in zip(self.drivers, delays):
            d.delay = delay
        self.line = 'controller'
        self.stop_after = stop_after
        self.blocks = 0
        self.silent = False
        self.transfer = None
        self.state_file = state_file
        self.rows_only = False
        self.save()

    def save(self):
        if not self.state_file:
            return
        cp = configparser.ConfigParser()
        cp['lamp'] = {'line': self.line, 'silent': int(self.silent), 'blocks': self.blocks,
                      'driver_qty': len(self.drivers)}
        cp['controller'] = self.controller.state()
        for i, d in enumerate(self.drivers):
            cp['driver%d' % (i + 1)] = d.state()
        tmp = self.state_file + '.tmp'
        with open(tmp, 'w') as f:
            cp.write(f)
        os.replace(tmp, self.state_file)

    def board(self, ident):
        """The board an ID names from the current line, or None."""
        if self.line == 'controller':
            if ident == 0:
                return self.controller
            if self.controller.mode != 'AP':
                return None
        elif ident == 0:
            ident = 1
        return self.drivers[ident - 1] if 1 <= ident <= len(self.drivers) else None

    def receivers(self):
        if self.line == 'controller':
            return [self.controller] if self.controller.mode == 'BT' else []
        return [d for d in self.drivers if d.mode == 'BT']

    # --- YMODEM ---
    def frame(self, kind, block):
        receivers = self.receivers()
        if not receivers:
            return NAK
        if kind == EOT:
            if self.transfer is None:
                return NAK
            self.transfer['eot'] = True
            return ACK
        seq, nseq, data, crc = block[0], block[1], block[2:-2], (block[-2] << 8) | block[-1]
        if seq ^ nseq != 0xFF or crc16(data) != crc:
            return NAK
        if kind == SOH:
            if seq != 0:
                return NAK
            if data.strip(b'\0') == b'':
                return self.finish(receivers)
            name, _, rest = data.partition(b'\0')
            size = int(rest.split(b'\0')[0].split(b' ')[0] or 0)
            self.transfer = {'name': name.decode('ascii', 'replace'), 'size': size, 'data': bytearray(),
                             'next': 1, 'eot': False}
            return ACK
        if self.transfer is None or seq != self.transfer['next'] & 0xFF:
            return NAK
        self.transfer['data'] += data
        self.transfer['next'] += 1
        self.blocks += 1
        return ACK

    def finish(self, receivers):
        transfer, self.transfer = self.transfer, None
        if transfer is None or not transfer['eot']:
            return NAK
        image = bytes(transfer['data'][:transfer['size']])
        keyword = receivers[0].keyword.encode('ascii')
        found = re.search(re.escape(keyword) + rb'(V\d+\.\d+(?:\.\d+)?)\0', image) if keyword else None
        if found is None:
            return NAK
        for board in receivers:
            board.version = found.group(1).decode('ascii')
            board.image_size = len(image)
            board.image_crc = crc16(image)
            board.mode = 'AP'
        return ACK

    # --- commands ---
    def command(self, line):
        words = line.split()
        if not words:
            return None
        name, args = words[0].upper(), words[1:]
        try:
            reply = self.dispatch(name, [a for a in args])
        except (ValueError, IndexError):
            reply = None
        return 'NAK' if reply is None else reply

    def dispatch(self, name, args):
        on_controller = self.line == 'controller'
        if name == 'MODE':
            if on_controller:
                return self.controller.mode
            return 'BT' if any(d.mode == 'BT' for d in self.drivers) else 'AP'
        if name == 'BTVER':
            receivers = self.receivers()
            return receivers[0].model_bt if receivers else None
        if name == 'REBOOT':
            for b in [self.controller] + self.drivers:
                b.mode = 'AP'
                b.calibration = b.target = 1
            self.line = 'controller'
            self.transfer = None
            return 'OK'
        if name == 'BOOTME':
            ident, board = int(args[0]), int(args[1])
            if board == 1 and on_controller and self.controller.mode == 'AP':
                self.controller.mode = 'BT'
                return 'OK'
            if board == 0 and not on_controller:
                targets = self.drivers if ident == 0 else [self.board(ident)]
                if targets and all(t is not None and t.mode == 'AP' for t in targets):
                    for t in targets:
                        t.mode = 'BT'
                    return 'OK'
            return None
        if name == 'DRIVER':
            if on_controller and self.controller.mode == 'AP' and self.drivers:
                self.line = 'drivers'
                return 'OK'
            return None
        if name == 'QTY':
            return str(len(self.drivers)) if on_controller and self.controller.mode == 'AP' else None

        b = self.board(int(args[0]))
        if b is None or b.mode != 'AP':
            return None
        if name == 'MODEL':
            return b.model_ap
        if name == 'VER':
            return b.version
        if name == 'SN':
            return b.sn
        if b is self.controller:
            return None
        if name == 'CAL':
            if int(args[1]) != b.target:
                b.target, b.wait = int(args[1]), b.delay
            if not b.wait:
                b.calibration = b.target
            return 'OK'
        if name == 'CALGET':
            if b.wait:
                b.wait -= 1
            else:
                b.calibration = b.target
            return str(b.calibration)
        if name == 'EESAVE':
            b.eeprom_version = args[1] + '_' + args[2]
            return 'OK'
        if name == 'EEREAD':
            return b.eeprom_version
        if name == 'CRC':
            return str(crc16(b.region(int(args[1]))))
        if name in ('WEE', 'WKP', 'WLUX'):
            self.rows_only = True
            if b.calibration != 3:
                return None
            data = bytes.fromhex(args[-1])
            if name == 'WEE' and len(data) == 128 and 0 <= int(args[1]) < 508:
                b.rows[int(args[1])] = data
                return 'OK,%s' % args[1]
            if name == 'WKP' and len(data) == 32:
                b.kp[int(args[1])] = (int(args[2]), data)
                return 'OK'
            if name == 'WLUX' and len(data) == 12 and 0 <= int(args[1]) < 16:
                b.lux[int(args[1])] = data
                return 'OK'
        return None

    def feed(self, buf):
        """Consumes whole frames and lines from buf; returns (the bytes left, the reply)."""
        out = bytearray()
        while buf:
            kind = buf[0]
            if kind in (SOH, STX):
                size = 3 + (128 if kind == SOH else 1024) + 2
                if len(buf) < size:
                    break
                block, buf = buf[1:size], buf[size:]
                reply = self.frame(kind, block)
            elif kind == EOT:
                buf = buf[1:]
                reply = self.frame(EOT, None)
            else:
                end = buf.find(b'\n')
                if end < 0:
                    break
                line, buf = buf[:end], buf[end + 1:]
                text = self.command(line.decode('ascii', 'replace').strip())
                reply = None if text is None else (text + '\r\n').encode('ascii')
            if reply is None or self.silent:
                continue
            out += bytes([reply]) if isinstance(reply, int) else reply
            if self.stop_after is not None and self.blocks >= self.stop_after:
                self.silent = True
        return buf, bytes(out)


def main():
    parser = argparse.ArgumentParser(description='lamp emulator')
    parser.add_argument('description')
    parser.add_argument('--port', type=int, default=0)
    parser.add_argument('--state', default='')
    parser.add_argument('--mode', default='')
    parser.add_argument('--stop-after', type=int, default=None)
    parser.add_argument('--calibration-delay', default='')
    args = parser.parse_args()

    desc = configparser.ConfigParser()
    desc.read(args.description)
    for section in ('lamp', 'controller', 'driver'):
        if section not in desc:
            desc[section] = {}
    lamp = Lamp(desc, args.mode or desc['lamp'].get('mode', 'AP'), args.stop_after, args.state,
                [int(n) for n in args.calibration_delay.split(',') if n])

    master, slave = os.openpty()
    tty.setraw(slave)
    link = '/dev/ttyUSB%d' % args.port
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)

    def stop(*_):
        if os.path.islink(link) and os.readlink(link) == os.ttyname(slave):
            os.remove(link)
        lamp.save()
        sys.exit(0)

    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)
    print('lamp on %s (%s)' % (link, os.ttyname(slave)), flush=True)

    # The state is written before the reply goes out; after EEPROM row writes only once the line is quiet.
    buf = b''
    unsaved = False
    while True:
        if not select.select([master], [], [], 0.2)[0]:
            if unsaved:
                lamp.save()
                unsaved = False
            continue
        try:
            data = os.read(master, 65536)
        except OSError:
            continue
        lamp.rows_only = False
        buf, reply = lamp.feed(buf + data)
        unsaved = lamp.rows_only
        if not unsaved:
            lamp.save()
        if reply:
            os.write(master, reply)


if __name__ == '__main__':
    main()
