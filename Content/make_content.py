#!/usr/bin/env python3
"""Writes the placeholder content pack next to this script: python3 Content/make_content.py

No original game data can be had, so every entry is a plain stand-in: blank images, silent sounds
and music, fonts with blank glyphs. The program reads the pack with src/AssetLoader.cs.

Files: file N of the pack is "N.dat". 0 (main) and 13 (player files, copied out on first run) are
archives; 2 is the XOR key (any non-zero bytes). An archive is its entries' bytes, then the index
    int32 count, count x (string key, int16 id, string name, int32 offset, int32 length); the name is
    the id's digits unless an entry gives its own,
then the int32 offset of the index (little-endian; a string is a 7-bit length and UTF-8 bytes, as
.NET's BinaryWriter writes it). An entry is found by key and id. The key is the name of the C#
type the program loads (Texture2D, BitmapFont, SoundEffect, StreamingSoundPlayer, Effect,
AnimationPlayer, SequenceDefinition, Frame[], Rectangle[], SpriteAnimation, CachedTexture); Element[]
reads the Texture2D entry. A raw entry's key is the type string its caller passes. Entries with the
same bytes share them. The byte layout of each type is the one its reader in src/ reads.

To add entries, call the helpers below (image, sprite, font, sound, music, bundle, raw) in ENTRIES.
Files 9 and 10, the built-in single-player and two-player level sets, are written by level_set in
the level-set layout src/PageSet.cs reads.
"""
import os
import struct
import zlib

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


def sprite(id, frames, offsets=None, size=None):
    """SpriteAnimation: its image, one Rectangle[] record (X, Y, 4 skipped bytes, W, H) a frame,
    and its SequenceDefinition. Offsets (x, y) a frame place each frame against the sprite's
    position, and size, when given, is every frame's box; an actor moves by its frames' offsets."""
    offsets = offsets or [(0, 0)] * len(frames)
    rects = b''.join(struct.pack('<hh4xhh', x, y, *(size or frame))
                     for frame, (x, y) in zip(frames, offsets))
    return [('Texture2D', id, image(frames)), ('SpriteAnimation', id, image(frames)),
            ('Rectangle[]', id, rects), ('SequenceDefinition', id, definition(id))]


def move(count, start=(0, 0), end=(0, 0), last=None):
    """Offsets of a move from start to end over count frames (the last frame at end); the frames
    from last on, when given, sit at end."""
    last = count - 1 if last is None else last
    return [(start[0] + (end[0] - start[0]) * min(i, last) // last,
             start[1] + (end[1] - start[1]) * min(i, last) // last) for i in range(count)]


CELL = (22, 22)
# Actor sprites by state, as frame count and offsets. A move is one 22-pixel cell a loop; the end
# callbacks of each state set the actor's position from the last frame (Actor, RunnerActor,
# BunglerController). States not listed stand still for 24 frames.
RUNNER_MOVES = {0: move(8, end=(22, 0)), 1: move(8, end=(22, 0)), 3: move(8, end=(0, -22)),
                4: move(8, (0, 22), (0, 44)), 5: move(8, end=(22, 0)), 7: move(12, end=(0, 22)),
                8: move(2), 10: move(2), 15: move(32), 25: move(8, end=(22, 0))}
GUARD_MOVES = {0: move(8, end=(22, 0)), 1: move(8, end=(0, -21)), 2: move(8, end=(0, 23)),
               3: move(8, end=(22, 0)), 4: move(12, end=(0, 23)), 5: move(2), 6: move(8, end=(22, 0)),
               14: move(12, end=(22, 22)), 16: move(28, (0, 22), (22, 22), 26), 19: move(8, end=(22, 0)),
               20: move(2, (0, 22), (0, 22)), 22: move(32)}


def actor(id, moves, state):
    offsets = moves.get(state, move(24))
    return sprite(id + state, [(1, 1)] * len(offsets), offsets, CELL)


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


def hid(id):
    """The text the stand-in Module returns for a hidden string: the id as eight hex digits."""
    return '%08x' % (id & 0xffffffff)


# The music file's signature is hidden in the program (Module.r(-586535994)); the pack writes the
# stand-in's text for it.
MUSIC_SIGNATURE = hid(-586535994).encode()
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


def effect(id, techniques, params):
    """Effect: MonoGame MGFX version 10 for OpenGL: no constant buffers, one pixel shader whose
    sampler takes the Texture parameter, the given parameters (name, kind: a float count, a
    (float count, elements) array or 'texture'), and the techniques, each with one pass."""
    text = lambda s: bytes([len(s)]) + s.encode()

    def param(name, kind):
        if kind == 'texture':
            return bytes([3, 7]) + text(name) + text('') + struct.pack('<iBBii', 0, 0, 0, 0, 0)
        count, elements = kind if isinstance(kind, tuple) else (kind, 0)
        head = bytes([0 if count == 1 else 1, 3]) + text(name) + text('') + struct.pack('<i', 0) + bytes([1, count])
        if elements:
            return head + struct.pack('<i', elements) + b''.join(param('', count) for _ in range(elements)) + bytes(4)
        return head + struct.pack('<ii', 0, 0) + bytes(4 * count)

    out = b'MGFX' + bytes([10, 0]) + struct.pack('<ii', id, 0)
    out += struct.pack('<i?i', 1, False, len(PASS_THROUGH)) + PASS_THROUGH
    out += bytes([1, 0, 0, 0, 0]) + text('ps_s0') + bytes([len(params), 0, 0])
    out += struct.pack('<i', len(params) + 1) + b''.join(param(name, kind) for name, kind in params)
    out += param('Texture', 'texture') + struct.pack('<i', len(techniques))
    for technique in techniques:
        out += text(technique) + struct.pack('<ii', 0, 1)
        out += text('') + struct.pack('<iii???', 0, -1, 0, False, False, False)
    return [('Effect', id, out + b'MGFX')]


def palette(id, colors=((0, 0, 0),)):
    """CachedTexture: a theme's colour table: uint32 checksum, int16 width, the last index as a
    big-endian int16, then four uint16 a colour (skipped, red, green, blue; the high byte counts)."""
    head = struct.pack('<Ih', 0, len(colors)) + struct.pack('>h', len(colors) - 1)
    return [('CachedTexture', id, head + b''.join(struct.pack('<4H', 0, r << 8, g << 8, b << 8) for r, g, b in colors))]


def raw(key, id, data):
    return [(key, id, data)]


# Layout records are read by ScreenBase.LoadLayout; their type names and the names the screens
# look their widgets up by are hidden in the program (Module), so the pack writes the stand-in's
# text for them.
LAYOUT_KEY = hid(-1198156324)
PANEL, BUTTON, LABEL, SHEET = hid(259975254), hid(-10010141), hid(-943164708), hid(-197459817)


def text18(s):
    return s.encode('latin-1').ljust(18, b'\0')


def widget(kind, image, index, name, box, rows=0, active=True):
    """A layout record: the type name, then what every widget reads first (UiComponent.ReadLayout):
    image id, Index, name, active and visible flags, x, y, width, height (panel-relative), balloon
    text id, 22 skipped bytes."""
    return (text18(kind) + struct.pack('<ii', image, index) + text18(name)
            + struct.pack('<??iiiii', active, True, *box, rows) + bytes(22))


def panel(image, box, mode, frame, centre=True, draggable=False, active=True, index=0):
    """The screen's own record: colour key (magenta: none), centre flag, WindowMode, draggable flag,
    an empty skipped block and the skin's frame. A screen that is not active stays closed until it
    is opened."""
    return widget(PANEL, image, index, '', box, active=active) + bytes([255, 0, 255, centre, mode, draggable]) + struct.pack('<ii', 0, frame)


def button(image, name, box, key, normal, highlight, checked=False, index=0):
    """ImageWidget: checked, focused, enabled and Ctrl flags, shortcut key, then the normal and the
    highlight frame, each after an empty skipped block. A checked button is one of a group whose
    marks are cleared together; its Index may stand for a value."""
    return widget(BUTTON, image, index, name, box) + bytes([checked, 0, 1, 0, key]) + struct.pack('<iiii', 0, normal, 0, highlight)


def label(name, box, font=902, color=(255, 255, 255), text=0, index=0):
    """TextLabel: font, style, colour, alignment, compact and markup flags, origin, text id."""
    return widget(LABEL, 0, index, name, box) + struct.pack('<iB3BB??iii', font, 0, *color, 0, False, False, 0, 0, text)


def sheet(index, box, name=''):
    """BackgroundSprite without an image; the records after it are its children."""
    return widget(SHEET, 0, index, name, box) + struct.pack('<ii', 0, -1)


def layout(id, records):
    """A layout: a 55-byte header (skipped), then the records."""
    return [(LAYOUT_KEY, id, bytes(55) + b''.join(records))]


def prompt():
    """Layout 755, the prompt (PromptScreen): skin frames 0 (no buttons) and 1, a title, and one
    sheet of buttons for each PromptChoice (its Index); Enter is yes, N no and Escape cancel."""
    yes, no, cancel = (hid(1303529120), 13), (hid(-1841575455), 78), (hid(2105571637), 27)
    records = [panel(755, (0, 0, 400, 150), 3, 1), label(hid(475552276), (25, 24, 350, 60))]
    for choice, buttons in enumerate([[cancel], [yes], [yes, cancel], [yes, no, cancel]], 1):
        records.append(sheet(choice, (20, 110, 360, 30)))
        records += [button(755, name, (40 + 120 * n, 112, 80, 24), key, 2, 3) for n, (name, key) in enumerate(buttons)]
    return [('Texture2D', 755, image([(300, 80), (400, 150), (80, 24), (80, 24)]))] + layout(755, records)


BOX, DROPDOWN, DIGITS = hid(1547010863), hid(-784875858), hid(926657990)


def image_box(image, name, box, frame=-1, rows=0, index=0):
    """ImageBox: its frame (-1: none) after an empty skipped block, and its opacity."""
    return widget(BOX, image, index, name, box, rows) + struct.pack('<iif', 0, frame, 1)


def dropdown(image, name, box):
    """DropDown: a skipped type name and its TextLabel, item inset, arrow offset, item height and
    padding, arrow frame (none), item colour, highlight frame (none), fill and border colours."""
    return (widget(DROPDOWN, image, 0, name, box) + label('', (0, 0, box[2], box[3]))
            + struct.pack('<iiiiiiiiii3Bi6B', 0, 0, 0, 0, 0, 16, 2, 2, 0, -1, 255, 255, 255, -1, 0, 0, 0, 255, 255, 255))


TEXT_BOX, LIST, SEEK, PREVIEW = hid(-1627750978), hid(-2105185709), hid(-1937437896), hid(-1567205963)
OK, CANCEL = 13, 27


def digits(name, box, columns):
    """LevelTileMap: a row of digit sprites (sheet 890): the column count and the alternate-frames
    flag."""
    return widget(DIGITS, 0, 0, name, box) + struct.pack('<i?', columns, False)


def hud(id, runners):
    """The HUD strip under the board (LevelScreenBase): the menu button, the level number, the pause
    and menu boxes, and per runner its lives and score, the kill button, the carried tool and the
    bomb counter (names as JakePerilScreen and DualPerilScreen look them up), placed in the strip.
    Frames 11-18 of its image are the tool icons."""
    records = [panel(id, (0, 406, 640, 74), 0, -1, False), button(id, hid(-1572322247), (590, 4, 40, 20), 0, 0, 0),
               digits(hid(1689753037), (290, 4, 30, 10), 3), image_box(id, hid(-792495089), (250, 24, 140, 20)),
               image_box(id, hid(-1369383340), (250, 44, 140, 20))]
    for n, (lives, score, kill, tool, bombs) in enumerate(runners):
        x = 10 + 400 * n
        records += [digits(lives, (x, 4, 20, 10), 2), digits(score, (x, 19, 70, 10), 8),
                    button(id, kill, (x + 90, 4, 40, 20), 0, 0, 0), image_box(id, tool, (x + 140, 4, 22, 22)),
                    image_box(id, bombs, (x, 39, 44, 11))]
    return [('Texture2D', id, image([(22, 22)] * 19))] + layout(id, records)


def menu():
    """Layout 942, the in-game menu (MainScreen): its six buttons, two labels, the edit-mode box and
    the button edit mode disables."""
    names = [hid(-745651827), hid(520326247), hid(407797991), hid(1782294355), hid(863984804), hid(941362511)]
    records = [panel(942, (0, 0, 200, 240), 3, -1), label(hid(-1091493631), (20, 8, 160, 16)),
               label(hid(315033790), (20, 212, 160, 16)), image_box(942, hid(2095139013), (170, 8, 22, 22)),
               button(942, hid(-1400119024), (20, 180, 160, 24), 0, 0, 0)]
    records += [button(942, name, (20, 30 + 25 * n, 160, 24), 0, 0, 0) for n, name in enumerate(names)]
    return [('Texture2D', 942, image([(22, 22)]))] + layout(942, records)


def text_box(image, name, box, length=50):
    """TextBox: font, colour, maximum length, padding, and the characters it refuses (none)."""
    return widget(TEXT_BOX, image, 0, name, box) + struct.pack('<i3Biiii', 902, 255, 255, 255, length, 2, 2, 0)


def list_menu(image, name, box, bar):
    """ListMenu (its image is the cursor's): row height, font, colour, cursor flag and frame, the
    name of its scroll bar, padding, item offset and an empty skipped block."""
    return (widget(LIST, image, 0, name, box) + struct.pack('<ii3B?i', 16, 902, 255, 255, 255, False, -1)
            + text18(bar) + struct.pack('<iiiii', 2, 2, 0, 0, 0))


def seek_bar(image, name, box, low, high, step=1):
    """SeekBarScreen: minimum, maximum and step, then its thumb, a whole ImageWidget record."""
    return widget(SEEK, image, 0, name, box) + struct.pack('<iii', low, high, step) + button(image, '', box[:2] + (12, 12), 0, 1, 1)


def level_preview(name, box):
    """LevelRenderer (tile sheet 800): its label lists the levels the exits lead to."""
    return widget(PREVIEW, 0, 0, name, box) + struct.pack('<?', True)


def screen(id, box, mode, records, frames=2):
    """A screen's layout and its image: frame 0 is the screen's skin, the others its widgets'
    (blank, one pixel each)."""
    return [('Texture2D', id, image([(1, 1)] * frames))] + layout(id, [panel(id, box, mode, 0)] + records)


def title_screen():
    """Layout 940, the title screen (MainGame): single player, head-to-head, online, custom,
    options and exit under the score tables, and the unlock button."""
    menu = [894845933, -406752822, -1138537620, -45504761, -1793042109, -1691651321]
    records = [button(940, hid(n), (22 + 100 * i, 330, 90, 28), 0, 1, 1) for i, n in enumerate(menu)]
    return screen(940, (0, 0, 640, 480), 0, records + [button(940, hid(267989801), (610, 450, 20, 20), 0, 1, 1)])


def setup_screen():
    """Layout 991, the game setup (Dialog): title, level preview with its name, number and seek
    bar, previous and next, browse, reset, options, play (online play in its place) and back."""
    records = [label(hid(2044357126), (20, 20, 600, 24)), level_preview(hid(-865338532), (20, 60, 336, 192)),
               label(hid(-1116384907), (20, 260, 336, 20)), seek_bar(991, hid(688382993), (20, 290, 336, 12), 1, 1),
               digits(hid(792640250), (370, 60, 27, 10), 3), image_box(991, hid(1980546546), (370, 80, 40, 40))]
    buttons = [(556687357, 20, 310), (-798892662, 150, 310), (-740997031, 280, 310), (-428832697, 400, 60),
               (422340483, 400, 100), (863984804, 400, 140), (244989968, 520, 420)]
    records += [button(991, hid(n), (x, y, 90, 28), CANCEL if n == 244989968 else 0, 1, 1) for n, x, y in buttons]
    records += [button(991, hid(n), (400, 420, 90, 28), OK, 1, 1) for n in (1214984645, 1907256180)]
    return screen(991, (0, 0, 640, 480), 0, records)


def game_options_screen():
    """Layout 992, the options of one game (OptionsScreen): three toggles with their rows (a toggle
    and a box each), count and time-limit bars with their labels, OK and Cancel."""
    records = [button(992, hid(-1955850132), (200, 250, 80, 24), OK, 1, 1), button(992, hid(2105571637), (300, 250, 80, 24), CANCEL, 1, 1),
               button(992, hid(-2075019777), (20, 250, 80, 24), 0, 1, 1), image_box(992, hid(466937559), (20, 250, 80, 24))]
    # A row's button and box lie under its toggle, which takes the clicks.
    for n, (toggle, row) in enumerate(zip((633215513, -81426102, 410237828), (1365891829, 1050181175, 1244480821))):
        box = (20, 20 + 40 * n, 24, 24)
        records += [button(992, hid(-575678162) + hid(row), box, 0, 1, 1), image_box(992, hid(-374486389) + hid(row), box),
                    button(992, hid(toggle), box, 0, 1, 1)]
    records += [seek_bar(992, hid(2091946166), (20, 150, 200, 12), 1, 9), label(hid(899411109), (240, 148, 60, 16)),
                seek_bar(992, hid(-40635592), (20, 190, 200, 12), 0, 60), label(hid(508315422), (240, 188, 60, 16))]
    return screen(992, (0, 0, 400, 290), 3, records)


def name_screen():
    """Layout 970, the name entry (NameEntryScreen): the name box, OK and Cancel."""
    return screen(970, (0, 0, 300, 100), 3, [text_box(970, hid(-899207993), (20, 20, 260, 20)),
                  button(970, hid(-2075019777), (40, 60, 80, 24), OK, 1, 1), button(970, hid(-638110696), (180, 60, 80, 24), CANCEL, 1, 1)])


def text_screen():
    """Layout 972, the text entry (TextEditScreen): caption, text box, OK, Cancel and Paste."""
    return screen(972, (0, 0, 400, 110), 3, [label(hid(-99595281), (20, 10, 360, 16)), text_box(972, hid(-483340234), (20, 36, 360, 20)),
                  button(972, hid(141373316), (40, 72, 80, 24), OK, 1, 1), button(972, hid(244989968), (160, 72, 80, 24), CANCEL, 1, 1),
                  button(972, hid(1771807454), (280, 72, 80, 24), 0, 1, 1)])


def pages_screen():
    """Layout 910, the level browser (PageScreen): preview, title, number and seek bar, previous
    and next, move up and down, OK and Cancel."""
    records = [level_preview(hid(-1684588105), (20, 20, 336, 192)), label(hid(-1855893532), (20, 220, 336, 16)),
               digits(hid(-1100591950), (370, 20, 27, 10), 3), seek_bar(910, hid(616573922), (20, 244, 336, 12), 1, 1)]
    buttons = [(-588647822, 20, 270, 0), (2023101343, 120, 270, 0), (-738684457, 370, 60, 0), (541188889, 370, 100, 0),
               (-1955850132, 220, 300, OK), (2105571637, 320, 300, CANCEL)]
    return screen(910, (0, 0, 480, 340), 3, records + [button(910, hid(n), (x, y, 80, 24), key, 1, 1) for n, x, y, key in buttons])


def file_screen():
    """Layout 750, the file dialog (EditorContext): title, name box, the file list with its scroll
    bar and buttons, OK and Cancel, the folder and file option buttons and their panels (delete,
    copy, rename). Frames 22-24 are the list's parent, folder and new-folder icons."""
    bar = hid(1912167573)
    records = [label(hid(2044357126), (20, 10, 400, 16)), text_box(750, hid(-1379608130), (20, 30, 400, 20)),
               list_menu(750, hid(-1468418796), (20, 60, 380, 320), bar), seek_bar(750, bar, (404, 72, 12, 296), 0, 0),
               button(750, hid(556687357), (404, 60, 12, 12), 0, 1, 1), button(750, hid(481388782), (404, 368, 12, 12), 0, 1, 1),
               button(750, hid(141373316), (440, 400, 80, 24), OK, 1, 1), button(750, hid(355730291), (540, 400, 80, 24), CANCEL, 1, 1)]
    records += [button(750, hid(n), (430, -100, 24, 16), 0, 1, 1) for n in (-1393033763, -1159793403, 1711210507, 691576360, 616361024)]
    records.append(button(750, hid(-2075019777), (440, 430, 80, 24), 0, 1, 1))
    for panel_name, actions in ((374084115, (1028925392, 1747548865, -1623588819)), (-535457356, (-1695723008, 1485985587, -1209600397))):
        records.append(sheet(0, (460, 60, 150, 30), hid(panel_name)))
        records += [button(750, hid(n), (460 + 50 * i, 60, 48, 24), 0, 1, 1) for i, n in enumerate(actions)]
    records += [sheet(0, (460, 60, 150, 30), hid(n)) for n in (1564760978, -758625497, -2006467917)]
    return screen(750, (0, 0, 640, 480), 3, records, frames=25)


def options_screen():
    """Layout 920, the options (OptionsScreen3): OK, Cancel, reset, a tab per page ("tab" and the
    page's name) and the pages ("page" and the name): general 4902, video 4904, audio 4900 and
    controls 4905. Buttons of a pair are checked, their Index standing for the value."""
    tab = lambda page, x: button(920, 'tab' + page, (x, 10, 100, 24), 0, 1, 1, checked=True)
    toggle = lambda name, x, y, **pair: button(920, name, (x, y, 24, 24), 0, 1, 1, **pair)
    records = [button(920, 'ok', (420, 440, 90, 28), OK, 1, 1), button(920, 'cancel', (530, 440, 90, 28), CANCEL, 1, 1),
               button(920, 'reset_defaults', (20, 440, 120, 28), 0, 1, 1)]
    records += [tab(page, 20 + 110 * n) for n, page in enumerate(('4902', '4904', '4900', '4905'))]
    records += [sheet(0, (0, 40, 640, 390), 'page4902'), dropdown(920, 'language_list', (20, 50, 200, 20)),
                toggle('bio_graphic_color', 20, 90, checked=True), toggle('bio_teleport_gfx', 60, 90, checked=True, index=1),
                toggle('new_balloons_png', 20, 130), seek_bar(920, 'game_speed_slider', (20, 180, 300, 12), 10, 200, 5),
                label('custom_speed_text', (20, 160, 200, 16)), label('speed_2_text', (330, 178, 40, 16)),
                label('speed_getKey', (20, 210, 30, 16)), label('speed_2_bkd', (60, 210, 30, 16)),
                toggle('zp1_gos_png', 360, 60), toggle('zp2_gos_png', 490, 60)]
    records += [sheet(0, (0, 40, 640, 390), 'page4904'), toggle('og_fullscreen', 20, 60), toggle('og_stretch', 20, 100),
                seek_bar(920, 'window_size_slider', (20, 150, 300, 12), 0, 0), label('window_size_text', (20, 130, 200, 16)),
                label('og_aspect_text_png', (330, 148, 120, 16)), toggle('og_bilinear', 20, 200, checked=True),
                toggle('new_3ep', 200, 200, checked=True, index=1), toggle('og_font_png', 20, 240), toggle('new_font_png', 200, 240)]
    records += [sheet(0, (0, 40, 640, 390), 'page4900'), seek_bar(920, 'music_slider', (20, 80, 300, 12), 0, 100, 5),
                label('music_volume_text', (330, 78, 40, 16)), seek_bar(920, 'new_sfx_slider_png', (20, 130, 300, 12), 0, 100, 5),
                label('sfx_volume_text', (330, 128, 40, 16)), toggle('en_music', 20, 170), toggle('en_sfx', 20, 210),
                toggle('en_midi', 20, 250), image_box(920, 'sync_en_midi', (20, 250, 24, 24))]
    records += [sheet(0, (0, 40, 640, 390), 'page4905'), toggle('1085', 20, 60, checked=True), toggle('1086', 60, 60, checked=True, index=1),
                toggle('4908', 60, 60), image_box(920, '4906', (60, 60, 24, 24)), toggle('you_key', 20, 100),
                toggle('new_using_bank_JS', 60, 100), toggle('1128', 20, 380), toggle('forcefeedback', 60, 380)]
    records += [toggle('1085_rbtn_%d' % n, 120 + 40 * n, 60, checked=True, index=n) for n in range(4)]
    records += [label('set_key_%d' % n, (20 + 60 * n, 160, 50, 16), index=n) for n in range(10)]
    # The level the general and video pages preview, read as a raw entry of the layout's id.
    return screen(920, (0, 0, 640, 480), 0, records) + raw('LODERUNN', 920, level(1, ROOMS[0][0], [(2, 15)], [ROOMS[0][1]], packed=False)[8:])
# The level editor's screens (LevelEditor): the names its toolbar, toolbox and dialogs look up.
TOOLBAR_BUTTONS = [-1906722447, 2302710, 44662054, 1908879282, 26492875, -1208859804, 521804949,
                   -905615739, -639183433, 478481218, -872423793, 1930348259, 1561472687, 841943661,
                   2091401115, -1159640249, -1750012168, -1421374807, 692933589]
TOOLBAR_IMAGES = [-1935784690, 422340483, 1782294355, 991980296, -1615645978, 707871261, 1006336638,
                  -219746702, -1887855527, 1967334737, -1812470494]
# Tool buttons (LevelEditor.EditorTool): those that stay selected are checked.
TOOLS = range(1, 15)
SELECTABLE_TOOLS = (1, 2, 3, 4, 5, 6, 7, 9)
PALETTE_TILES = [1, 2, 3, 4, 5, 111, 121, 127, 131, 141, 142, 143, 144, 145, 151, 161, 171, 181, 191, 8111, 8121,
                 8161, 8171, 8181, 8191, 8221, 8231, 8410, 8420, 8430, 8440, 8510, 8610, 8810]
THEMES = [0, 100, 200, 300, 400, 500, 600, 700, 800, 900, 1000, 1100, 1200, 1300, 1400]


def editor_toolbar():
    """Layout 950: the toolbar along the top, right of where the toolbox starts, its buttons in a
    row, the page number and the images it swaps in its bottom strip."""
    records = [panel(950, (64, 0, 576, 52), 0, 0, centre=False, active=False), digits(hid(-241002485), (334, 30, 30, 10), 3)]
    records += [button(950, name, (4 + 30 * n, 2, 24, 24), 0, 1, 2) for n, name in enumerate(map(hid, TOOLBAR_BUTTONS))]
    records += [button(950, name, (4 + 30 * n, 27, 24, 24), 0, 1, 2) for n, name in enumerate(map(hid, TOOLBAR_IMAGES))]
    return [('Texture2D', 950, image([(2, 2), (24, 24), (24, 24)]))] + layout(950, records)


def editor_toolbox():
    """Layout 960: the toolbox (LevelScreen2 and MouseController), draggable; skin frames 0 (two
    columns) and 2 (one row, whose size is the bar's), the tool buttons by EditorTool value and the
    brush button. A skin is drawn stretched over its screen, so the others are small."""
    records = [panel(960, (0, 0, 64, 236), 0, 0, centre=False, draggable=True, active=False)]
    records += [button(960, 'tool%d' % tool, (15 + 24 * ((tool - 1) % 2), 13 + 22 * ((tool - 1) // 2) + (13 if tool > 8 else 0), 22, 22),
                       0, 1, 3, checked=tool in SELECTABLE_TOOLS, index=tool) for tool in TOOLS]
    records.append(button(960, hid(-1232660961), (26, 198, 22, 22), 0, 1, 3))
    return [('Texture2D', 960, image([(2, 2), (22, 22), (366, 28), (22, 22)]))] + layout(960, records)


def tile_palette():
    """Layout 990: the tile palette, one ImageBox a tile (Index: the tile's TileTypes value)."""
    records = [panel(990, (0, 0, 206, 130), 0, 0, centre=False, active=False)]
    records += [image_box(990, 'tile%d' % tile, (4 + 25 * (n % 8), 4 + 25 * (n // 8), 22, 22), 1, index=tile)
                for n, tile in enumerate(PALETTE_TILES)]
    return [('Texture2D', 990, image([(2, 2), (22, 22)]))] + layout(990, records)


def theme_picker():
    """Layout 930: the theme, background and music picker over the board: a button a theme (Index:
    its WorldTheme value), the preview, previous and next background, cancel and confirm; the
    last two frames are the music marker's shadow and the marker."""
    records = [panel(930, (12, 53, 616, 352), 3, 0, centre=False, active=False)]
    records += [button(930, 'theme%d' % theme, (8 + 40 * n, 10, 32, 32), 0, 1, 2, checked=True, index=theme) for n, theme in enumerate(THEMES)]
    records += [image_box(930, 'shopper', (181, 120, 253, 84), 1), button(930, 'leave', (140, 150, 32, 24), 37, 1, 2),
                button(930, 'enter', (444, 150, 32, 24), 39, 1, 2), button(930, '1001_002', (200, 300, 80, 24), 27, 1, 2),
                button(930, '1001_001', (336, 300, 80, 24), 13, 1, 2)]
    return [('Texture2D', 930, image([(2, 2), (32, 32), (32, 32), (32, 32), (32, 32)]))] + layout(930, records)


def set_options():
    """Layout 951: the level set's two options (toggle buttons), cancel and confirm."""
    records = [panel(951, (0, 0, 240, 120), 3, 0, active=False), button(951, hid(633215513), (20, 20, 24, 24), 0, 1, 2),
               button(951, hid(628517853), (20, 50, 24, 24), 0, 1, 2), button(951, hid(-638110696), (30, 86, 80, 24), 27, 1, 2),
               button(951, hid(74708169), (130, 86, 80, 24), 13, 1, 2)]
    return [('Texture2D', 951, image([(2, 2), (24, 24), (24, 24)]))] + layout(951, records)


def theme_images():
    """Every theme's images as ThemeRenderer loads them: sprites (theme + 2010) and HUD (+ 2020), and
    per theme offset the background panels of the nine backgrounds (offset + 30 to 41) and the
    picker's preview strip (offset + 50)."""
    offsets = sorted({min(theme + 2000, 3200) for theme in THEMES})
    ids = [theme + 2000 + n for theme in THEMES for n in (10, 20)]
    ids += [offset + n for offset in offsets for n in list(range(30, 42)) + [50]]
    return [('Texture2D', id, image([(1, 1)])) for id in ids]


def region_screen():
    """Layout 987, the region choice (RegionPingScreen): the region list, OK (Enter) and Cancel
    (Escape), and one box for each region of the stand-in cloud, named by its code."""
    records = [panel(987, (0, 0, 300, 200), 3, 0), dropdown(987, 'PublicNetworkScene', (20, 20, 160, 20)),
               button(987, 'AdministratorEAC', (40, 160, 80, 24), 13, 1, 1),
               button(987, 'AdministratorUAC', (180, 160, 80, 24), 27, 1, 1)]
    records += [image_box(987, code, (200, 20 + 30 * n, 80, 20), 2) for n, code in enumerate(map(hid, (308063302, -172405156, -673016404)))]
    return [('Texture2D', 987, image([(8, 8)] * 3))] + layout(987, records)


def grid(n, width=90, height=20):
    """Where the n-th of many widgets goes: rows of six, so none of them overlap."""
    return (10 + n % 6 * (width + 10), 100 + n // 6 * (height + 6), width, height)


def lobby_screen():
    """Layout 985, the online lobby (OnlineGame): back (Escape), join at random, join by code, create a
    public room, challenge, change name, change region; the three counters, the name and region."""
    buttons = [244989968, -1819493245, -1039022854, -1845507687, 138475518, -345578031, 193303777]
    records = [panel(985, (0, 0, 640, 480), 0, 0)]
    records += [button(985, hid(id), grid(n), 27 if n == 0 else 0, 1, 1) for n, id in enumerate(buttons)]
    records += [digits(hid(id), grid(12 + n), 3) for n, id in enumerate([1318453777, 1171660914, 1028069811])]
    records += [label(hid(id), grid(18 + n)) for n, id in enumerate([-1357872328, -699577198])]
    return [('Texture2D', 985, image([(8, 8)] * 2))] + layout(985, records)


def room_screen():
    """Layout 993, a room (LodeRunnerGame; its Index 993 names the image whose frames 29 and 30 are
    the progress bars): chat and player lists, the chat line, scroll bar and buttons (send is Enter),
    player icons and progress bars, the master's options with their icons, the player-count buttons,
    the labels and the puzzle counter. The option widgets are looked up under the name of the
    option joined to a prefix."""
    records = [panel(993, (0, 0, 640, 480), 0, 0, index=993),
               list_menu(993, hid(658161836), (10, 10, 300, 80), ''), list_menu(993, hid(-388901762), (320, 10, 150, 80), ''),
               text_box(993, hid(-26465070), (480, 10, 150, 20), 0), seek_bar(993, hid(289245584), (480, 40, 10, 50), 0, 0)]
    images = [hid(id) + str(i) for id in (-82474432, -1590847818) for i in range(4)]
    images += [hid(id) for id in (2097897184, -1171411087, -1401303656, 1687668228, 859452381)]
    options = [-1559371164, 1236693328, 1151595472, 974796142, 1050181175, -918304433, 506364272, -830746829,
               -86546119, 209509766, -823047432, -245970856]
    images += [hid(188872027) + hid(id) for id in options] + [hid(1717028788) + hid(id) for id in options]
    buttons = [(hid(id), 13 if id == -417560757 else 27 if id == 244989968 else 0, 0) for id in
               (-417560757, 1746474214, 34749441, 2105571637, -1041896804, 1827907954, 633215513, -563463101,
                1213330849, 244989968, 225478235, -25439319, 1377502076, -1034951167, -428832697, -1613361491)]
    buttons += [(hid(-575678162) + hid(id), 0, 0) for id in options]
    buttons += [(hid(-575678162) + str(n) + hid(2079783431), 0, n) for n in range(2, 5)]
    buttons += [(hid(139892337) + str(n) + hid(1326369457), 0, n) for n in range(1, 5)]
    records += [image_box(993, name, grid(n), 2) for n, name in enumerate(images)]
    records += [button(993, name, grid(len(images) + n), key, 1, 1, index=index) for n, (name, key, index) in enumerate(buttons)]
    labels = [hid(id) for id in (1163370701, 934837414, -1293222779, -1265711028)]
    records += [label(name, grid(len(images) + len(buttons) + n)) for n, name in enumerate(labels)]
    records.append(digits(hid(-375222014), (600, 450, 30, 20), 3))
    return [('Texture2D', 993, image([(8, 8)] * 31))] + layout(993, records)


def png(width, height):
    """A blank (transparent) RGBA PNG."""
    chunk = lambda tag, body: struct.pack('>I', len(body)) + tag + body + struct.pack('>I', zlib.crc32(tag + body))
    rows = b''.join(b'\0' + bytes(4 * width) for _ in range(height))
    return (b'\x89PNG\r\n\x1a\n' + chunk(b'IHDR', struct.pack('>IIBBBBB', width, height, 8, 6, 0, 0, 0))
            + chunk(b'IDAT', zlib.compress(rows)) + chunk(b'IEND', b''))


# Layer codes of the tiles the built-in levels use, as ThemeRenderer.RegisterTiles registers them:
# terrain (layers 8, 9, 10) and items (layers 1, 2).
BRICK, SOLID, LADDER, BAR, EXIT, GUARD_DOOR = (1, 1, 1), (1, 2, 1), (5, 1, 0), (4, 4, 0), (6, 1, 0), (8, 1, 0)
GOLD = (4, 1)


def pack(data, end):
    """Level.Compress: bytes 0-7 as they are, then runs (count 1-254, byte) and literal groups
    (255, count, bytes) up to end, a 0, and the packed length less 6 in bytes 0-1."""
    out, r = bytearray(data[:8]), 8
    while r != end:
        if data[r] == data[r + 1]:
            value, count = data[r], 1
            r += 1
            while r < end and count < 254 and data[r] == value:
                count, r = count + 1, r + 1
            out += bytes([count, value])
        else:
            out += b'\xff\0'
            at, count = len(out) - 1, 0
            while data[r] != data[r + 1] and r < end and count < 254:
                out.append(data[r])
                count, r = count + 1, r + 1
            out[at] = count
    out.append(0)
    out[0:2] = struct.pack('<h', len(out) - 6)
    return bytes(out)


def level(number, tiles, runners, guards, packed=True):
    """One level: tiles maps (x, y) cells (1-28, 1-16) to layer codes; runner and guard start cells;
    theme Moss, music 1000, background 4. Cell (layer, x, y) is at -250 + 540 layer + 18 x + y.
    Unpacked, it is the level's bytes as they are."""
    data = bytearray(7924)
    data[4:8] = struct.pack('<hh', number, 1)
    data[266:272] = struct.pack('<hhh', 1000, 0, 4)
    for (x, y), codes in tiles.items():
        for layer, code in zip((8, 9, 10) if len(codes) == 3 else (1, 2), codes):
            data[-250 + 540 * layer + 18 * x + y] = code
    data[7850:7852] = struct.pack('<h', len(runners))
    for n, (x, y) in enumerate(runners):
        data[7852 + 4 * n:7856 + 4 * n] = bytes([n + 1, 0, x, y])
    # A guard record is attribute (the count's high byte, so 0), variant, parameter, entry door, x, y.
    data[7860:7862] = struct.pack('<h', len(guards))
    for n, (x, y) in enumerate(guards):
        data[7862 + 6 * n:7867 + 6 * n] = bytes([1, 0, 0, x, y])
    return pack(data, 7922) if packed else bytes(data)


def level_set(levels):
    """A level set: the 43-byte signature, zeros to 100, then int16 format 4, level count and the
    three flags (0), and the packed levels from 112."""
    signature = b'\0\1\0\xbfLoderunn LevelFile version\n:)\r\n$#%@?&&#'
    head = signature + bytes(57) + struct.pack('<hhhhh', 4, len(levels), 0, 0, 0) + bytes(2)
    return head + b''.join(levels)


def room(bricks, ladders, bars, gold, exit, door):
    """A solid floor on row 16, brick rows (y, x1, x2), ladders (x, y1, y2), bars (y, x1, x2), gold
    cells, the exit door and the guards' entry door."""
    tiles = {(x, 16): SOLID for x in range(1, 29)}
    tiles.update({(x, y): BRICK for y, x1, x2 in bricks for x in range(x1, x2 + 1)})
    tiles.update({(x, y): LADDER for x, y1, y2 in ladders for y in range(y1, y2 + 1)})
    tiles.update({(x, y): BAR for y, x1, x2 in bars for x in range(x1, x2 + 1)})
    tiles.update({cell: GOLD for cell in gold})
    tiles.update({exit: EXIT, door: GUARD_DOOR})
    return tiles


ROOMS = [
    (room([(12, 2, 13), (12, 18, 26)], [(27, 11, 15)], [(11, 14, 17)], [(7, 11), (22, 11), (12, 15)], (3, 11), (20, 15)), (9, 11)),
    (room([(12, 2, 25), (8, 10, 25)], [(26, 7, 15)], [(7, 4, 9)], [(12, 7), (20, 11), (5, 15)], (24, 7), (15, 15)), (15, 11)),
    (room([(12, 4, 24)], [(3, 11, 15), (25, 11, 15), (5, 8, 11)], [(8, 6, 20)], [(13, 11), (22, 15), (8, 15)], (23, 11), (14, 15)), (18, 11)),
]

ENTRIES = {
    0: [
        ('Texture2D', 130, image([(1, 1)], WHITE)),
        # The theme tile sheet 870 and every theme's images.
        ('Texture2D', 870, image([(1, 1)])),
        *theme_images(),
        *[('Texture2D', id, image([(1, 1)])) for id in (810, 880, 1000, 1010, 1020, 1030, 1040)],
        ('Texture2D', 740, image([(21, 20)] * 2)),
        ('Texture2D', 745, image([(8, 8)] * 15)),
        ('Texture2D', 890, image([(8, 10)] * 22)),
        *font(901), *font(902), *font(903),
        *[e for id in (6000, 6007, 7000, 7001, 7002, 7003, 7004) for e in sound(id)],
        *[e for id in [900, 920, 940] + list(range(1000, 2101, 100)) for e in music(id)],
        *bundle(747, [(4, 0, 0, 2), (4, 1, 2, 2)], frames=[(4, 4)] * 2),
        # Level2 binds the theme's colour table and the light sheet as textures and four light
        # centres, and draws with all four techniques.
        # The title screen's transition takes a mask texture, a progress, an offset and its own
        # technique.
        *effect(871, ['action_HUD', 'gfx_HUD', 'area_Exit', 'gfx_ExitOverlay', hid(2146430621)],
                [('fRadius', 'texture'), ('fTargetRadius', 'texture'), ('vTargetCenter', (2, 4)),
                 (hid(-2095381150), 'texture'), (hid(1860713593), 1), (hid(1029427040), 2)]),
        *palette(2000),
        *[e for id in (5005, 5019, 5027, 5300, 5301, 5302, 5303) for e in sound(id)],
        *prompt(),
        *hud(850, [(hid(1528279579), hid(-961031857), hid(-29110759), hid(288313699), hid(-1817609360))]),
        *hud(860, [(hid(1268573629), hid(-1381559117), hid(-969064609), hid(954425503), hid(157655760)),
                   (hid(-2024603571), hid(476505234), hid(-1432519923), hid(1185340662), hid(-1987617093))]),
        *menu(),
        # Runners 1-4 (4000 + (n - 1) * 100 + state), guards (5000 + state index) and the dig
        # overlay 6002.
        *[e for n in range(1, 5) for state in range(31) for e in actor(3900 + n * 100, RUNNER_MOVES, state)],
        *[e for state in range(23) for e in actor(5000, GUARD_MOVES, state)],
        *sprite(6002, [CELL] * 8),
        # The gas cloud (16 frames, looping 11-15), which Level2 loads by its name.
        *[(key, id, body, hid(389876455)) if key == 'SpriteAnimation' else (key, id, body)
          for key, id, body in sprite(6100, [CELL] * 16)],
        *[e for id in (5004, 5006, 5007, 5008, 5011, 5012, 5026, 5028, 5119, 5120, 5123, 5131,
                       6501, 6502, 6503) for e in sound(id)],
        # The title screen's logo and transition mask, its spinner (19 frames) and the level
        # preview's tile sheet (15 tiles).
        *[('Texture2D', id, image([(1, 1)])) for id in (830, 941)],
        *sprite(757, [(4, 4)] * 19),
        ('Texture2D', 800, image([(12, 12)] * 15)),
        *title_screen(), *setup_screen(), *game_options_screen(), *name_screen(), *text_screen(),
        *pages_screen(), *file_screen(), *options_screen(),
        *editor_toolbar(), *editor_toolbox(), *tile_palette(), *theme_picker(), *set_options(),
        *region_screen(), *lobby_screen(), *room_screen(),
    ],
    13: [
        *raw('LodeRunner.Player.dat', 1, b'100=saves\\100.dat\r\n'),
        *raw('Player', 100, bytes(4)),
    ],
}

PLAIN_FILES = {
    2: bytes((i * 73 + 41) % 255 + 1 for i in range(1024)),
    9: level_set([level(n, tiles, [(2, 15)], [guard]) for n, (tiles, guard) in enumerate(ROOMS, 1)]),
    10: level_set([level(n, tiles, [(2, 15), (28, 15)], [guard]) for n, (tiles, guard) in enumerate(ROOMS, 1)]),
}


def string(s):
    data = s.encode()
    assert len(data) < 128
    return bytes([len(data)]) + data


def archive(entries):
    data, offsets, index = bytearray(), {}, []
    for key, id, body, *name in entries:
        if body not in offsets:
            offsets[body] = len(data)
            data += body
        index.append(string(key) + struct.pack('<h', id) + string(name[0] if name else str(id))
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
    # The default language's table, empty: its text shows the numbers.
    os.makedirs(os.path.join(HERE, 'Strings'), exist_ok=True)
    open(os.path.join(HERE, 'Strings', 'EN.txt'), 'w').close()
    # The window icon, read from Content/icon.png next to the program.
    with open(os.path.join(HERE, 'icon.png'), 'wb') as f:
        f.write(png(32, 32))
