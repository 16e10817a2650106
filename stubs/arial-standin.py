#!/usr/bin/env python3
"""Stand-in for Windows' Arial, for the Linux tests only (not shipped with the program).

The program's own SystemFontResolver (src/Services/PdfFontSetup.cs) scans
Environment.SpecialFolder.Fonts (on Linux $HOME/.fonts) and falls back to the family
"Arial". Windows' Arial can't be had here, so this copies Debian's free Liberation Sans
(package fonts-liberation) into that folder with its family name set to Arial; the
resolver then finds and resolves it as it would on Windows.
Needs fontTools (Debian's python3-fonttools): run it with /usr/bin/python3.
"""
import os
from fontTools.ttLib import TTFont

SRC = "/usr/share/fonts/truetype/liberation"
DEST = os.path.join(os.path.expanduser("~"), ".fonts")
STYLES = {"Regular": "Regular", "Bold": "Bold", "Italic": "Italic", "BoldItalic": "Bold Italic"}

os.makedirs(DEST, exist_ok=True)
for suffix, style in STYLES.items():
    font = TTFont(os.path.join(SRC, f"LiberationSans-{suffix}.ttf"))
    names = font["name"]
    for record in list(names.names):
        if record.nameID in (16, 17):
            names.removeNames(nameID=record.nameID)
    names.setName("Arial", 1, 3, 1, 0x409)
    names.setName(style, 2, 3, 1, 0x409)
    names.setName("Arial" if style == "Regular" else f"Arial {style}", 4, 3, 1, 0x409)
    names.setName("Arial-" + suffix, 6, 3, 1, 0x409)
    font.save(os.path.join(DEST, f"arial-standin-{suffix}.ttf"))
print(f"Arial stand-in written to {DEST}")
