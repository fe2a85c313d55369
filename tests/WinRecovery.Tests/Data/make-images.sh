#!/usr/bin/env bash
# Builds the test disk images of this folder (run as root from anywhere; writes *.img.gz here).
# Needs: dosfstools mtools exfatprogs exfat-fuse ntfs-3g e2fsprogs python3; NTFS and exFAT are
# written through FUSE mounts (exFAT over a loop device), FAT through mtools, ext4 through debugfs,
# HFS+ through make-hfsplus.py. Deletion is each tool's own delete (rm, mdel, debugfs rm).
#
# Files (the same in every image; FAT keeps no long name for big.bin and zeros.txt, so their
# deleted 8.3 names read "_IG.BIN" and "_EROS.TXT"; ext keeps no names: the engine calls them
# ext_file_<inode>.bin):
#   live.txt        24 bytes, live:    "live file on the volume\n"
#   lost-notes.txt  73 bytes, deleted: "WinRecovery test notes\nline two of the deleted file\nline three, the last\n"
#   big.bin      10000 bytes, deleted: byte i = i % 251, one contiguous run over several clusters
#   zeros.txt     4096 bytes, deleted: all 0x00 (fat16.img only)
#
# Image         size     cluster  lost-notes.txt                      big.bin
#   ntfs.img     2 MiB    512     MFT record 65, resident (0x14578)   MFT record 66, byte 0x140E00
#   fat12.img    1 MiB    512     cluster 3, byte 0x5C00              cluster 4, byte 0x5E00
#   fat16.img    4 MiB    512     cluster 3, byte 0xC400              cluster 4, byte 0xC600 (zeros.txt: cluster 24, 0xEE00)
#   fat32.img   33 MiB    512     cluster 4, byte 0x86400             cluster 5, byte 0x86600
#   exfat.img    1 MiB    512     cluster 17, byte 0x6E00             cluster 18, byte 0x7000 (NoFatChain)
#   ext4.img     1 MiB    1024    inode 13, block 27 (0x6C00)         inode 14, blocks 28-37 (0x7000)
#   hfsplus.img 256 KiB   4096    catalog ID 18, block 11 (0xB000)    catalog ID 17, blocks 8-10 (0x8000)
# live.txt is MFT record 64 on NTFS, inode 12 on ext4, catalog ID 16 (block 7) on HFS+.
# The check at the end prints where the deleted contents landed.
set -euo pipefail

here="$(cd "$(dirname "$0")" && pwd)"
work="$(mktemp -d)"
mnt="$work/mnt"
mkdir -p "$mnt"
trap 'umount "$mnt" 2>/dev/null || true; rm -rf "$work"' EXIT
cd "$work"
export TZ=UTC MTOOLS_SKIP_CHECK=1 E2FSPROGS_FAKE_TIME=1704067200

printf 'live file on the volume\n' > live.txt
printf 'WinRecovery test notes\nline two of the deleted file\nline three, the last\n' > lost-notes.txt
python3 -c "import sys; sys.stdout.buffer.write(bytes(i % 251 for i in range(10000)))" > big.bin
head -c 4096 /dev/zero > zeros.txt
touch -d '2024-01-02 03:04:05' live.txt lost-notes.txt big.bin zeros.txt

# NTFS: mkntfs, then ntfs-3g (FUSE) writes and deletes.
truncate -s 2M ntfs.img
mkfs.ntfs -F -q -s 512 -c 512 ntfs.img >/dev/null 2>&1
ntfs-3g ntfs.img "$mnt"
cp --preserve=timestamps live.txt lost-notes.txt big.bin "$mnt/"
sync
rm "$mnt/lost-notes.txt" "$mnt/big.bin"
umount "$mnt"

# FAT12/16/32: mkfs.fat with 512-byte clusters (cluster counts below 4085, below 65525, above),
# mtools writes and deletes.
for spec in 12:1M 16:4M 32:33M; do
    bits="${spec%%:*}"
    img="fat$bits.img"
    truncate -s "${spec##*:}" "$img"
    mkfs.fat --invariant -i 12345678 -F "$bits" -s 1 -S 512 "$img" >/dev/null
    mcopy -m -i "$img" live.txt lost-notes.txt big.bin ::/
    if [ "$bits" = 16 ]; then mcopy -m -i "$img" zeros.txt ::/; fi
    mdel -i "$img" ::/lost-notes.txt ::/big.bin
    if [ "$bits" = 16 ]; then mdel -i "$img" ::/zeros.txt; fi
done

# exFAT: mkfs.exfat, then exfat-fuse on a loop device writes and deletes.
truncate -s 1M exfat.img
mkfs.exfat -c 512 -b 4K exfat.img >/dev/null
loop="$(losetup -f --show exfat.img)"
mount.exfat-fuse "$loop" "$mnt" >/dev/null
cp --preserve=timestamps live.txt lost-notes.txt big.bin "$mnt/"
sync
rm "$mnt/lost-notes.txt" "$mnt/big.bin"
umount "$mnt"
losetup -d "$loop"

# ext4: mke2fs (1 KiB blocks, no journal), debugfs writes and deletes (rm keeps the extents).
truncate -s 1M ext4.img
mke2fs -q -F -t ext4 -b 1024 -O ^has_journal -N 32 -U 01234567-89ab-cdef-0123-456789abcdef \
    -E hash_seed=01234567-89ab-cdef-0123-456789abcdef,lazy_itable_init=0 ext4.img
debugfs -w ext4.img >/dev/null 2>&1 <<'EOF'
write live.txt live.txt
write lost-notes.txt lost-notes.txt
write big.bin big.bin
rm lost-notes.txt
rm big.bin
EOF

# HFS+: no mkfs on Debian; the builder writes the volume with the deleted files' records left
# in a freed catalog leaf node.
python3 "$here/make-hfsplus.py" hfsplus.img live.txt big.bin lost-notes.txt

for img in ntfs fat12 fat16 fat32 exfat ext4 hfsplus; do
    gzip -9 -n -c "$img.img" > "$here/$img.img.gz"
done

# Where the deleted contents landed, for the table above.
python3 - <<'EOF'
notes = open("lost-notes.txt", "rb").read()
big = open("big.bin", "rb").read()
for img in ["ntfs", "fat12", "fat16", "fat32", "exfat", "ext4", "hfsplus"]:
    data = open(img + ".img", "rb").read()
    print(f"{img + '.img':12} lost-notes.txt 0x{data.find(notes):X}  big.bin 0x{data.find(big[:512]):X}")
EOF
