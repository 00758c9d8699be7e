#!/usr/bin/env bash
# Builds Quarovex's boot files into boot/dist: GRUB's BIOS and UEFI images made from Debian's
# packages, the menu, the fonts, the theme, the licence texts and manifest.json (read by
# BootPayload.Load).
# Run as root: it installs what it needs. The same path runs on x86 and Arm hosts.
set -euo pipefail

build=$(cd "$(dirname "$0")" && pwd)
boot=$(dirname "$build")
dist="$boot/dist"
boot_version=${QUAROVEX_BOOT_VERSION:-1.0.0}
export DEBIAN_FRONTEND=noninteractive

# grub-mkimage, grub-mkfont and unicode.pf2, for the machine's own architecture, and DejaVu Sans
# for the larger text sizes' fonts.
dejavu=/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf
if ! command -v grub-mkimage >/dev/null || [ ! -f /usr/share/grub/unicode.pf2 ] || [ ! -f "$dejavu" ]; then
    apt-get update -q
    apt-get install -y -q --no-install-recommends grub-common fonts-dejavu-core
fi

# GRUB's i386-pc and x86_64-efi modules are built for amd64 only: fetch and unpack them.
if [ "$(dpkg --print-architecture)" != amd64 ] && ! dpkg --print-foreign-architectures | grep -qx amd64; then
    dpkg --add-architecture amd64
fi
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
download() { (cd "$work" && apt-get download -q grub-pc-bin:amd64 grub-efi-amd64-bin:amd64); }
download 2>/dev/null || { apt-get update -q && download; }
for deb in "$work"/*.deb; do
    dpkg-deb -x "$deb" "$work/root"
done
grub_version=$(dpkg-deb -f "$work"/grub-pc-bin_*.deb Version)
lib="$work/root/usr/lib/grub"

# Modules the menu needs; on the drive there are no module files to load later.
modules="part_msdos part_gpt fat ntfs exfat iso9660 search search_label normal configfile
    loopback test regexp echo font gfxterm gfxmenu png jpeg video all_video linux"

rm -rf "$dist"
mkdir -p "$dist/esp/EFI/BOOT" "$dist/esp/grub/fonts" "$dist/esp/quarovex/themes"

cp "$lib/i386-pc/boot.img" "$dist/boot.img"
# shellcheck disable=SC2086
grub-mkimage -O i386-pc -d "$lib/i386-pc" -c "$boot/early.cfg" -p /grub \
    -o "$dist/core.img" biosdisk $modules
# shellcheck disable=SC2086
grub-mkimage -O x86_64-efi -d "$lib/x86_64-efi" -c "$boot/early.cfg" -p /grub \
    -o "$dist/esp/EFI/BOOT/BOOTX64.EFI" $modules

cp /usr/share/grub/unicode.pf2 "$dist/esp/grub/fonts/unicode.pf2"
# The Large and Extra large text sizes' fonts, "DejaVu Sans Regular 24" and "... 32" in the themes.
for size in 24 32; do
    grub-mkfont -s "$size" -o "$dist/esp/grub/fonts/dejavu-sans-$size.pf2" "$dejavu"
done
cp "$boot/grub.cfg" "$dist/esp/grub/grub.cfg"
cp -r "$boot/themes/." "$dist/esp/quarovex/themes/"

# The full licence texts the app's About page opens; the app embeds them, the drive does not get them.
mkdir -p "$dist/legal"
cp /usr/share/common-licenses/GPL-3 "$dist/legal/COPYING-GPL-3.0.txt"
cp /usr/share/common-licenses/Apache-2.0 "$dist/legal/COPYING-Apache-2.0.txt"

# manifest.json: every file with its size and SHA-256.
{
    printf '{\n  "layoutVersion": 1,\n  "bootVersion": "%s",\n  "grub": "%s",\n  "files": {\n' \
        "$boot_version" "$grub_version"
    (cd "$dist" && find . -type f ! -name manifest.json | sed 's|^\./||' | LC_ALL=C sort) |
    while read -r path; do
        printf '    "%s": { "size": %d, "sha256": "%s" },\n' "$path" \
            "$(stat -c %s "$dist/$path")" "$(sha256sum "$dist/$path" | cut -d' ' -f1)"
    done | sed '$ s/,$//'
    printf '  }\n}\n'
} > "$dist/manifest.json"

echo "Boot files $boot_version (GRUB $grub_version) written to $dist"
