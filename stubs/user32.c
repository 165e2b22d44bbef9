/* Stand-in for MessageBoxW of Windows' user32.dll, built by src/valdabex.csproj as out/libuser32.so,
   which Mono loads for [DllImport("user32.dll")] from LD_LIBRARY_PATH. No window is shown: it writes
   the caption, the kind of box (error for MB_ICONERROR 0x10, information for MB_ICONINFORMATION 0x40)
   and the text, as UTF-8, to standard output, and returns IDOK as if OK had been pressed. */
#include <stdint.h>
#include <stdio.h>

static void put_utf8(const uint16_t *s)
{
    for (; s != NULL && *s != 0; s++)
    {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00);
            s++;
        }
        if (c < 0x80)
        {
            putchar(c);
        }
        else if (c < 0x800)
        {
            putchar(0xC0 | c >> 6);
            putchar(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            putchar(0xE0 | c >> 12);
            putchar(0x80 | (c >> 6 & 0x3F));
            putchar(0x80 | (c & 0x3F));
        }
        else
        {
            putchar(0xF0 | c >> 18);
            putchar(0x80 | (c >> 12 & 0x3F));
            putchar(0x80 | (c >> 6 & 0x3F));
            putchar(0x80 | (c & 0x3F));
        }
    }
}

int MessageBoxW(void *hwnd, const uint16_t *text, const uint16_t *caption, unsigned int type)
{
    const char *kind = (type & 0xF0) == 0x10 ? "error" : (type & 0xF0) == 0x40 ? "information" : "message";
    (void)hwnd;
    putchar('[');
    put_utf8(caption);
    printf("] %s: ", kind);
    put_utf8(text);
    putchar('\n');
    fflush(stdout);
    return 1; /* IDOK */
}
