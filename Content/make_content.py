#!/usr/bin/env python3
"""Writes the placeholder content pack next to this script: python3 Content/make_content.py

No original game data can be had, so every entry is a plain stand-in: blank images, silent sounds
and music, fonts with blank glyphs. The program reads the pack with src/AssetLoader.cs.

Files: file N of the pack is "N.dat". 0 (main) and 13 (player files, copied out on first run) are
archives; 2 is the XOR key (any non-zero bytes). An archive is its entries' bytes, then the index
    int32 count, count x (string key, int16 id, string name, int32 offset, int32 length),
then the int32 offset of the index (little-endian; a string is a 7-bit length and UTF-8 bytes, as
.NET's BinaryWriter writes it). An entry is found by key and id. The key is the name of the C#
type the program loads (Texture2D, BitmapFont, SoundEffect, StreamingSoundPlayer, Effect,
AnimationPlayer, SequenceDefinition, Frame[], Rectangle[], SpriteAnimation, CachedTexture); Element[]
reads the Texture2D entry. A raw entry's key is the type string its caller passes. Entries with the
same bytes share them. The byte layout of each type is the one its reader in src/ reads.

To add entries, call the helpers below (image, sprite, font, sound, music, bundle, raw) in ENTRIES.
"""
import os
import struct

HERE = os.path.dirname(os.path.abspath(__file__))
CLEAR, WHITE = (0, 0, 0, 0), (255, 255, 255, 255)


def image(frames, color=CLEAR):
    """Image: int16 2, int16 frame count, int16 0, then one frame inline at offset 10, or a table of
    int32 offsets; at each offset the frame's int16 width and height (big-endian), then its pixels,
    four bytes R, G, B, A each, row by row."""
    parts = [struct.pack('>hh', w, h) + bytes(color) * (w * h) for w, h in frames]
    start = 10 if len(frames) == 1 else 6 + 4 * len(frames)
    offsets, pos = [], start
    for part in parts:
        offsets.append(pos)
        pos += len(part)
    head = struct.pack('<hhh', 2, len(frames), 0)
    return head + b''.join(struct.pack('<i', o) for o in offsets) + b''.join(parts)


def definition(id, step=1):
    """SequenceDefinition: 26 bytes; Step is the animation time added per 60 ms tick."""
    return struct.pack('<hhhihhihhhh', id, 0, 0, 0, 0, 0, 0, 0, step, 0, 0)


def sprite(id, frames):
    """SpriteAnimation: its image, one Rectangle[] record (X, Y, 4 skipped bytes, W, H) a frame,
    and its SequenceDefinition."""
    rects = b''.join(struct.pack('<hh4xhh', 0, 0, w, h) for w, h in frames)
    return [('Texture2D', id, image(frames)), ('SpriteAnimation', id, image(frames)),
            ('Rectangle[]', id, rects), ('SequenceDefinition', id, definition(id))]


def bundle(id, timeline, frames=()):
    """AnimationPlayer (no bytes of its own), its SequenceDefinition, its Frame[] timeline of
    (type, image or sound id, start, duration) records, and a sprite when it draws frames."""
    records = b''.join(struct.pack('<hhiihh', t, i, s, d, 0, 0) for t, i, s, d in timeline)
    parts = [('AnimationPlayer', id, b''), ('Frame[]', id, records)]
    return parts + (sprite(id, frames) if frames else [('SequenceDefinition', id, definition(id))])


def font(id, cell=(8, 10), chars=range(32, 127)):
    """BitmapFont in the binary BMFont layout ("BMF", version 3, info, common and chars blocks);
    every glyph is a blank cell of its page, a Texture2D with the same id."""
    w, h = cell
    block = lambda kind, body: struct.pack('<Bi', kind, len(body)) + body
    glyphs = b''.join(struct.pack('<IHHHHhhhBB', c, 0, 0, w, h, 0, 0, w, 0, 15) for c in chars)
    body = (b'BMF\x03' + block(1, struct.pack('<h', h) + bytes(12) + str(id).encode() + b'\0')
            + block(2, struct.pack('<H', h) + bytes(13)) + block(4, glyphs))
    return [('BitmapFont', id, body), ('Texture2D', id, image([cell]))]


def sound(id, rate=22050, samples=11025):
    """SoundEffect: uint16 4, uint32 sample count - 1, uint16 twice the rate, unsigned 8-bit mono
    samples (0x80 is silence)."""
    return [('SoundEffect', id, struct.pack('<HIH', 4, samples - 1, 2 * rate) + b'\x80' * samples)]


# The music file's signature is hidden in the program (Module.r(-586535994)); the stand-in Module
# returns the id as text, so the pack writes that text.
MUSIC_SIGNATURE = b'-586535994'
ADPCM_COEFFICIENTS = [(256, 0), (512, -256), (0, 0), (192, 64), (240, 0), (460, -208), (392, -232)]


def music(id, blocks=4, rate=22050, channels=2, block_align=1024):
    """StreamingSoundPlayer: a RIFF-style wave of silent MS-ADPCM blocks."""
    per_block = (block_align - 7 * channels) * 2 // channels + 2
    fmt = struct.pack('<HHIIHHHHH', 2, channels, rate, rate * block_align // per_block, block_align,
                      4, 32, per_block, len(ADPCM_COEFFICIENTS))
    fmt += b''.join(struct.pack('<hh', *pair) for pair in ADPCM_COEFFICIENTS)
    block = bytes(channels) + struct.pack('<h', 16) * channels + bytes(block_align - 3 * channels)
    chunk = lambda tag, body: tag + struct.pack('<i', len(body)) + body
    body = b'WAVE' + chunk(b'fmt ', fmt) + chunk(b'data', block * blocks)
    return [('StreamingSoundPlayer', id, MUSIC_SIGNATURE + struct.pack('<i', len(body)) + body)]


# A pass-through pixel shader for SpriteBatch, as MonoGame's own sprite effect has it.
PASS_THROUGH = b'''#ifdef GL_ES
precision mediump float;
precision mediump int;
#endif

vec4 ps_r0;
uniform sampler2D ps_s0;
varying vec4 vFrontColor;
#define ps_v0 vFrontColor
varying vec4 vTexCoord0;
#define ps_t0 vTexCoord0
#define ps_oC0 gl_FragColor

void main()
{
	ps_r0 = texture2D(ps_s0, ps_t0.xy);
	ps_r0 = ps_r0 * ps_v0;
	ps_oC0 = ps_r0;
}
'''


def effect(id, technique, floats):
    """Effect: MonoGame MGFX version 10 for OpenGL: no constant buffers, one pixel shader whose
    sampler takes the Texture parameter, the given float parameters (name, count), and one
    technique with one pass."""
    text = lambda s: bytes([len(s)]) + s.encode()
    out = b'MGFX' + bytes([10, 0]) + struct.pack('<ii', id, 0)
    out += struct.pack('<i?i', 1, False, len(PASS_THROUGH)) + PASS_THROUGH
    out += bytes([1, 0, 0, 0, 0]) + text('ps_s0') + bytes([len(floats), 0, 0])
    out += struct.pack('<i', len(floats) + 1)
    for name, count in floats:
        out += bytes([0 if count == 1 else 1, 3]) + text(name) + text('') + struct.pack('<i', 0)
        out += bytes([1, count]) + struct.pack('<ii', 0, 0) + bytes(4 * count)
    out += bytes([3, 7]) + text('Texture') + text('') + struct.pack('<iBBii', 0, 0, 0, 0, 0)
    out += struct.pack('<i', 1) + text(technique) + struct.pack('<ii', 0, 1)
    out += text('') + struct.pack('<iii???', 0, -1, 0, False, False, False) + b'MGFX'
    return [('Effect', id, out)]


def raw(key, id, data):
    return [(key, id, data)]


ENTRIES = {
    0: [
        ('Texture2D', 130, image([(1, 1)], WHITE)),
        *[('Texture2D', id, image([(1, 1)])) for id in (810, 880, 1000, 1010, 1020, 1030, 1040)],
        ('Texture2D', 740, image([(21, 20)] * 2)),
        ('Texture2D', 745, image([(8, 8)] * 15)),
        ('Texture2D', 890, image([(8, 10)] * 22)),
        *font(901), *font(902), *font(903),
        *[e for id in (6000, 6007, 7000, 7001, 7002, 7003, 7004) for e in sound(id)],
        *[e for id in [900, 920, 940] + list(range(1000, 2101, 100)) for e in music(id)],
        *bundle(747, [(4, 0, 0, 2), (4, 1, 2, 2)], frames=[(4, 4)] * 2),
        *effect(871, 'action_HUD', [('fRadius', 1), ('fTargetRadius', 1), ('vTargetCenter', 2)]),
    ],
    13: [
        *raw('LodeRunner.Player.dat', 1, b'100=saves\\100.dat\r\n'),
        *raw('Player', 100, bytes(4)),
    ],
}

PLAIN_FILES = {
    2: bytes((i * 73 + 41) % 255 + 1 for i in range(1024)),
}


def string(s):
    data = s.encode()
    assert len(data) < 128
    return bytes([len(data)]) + data


def archive(entries):
    data, offsets, index = bytearray(), {}, []
    for key, id, body in entries:
        if body not in offsets:
            offsets[body] = len(data)
            data += body
        index.append(string(key) + struct.pack('<h', id) + string(str(id))
                     + struct.pack('<ii', offsets[body], len(body)))
    start = len(data)
    return bytes(data) + struct.pack('<i', len(index)) + b''.join(index) + struct.pack('<i', start)


if __name__ == '__main__':
    for number, entries in ENTRIES.items():
        with open(os.path.join(HERE, '%d.dat' % number), 'wb') as f:
            f.write(archive(entries))
    for number, data in PLAIN_FILES.items():
        with open(os.path.join(HERE, '%d.dat' % number), 'wb') as f:
            f.write(data)
