#!/usr/bin/env python3
"""Writes a minimal HFS+ volume (Debian has no mkfs.hfsplus).

usage: make-hfsplus.py OUT.img LIVE_FILE [DELETED_FILE ...]

Layout (4096-byte allocation blocks, 64 blocks = 256 KiB):
  block 0      boot blocks + volume header at byte 1024 (alternate header at end - 1024)
  block 1      allocation file (bitmap, one bit per block, MSB first)
  block 2      extents overflow B-tree (header node only, empty tree)
  blocks 3-6   catalog B-tree, 4096-byte nodes:
                 node 0 header, node 1 the only live leaf (root folder, its thread,
                 LIVE_FILE and its thread), node 2 a freed leaf (clear in the node map)
                 that still holds the records of the deleted files, node 3 empty
  block 7      LIVE_FILE data
  blocks 8..   each DELETED_FILE in turn, contiguous; these blocks are free in the bitmap
  block 63     holds the alternate volume header
Catalog IDs: root folder 2, LIVE_FILE 16, DELETED_FILEs 17, 18, ...
"""
import os
import struct
import sys

BLOCK = 4096
TOTAL_BLOCKS = 64
NODE = 4096
HFS_DATE = 3786825600  # 2024-01-01 00:00:00 UTC, seconds since 1904
VOLUME_NAME = "HFSTEST"


def uni(name):
    return struct.pack(">H", len(name)) + name.encode("utf-16-be")


def key(parent_id, name):
    body = struct.pack(">I", parent_id) + uni(name)
    return struct.pack(">H", len(body)) + body


def fork(size, start, count):
    ext = struct.pack(">II", start, count) + bytes(56)
    return struct.pack(">QII", size, 0, count) + ext


def dates():
    return struct.pack(">5I", HFS_DATE, HFS_DATE, HFS_DATE, HFS_DATE, 0)


def folder_record(folder_id, valence):
    perms = struct.pack(">IIBBH", 0, 0, 0, 0, 0o040755) + bytes(4)
    return struct.pack(">HHII", 1, 0, valence, folder_id) + dates() + perms + bytes(32) + bytes(8)


def file_record(file_id, size, start, count):
    perms = struct.pack(">IIBBH", 0, 0, 0, 0, 0o100644) + bytes(4)
    # flags 0x0002: kHFSThreadExistsMask
    rec = struct.pack(">HHII", 2, 0x0002, 0, file_id) + dates() + perms + bytes(32) + bytes(8)
    return rec + fork(size, start, count) + fork(0, 0, 0)


def thread_record(kind, parent_id, name):
    return struct.pack(">HHI", kind, 0, parent_id) + uni(name)


def node(kind, height, records, flink=0):
    buf = bytearray(NODE)
    struct.pack_into(">IIbBHH", buf, 0, flink, 0, kind, height, len(records), 0)
    offsets = []
    pos = 14
    for r in records:
        offsets.append(pos)
        buf[pos:pos + len(r)] = r
        pos += len(r)
    offsets.append(pos)  # free space
    for i, off in enumerate(offsets):
        struct.pack_into(">H", buf, NODE - 2 * (i + 1), off)
    return bytes(buf)


def header_node(depth, root, leaf_records, first_leaf, last_leaf, max_key, total, free, attrs, compare, used_nodes):
    hdr = struct.pack(">HIIIIHHIIHIBBI", depth, root, leaf_records, first_leaf, last_leaf, NODE,
                      max_key, total, free, 0, NODE, 0, compare, attrs) + bytes(64)
    user = bytes(128)
    map_len = NODE - 14 - len(hdr) - len(user) - 8
    node_map = bytearray(map_len)
    for n in used_nodes:
        node_map[n // 8] |= 0x80 >> (n % 8)
    return node(1, 0, [hdr, user, bytes(node_map)])


def main():
    out, live, deleted = sys.argv[1], sys.argv[2], sys.argv[3:]
    image = bytearray(BLOCK * TOTAL_BLOCKS)
    used = {0, 1, 2, 3, 4, 5, 6, 7, TOTAL_BLOCKS - 1}

    def put_file(path, start):
        data = open(path, "rb").read()
        count = (len(data) + BLOCK - 1) // BLOCK
        image[start * BLOCK:start * BLOCK + len(data)] = data
        return os.path.basename(path), len(data), start, count

    live_name, live_size, live_start, live_count = put_file(live, 7)
    next_block = 8
    dead = []
    for path in deleted:
        name, size, start, count = put_file(path, next_block)
        next_block += count
        dead.append((name, size, start, count))

    # Live leaf: records sorted by (parent ID, name).
    live_records = [
        key(1, VOLUME_NAME) + folder_record(2, 1),
        key(2, "") + thread_record(3, 1, VOLUME_NAME),
        key(2, live_name) + file_record(16, live_size, live_start, live_count),
        key(16, "") + thread_record(4, 2, live_name),
    ]
    # Freed leaf left behind by the deletion: the old records of the deleted files.
    dead_files = sorted((name, 17 + i, size, start, count) for i, (name, size, start, count) in enumerate(dead))
    stale = [key(2, name) + file_record(fid, size, start, count) for name, fid, size, start, count in dead_files]
    stale += [key(fid, "") + thread_record(4, 2, name) for name, fid, size, start, count in sorted(dead_files, key=lambda d: d[1])]

    catalog = header_node(1, 1, len(live_records), 1, 1, 516, 4, 2, 6, 0xCF, [0, 1])
    catalog += node(-1, 1, live_records) + node(-1, 1, stale) + bytes(NODE)
    image[3 * BLOCK:7 * BLOCK] = catalog
    image[2 * BLOCK:3 * BLOCK] = header_node(0, 0, 0, 0, 0, 10, 1, 0, 2, 0, [0])

    bitmap = bytearray(BLOCK)
    for b in used:
        bitmap[b // 8] |= 0x80 >> (b % 8)
    image[1 * BLOCK:2 * BLOCK] = bitmap

    vh = bytearray(512)
    struct.pack_into(">2sHI4sI", vh, 0, b"H+", 4, 0x00000100, b"10.0", 0)
    struct.pack_into(">4I", vh, 16, HFS_DATE, HFS_DATE, 0, HFS_DATE)
    struct.pack_into(">II", vh, 32, 1, 0)  # files, folders (root not counted)
    struct.pack_into(">IIIIIIII", vh, 40, BLOCK, TOTAL_BLOCKS, TOTAL_BLOCKS - len(used), next_block,
                     BLOCK, BLOCK, 17 + len(dead), 1)
    vh[112:192] = fork(BLOCK, 1, 1)
    vh[192:272] = fork(BLOCK, 2, 1)
    vh[272:352] = fork(4 * NODE, 3, 4)
    image[1024:1536] = vh
    image[len(image) - 1024:len(image) - 512] = vh

    with open(out, "wb") as f:
        f.write(image)


if __name__ == "__main__":
    main()
