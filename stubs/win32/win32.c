/* Stand-in for the few Windows API calls FL27Installer makes, on systems without them:
   kernel32 CreateHardLinkW, user32 ReleaseCapture and SendMessage, dwmapi DwmSetWindowAttribute.
   Non-Windows builds write a Mono dllmap beside FL27Installer.exe that points those DLLs here. */
#include <stdint.h>
#include <stdlib.h>
#include <unistd.h>

/* Mono passes CharSet.Unicode strings as UTF-16; link() wants UTF-8. */
static char *utf8(const uint16_t *text)
{
    size_t length = 0, at = 0;
    while (text[length]) length++;
    char *out = malloc(length * 3 + 1);
    if (!out) return NULL;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) out[at++] = (char)c;
        else if (c < 0x800) { out[at++] = (char)(0xC0 | c >> 6); out[at++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[at++] = (char)(0xE0 | c >> 12); out[at++] = (char)(0x80 | (c >> 6 & 0x3F)); out[at++] = (char)(0x80 | (c & 0x3F)); }
        else { out[at++] = (char)(0xF0 | c >> 18); out[at++] = (char)(0x80 | (c >> 12 & 0x3F)); out[at++] = (char)(0x80 | (c >> 6 & 0x3F)); out[at++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[at] = 0;
    return out;
}

/* A real hard link; errno is left for Marshal.GetLastWin32Error. */
int CreateHardLinkW(const uint16_t *fileName, const uint16_t *existingFileName, void *securityAttributes)
{
    (void)securityAttributes;
    char *to = utf8(fileName), *from = utf8(existingFileName);
    int done = to && from && link(from, to) == 0;
    free(to);
    free(from);
    return done;
}

/* Window dragging and rounded corners have no meaning here: both answer success. */
int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(void *window, int message, intptr_t wParam, intptr_t lParam)
{
    (void)window; (void)message; (void)wParam; (void)lParam;
    return 0;
}
int DwmSetWindowAttribute(void *window, int attribute, const void *value, int size)
{
    (void)window; (void)attribute; (void)value; (void)size;
    return 0;
}
