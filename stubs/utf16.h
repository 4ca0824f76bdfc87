/* UTF-16 to UTF-8, shared by the native stand-ins: Mono hands CharSet.Unicode strings over as UTF-16. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t wchar16;

/* UTF-16 (n units, or up to a 0 when n < 0) to a new UTF-8 string. */
static char *utf16_to_utf8(const wchar16 *s, long n)
{
    long len = 0, o = 0;
    if (!s)
        return strdup("");
    if (n < 0)
        while (s[len]) len++;
    else
        len = n;
    char *out = malloc(len * 3 + 1);
    for (long i = 0; i < len && s[i]; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < len)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) out[o++] = c;
        else if (c < 0x800) { out[o++] = 0xC0 | (c >> 6); out[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[o++] = 0xE0 | (c >> 12); out[o++] = 0x80 | ((c >> 6) & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
        else { out[o++] = 0xF0 | (c >> 18); out[o++] = 0x80 | ((c >> 12) & 0x3F); out[o++] = 0x80 | ((c >> 6) & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
    }
    out[o] = 0;
    return out;
}
