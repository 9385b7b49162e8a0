/* Stand-in for the native logger VisionBoostLogger.dll, for running the managed logger on Linux.
   Appends each entry, "Level: message", to the file named by VISION_LOG_FILE, else to stderr. */
#include <stdio.h>
#include <stdlib.h>

static const char *level_names[] = { "Debug", "Info", "Warning", "Error", "App" };

void VisionLogMessage(const char *msg, int level)
{
    const char *path = getenv("VISION_LOG_FILE");
    FILE *out = path && *path ? fopen(path, "a") : NULL;
    fprintf(out ? out : stderr, "%s: %s\n", level >= 0 && level < 5 ? level_names[level] : "Unknown", msg);
    if (out)
        fclose(out);
}
