/* Stand-in for the game client (a host program that is not rebuilt): built by
   stubs/start.d/40-game.sh as RustClient.exe and "Rust DirectX11.exe" in a stand-in game folder.
   It appends its arguments to launch-args.txt in its own folder, writes
   BepInEx/config/fox-startup-ready.flag three seconds after start when
   BepInEx/plugins/FOX_Startup.png exists (as the game's startup mod does), and runs until ended. */
#include <libgen.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    char self[4096] = {0}, path[4200];
    if (readlink("/proc/self/exe", self, sizeof self - 1) <= 0) return 1;
    char *folder = dirname(self);
    snprintf(path, sizeof path, "%s/launch-args.txt", folder);
    FILE *log = fopen(path, "a");
    if (log) { for (int i = 1; i < argc; i++) fprintf(log, i > 1 ? " %s" : "%s", argv[i]); fputc('\n', log); fclose(log); }
    snprintf(path, sizeof path, "%s/BepInEx/plugins/FOX_Startup.png", folder);
    if (access(path, F_OK) == 0)
    {
        sleep(3);
        snprintf(path, sizeof path, "%s/BepInEx/config", folder);
        mkdir(path, 0755);
        snprintf(path, sizeof path, "%s/BepInEx/config/fox-startup-ready.flag", folder);
        FILE *flag = fopen(path, "w");
        if (flag) fclose(flag);
    }
    for (;;) pause();
}
