# Game: builds the game client stand-in (stubs/game/client.c, a native program, since Mono runs a
# managed .exe as mono itself) as RustClient.exe and "Rust DirectX11.exe" in the stand-in game
# folder stubs/game/Rust (not under the hidden stubs/.run, which Mono's folder picker does not
# list; stubs/game/.gitignore keeps it out of git), with the startup mod's picture
# BepInEx/plugins/FOX_Startup.png.
game="$root/stubs/game/Rust"
mkdir -p "$game/BepInEx/plugins"
gcc -O2 -o "$game/RustClient.exe" "$root/stubs/game/client.c"
cp "$game/RustClient.exe" "$game/Rust DirectX11.exe"
[ -e "$game/BepInEx/plugins/FOX_Startup.png" ] || convert -size 640x360 xc:'#1d120d' -fill '#f07a2c' -pointsize 34 \
  -gravity center -annotate 0 'FOX RUST (stand-in startup picture)' "$game/BepInEx/plugins/FOX_Startup.png" 2>/dev/null || true
