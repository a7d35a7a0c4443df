/*
 * Stand-in for Windows' kernel32.dll on Linux, for the tests only: the two INI functions that
 * Data/IniHelper.cs imports (GetPrivateProfileStringW and WritePrivateProfileStringW, called with
 * CharSet.Unicode under their plain names). It works on the real INI file: sections and keys are
 * found case-insensitively, a file with a UTF-16LE byte-order mark is read and written as UTF-16LE,
 * any other file as UTF-8. Built by the test project into its output as libkernel32.dll.so, the
 * name .NET probes on Linux for "kernel32.dll". Not part of the Windows program.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t wchar16;

typedef struct { wchar16 *text; size_t length; int utf16; int utf8Bom; } IniFile;

static size_t Length16(const wchar16 *s) { size_t n = 0; while (s && s[n]) n++; return n; }

static wchar16 Lower(wchar16 c)
{
    if ((c >= 'A' && c <= 'Z') || (c >= 0xC0 && c <= 0xDE && c != 0xD7)) return (wchar16)(c + 32);
    return c;
}

static int SameText(const wchar16 *a, size_t aLength, const wchar16 *b)
{
    size_t bLength = Length16(b);
    if (aLength != bLength) return 0;
    for (size_t i = 0; i < aLength; i++) if (Lower(a[i]) != Lower(b[i])) return 0;
    return 1;
}

/* UTF-16 path to UTF-8, for fopen. */
static char *PathUtf8(const wchar16 *path)
{
    size_t n = Length16(path);
    char *out = malloc(n * 3 + 1), *p = out;
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = path[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) { c = 0x10000 + ((c - 0xD800) << 10) + (path[i + 1] - 0xDC00); i++; }
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 63)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 63)); *p++ = (char)(0x80 | (c & 63)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 63)); *p++ = (char)(0x80 | (c >> 6 & 63)); *p++ = (char)(0x80 | (c & 63)); }
    }
    *p = 0;
    return out;
}

/* Reads the whole file into UTF-16 text. Returns 0 when the file cannot be read. */
static int Load(const wchar16 *path, IniFile *ini)
{
    memset(ini, 0, sizeof *ini);
    char *name = PathUtf8(path);
    FILE *f = name ? fopen(name, "rb") : NULL;
    free(name);
    if (!f) return 0;
    unsigned char *bytes = NULL; size_t size = 0, capacity = 0, read;
    do
    {
        if (size + 4096 > capacity) { capacity = capacity * 2 + 4096; bytes = realloc(bytes, capacity); }
        read = fread(bytes + size, 1, 4096, f); size += read;
    } while (read > 0);
    fclose(f);
    ini->text = malloc((size + 1) * sizeof(wchar16));
    if (size >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE)
    {
        ini->utf16 = 1;
        for (size_t i = 2; i + 1 < size; i += 2) ini->text[ini->length++] = (wchar16)(bytes[i] | bytes[i + 1] << 8);
    }
    else
    {
        size_t i = 0;
        if (size >= 3 && bytes[0] == 0xEF && bytes[1] == 0xBB && bytes[2] == 0xBF) { ini->utf8Bom = 1; i = 3; }
        while (i < size)
        {
            uint32_t c = bytes[i++]; int more = 0;
            if (c >= 0xF0) { c &= 7; more = 3; } else if (c >= 0xE0) { c &= 15; more = 2; } else if (c >= 0xC0) { c &= 31; more = 1; }
            while (more-- > 0 && i < size) c = c << 6 | (bytes[i++] & 63);
            if (c >= 0x10000) { c -= 0x10000; ini->text[ini->length++] = (wchar16)(0xD800 + (c >> 10)); c = 0xDC00 + (c & 0x3FF); }
            ini->text[ini->length++] = (wchar16)c;
        }
    }
    free(bytes);
    return 1;
}

static int Save(const wchar16 *path, const IniFile *ini)
{
    char *name = PathUtf8(path);
    FILE *f = name ? fopen(name, "wb") : NULL;
    free(name);
    if (!f) return 0;
    int ok = 1;
    if (ini->utf16)
    {
        ok &= fputc(0xFF, f) != EOF && fputc(0xFE, f) != EOF;
        for (size_t i = 0; i < ini->length; i++) ok &= fputc(ini->text[i] & 255, f) != EOF && fputc(ini->text[i] >> 8, f) != EOF;
    }
    else
    {
        if (ini->utf8Bom) ok &= fwrite("\xEF\xBB\xBF", 1, 3, f) == 3;
        for (size_t i = 0; i < ini->length; i++)
        {
            uint32_t c = ini->text[i];
            if (c >= 0xD800 && c < 0xDC00 && i + 1 < ini->length) { c = 0x10000 + ((c - 0xD800) << 10) + (ini->text[i + 1] - 0xDC00); i++; }
            unsigned char out[4]; int n;
            if (c < 0x80) { out[0] = (unsigned char)c; n = 1; }
            else if (c < 0x800) { out[0] = (unsigned char)(0xC0 | c >> 6); out[1] = (unsigned char)(0x80 | (c & 63)); n = 2; }
            else if (c < 0x10000) { out[0] = (unsigned char)(0xE0 | c >> 12); out[1] = (unsigned char)(0x80 | (c >> 6 & 63)); out[2] = (unsigned char)(0x80 | (c & 63)); n = 3; }
            else { out[0] = (unsigned char)(0xF0 | c >> 18); out[1] = (unsigned char)(0x80 | (c >> 12 & 63)); out[2] = (unsigned char)(0x80 | (c >> 6 & 63)); out[3] = (unsigned char)(0x80 | (c & 63)); n = 4; }
            ok &= fwrite(out, 1, (size_t)n, f) == (size_t)n;
        }
    }
    return fclose(f) == 0 && ok;
}

static int Blank(wchar16 c) { return c == ' ' || c == '\t'; }

/* One line of the file: [start, end) without its line break, next = start of the following line. */
static size_t LineEnd(const IniFile *ini, size_t start, size_t *next)
{
    size_t end = start;
    while (end < ini->length && ini->text[end] != '\n' && ini->text[end] != '\r') end++;
    *next = end;
    if (*next < ini->length && ini->text[*next] == '\r') (*next)++;
    if (*next < ini->length && ini->text[*next] == '\n') (*next)++;
    return end;
}

static void Trim(const wchar16 *text, size_t *start, size_t *end)
{
    while (*start < *end && Blank(text[*start])) (*start)++;
    while (*end > *start && Blank(text[*end - 1])) (*end)--;
}

/*
 * Finds the section and, in it, the key. sectionEnd is where the section's last non-empty line ends
 * (or the section header's end); keyLine and keyLineEnd bound the key's line, valueStart and valueEnd its value.
 * Returns 0 when the section is missing, 1 when only the section is found, 2 when the key is found.
 */
static int Find(const IniFile *ini, const wchar16 *section, const wchar16 *key, size_t *sectionEnd,
    size_t *keyLine, size_t *keyLineEnd, size_t *valueStart, size_t *valueEnd)
{
    int inSection = 0, found = 0;
    size_t next;
    for (size_t start = 0; start < ini->length; start = next)
    {
        size_t end = LineEnd(ini, start, &next), s = start, e = end;
        Trim(ini->text, &s, &e);
        if (s < e && ini->text[s] == '[')
        {
            size_t close = s + 1;
            while (close < e && ini->text[close] != ']') close++;
            size_t ns = s + 1, ne = close;
            Trim(ini->text, &ns, &ne);
            if (inSection) return found;
            inSection = SameText(ini->text + ns, ne - ns, section);
            if (inSection) { found = 1; *sectionEnd = end; }
            continue;
        }
        if (!inSection || s == e || ini->text[s] == ';') continue;
        *sectionEnd = end;
        size_t equals = s;
        while (equals < e && ini->text[equals] != '=') equals++;
        if (equals == e) continue;
        size_t ks = s, ke = equals;
        Trim(ini->text, &ks, &ke);
        if (!SameText(ini->text + ks, ke - ks, key)) continue;
        *keyLine = start; *keyLineEnd = end; *valueStart = equals + 1; *valueEnd = e;
        Trim(ini->text, valueStart, valueEnd);
        return 2;
    }
    return found;
}

int GetPrivateProfileString(const wchar16 *section, const wchar16 *key, const wchar16 *fallback,
    wchar16 *buffer, int size, const wchar16 *path)
{
    if (!buffer || size <= 0) return 0;
    IniFile ini;
    const wchar16 *value = fallback;
    size_t length = Length16(fallback), sectionEnd, keyLine, keyLineEnd, valueStart, valueEnd;
    int loaded = Load(path, &ini);
    if (loaded && section && key && Find(&ini, section, key, &sectionEnd, &keyLine, &keyLineEnd, &valueStart, &valueEnd) == 2)
    {
        value = ini.text + valueStart; length = valueEnd - valueStart;
    }
    if (length > (size_t)size - 1) length = (size_t)size - 1;
    if (value) memcpy(buffer, value, length * sizeof(wchar16));
    buffer[length] = 0;
    free(ini.text);
    return (int)length;
}

int WritePrivateProfileString(const wchar16 *section, const wchar16 *key, const wchar16 *value, const wchar16 *path)
{
    if (!section || !key || !path) { errno = EINVAL; return 0; }
    IniFile ini;
    if (!Load(path, &ini)) ini.text = NULL;
    size_t sectionEnd = 0, keyLine = 0, keyLineEnd = 0, valueStart, valueEnd;
    int where = ini.text ? Find(&ini, section, key, &sectionEnd, &keyLine, &keyLineEnd, &valueStart, &valueEnd) : 0;
    size_t sectionLength = Length16(section), keyLength = Length16(key), valueLength = Length16(value);
    /* New text: "key=value", preceded by a line break and "[section]" line where needed. */
    wchar16 *insert = malloc((sectionLength + keyLength + valueLength + 16) * sizeof(wchar16));
    size_t n = 0, from, to;
    static const wchar16 CrLf[] = { '\r', '\n' };
    if (where == 2) { from = keyLine; to = keyLineEnd; }
    else if (where == 1) { from = to = sectionEnd; memcpy(insert, CrLf, sizeof CrLf); n = 2; }
    else
    {
        from = to = ini.length;
        if (ini.length > 0 && ini.text[ini.length - 1] != '\n') { memcpy(insert, CrLf, sizeof CrLf); n = 2; }
        insert[n++] = '['; memcpy(insert + n, section, sectionLength * sizeof(wchar16)); n += sectionLength; insert[n++] = ']';
        memcpy(insert + n, CrLf, sizeof CrLf); n += 2;
    }
    memcpy(insert + n, key, keyLength * sizeof(wchar16)); n += keyLength; insert[n++] = '=';
    memcpy(insert + n, value, valueLength * sizeof(wchar16)); n += valueLength;
    if (where == 0) { memcpy(insert + n, CrLf, sizeof CrLf); n += 2; }
    IniFile out = ini;
    out.length = ini.length - (to - from) + n;
    out.text = malloc((out.length + 1) * sizeof(wchar16));
    if (from) memcpy(out.text, ini.text, from * sizeof(wchar16));
    memcpy(out.text + from, insert, n * sizeof(wchar16));
    if (ini.length > to) memcpy(out.text + from + n, ini.text + to, (ini.length - to) * sizeof(wchar16));
    int ok = Save(path, &out);
    free(insert); free(out.text); free(ini.text);
    return ok;
}
