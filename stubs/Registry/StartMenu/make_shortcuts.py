#!/usr/bin/env python3
# STAND-IN start menu: writes the two shortcuts of the stand-in start menu (RegistrySetup points
# HKLM "Common Programs" and HKCU "Programs" at the folders beside this file). Written from the
# Shell Link Binary File Format (MS-SHLLINK); run it again only to change them.
import os, struct

CLSID = bytes.fromhex('0114020000000000c000000000000046')  # 00021401-0000-0000-C000-000000000046
HAS_IDLIST, HAS_LINKINFO, HAS_NAME, HAS_RELPATH, IS_UNICODE = 0x1, 0x2, 0x4, 0x8, 0x80

def header(flags):
    # HeaderSize, LinkCLSID, LinkFlags, FileAttributes (NORMAL), 3 FILETIMEs, FileSize, IconIndex,
    # ShowCommand (SW_SHOWNORMAL), HotKey, 3 reserved
    return struct.pack('<I16sII8s8s8sIiIHHII', 0x4C, CLSID, flags, 0x80, bytes(8), bytes(8), bytes(8),
                       0, 0, 1, 0, 0, 0, 0)

def string_data(text, unicode):
    data = text.encode('utf-16-le') if unicode else text.encode('ascii')
    return struct.pack('<H', len(text)) + data

def local_path_link(target, name):
    # LinkTargetIDList with no items (only the TerminalID), then LinkInfo with a VolumeID
    # (DRIVE_FIXED, empty label), LocalBasePath and an empty CommonPathSuffix, then NAME_STRING.
    idlist = struct.pack('<HH', 2, 0)
    volume = struct.pack('<IIII', 17, 3, 0, 16) + b'\0'
    base = target.encode('ascii') + b'\0'
    size = 0x1C + len(volume) + len(base) + 1
    info = struct.pack('<IIIIIII', size, 0x1C, 1, 0x1C, 0x1C + len(volume), 0, 0x1C + len(volume) + len(base))
    info += volume + base + b'\0'
    return header(HAS_IDLIST | HAS_LINKINFO | HAS_NAME) + idlist + info + string_data(name, False)

def relative_path_link(relative, name):
    # No LinkInfo: the target is RELATIVE_PATH from the shortcut's folder (Unicode strings).
    return header(HAS_NAME | HAS_RELPATH | IS_UNICODE) + string_data(name, True) + string_data(relative, True)

here = os.path.dirname(os.path.abspath(__file__))
links = {
    os.path.join('Common Programs', 'True.lnk'): local_path_link('/bin/true', 'Does nothing, successfully'),
    os.path.join('Programs', 'Hello.lnk'): relative_path_link('..\\hello.sh', 'Says hello'),
}
for path, data in links.items():
    with open(os.path.join(here, path), 'wb') as f:
        f.write(data)
