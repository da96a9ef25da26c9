/* Stand-in für FindMimeFromData aus Windows' urlmon.dll: erkennt den Typ am Anfang des Puffers
   und gibt ihn als neu (malloc) angelegten UTF-16 Text zurück. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

static const char *mime_of(const unsigned char *data, uint32_t size)
{
    uint32_t end = size;
    if (size >= 4 && memcmp(data, "%PDF", 4) == 0) return "application/pdf";
    if (size >= 3 && memcmp(data, "\xFF\xD8\xFF", 3) == 0) return "image/pjpeg";
    if (size >= 8 && memcmp(data, "\x89PNG\r\n\x1A\n", 8) == 0) return "image/x-png";
    if (size >= 4 && memcmp(data, "GIF8", 4) == 0) return "image/gif";
    if (size >= 4 && memcmp(data, "PK\x03\x04", 4) == 0) return "application/x-zip-compressed";

    /* Text: jedes Byte vor den Nullen am Ende ist druckbar oder Leerraum */
    while (end > 0 && data[end - 1] == 0) end--;
    for (uint32_t i = 0; i < end; i++)
    {
        if (data[i] == 0 || data[i] == 0x7F || (data[i] < 0x20 && strchr("\t\n\r\f\v", data[i]) == NULL))
            return "application/octet-stream";
    }
    return "text/plain";
}

uint32_t FindMimeFromData(uint32_t pBC, const char *pwzUrl, const unsigned char *pBuffer, uint32_t cbSize,
                          const char *pwzMimeProposed, uint32_t dwMimeFlags, uint16_t **ppwzMimeOut, uint32_t dwReserved)
{
    const char *mime = mime_of(pBuffer, cbSize);
    size_t length = strlen(mime);
    uint16_t *out = malloc((length + 1) * sizeof(uint16_t));
    if (out == NULL) return 0x8007000E; /* E_OUTOFMEMORY */

    for (size_t i = 0; i <= length; i++) out[i] = (unsigned char)mime[i];
    *ppwzMimeOut = out;
    return 0;
}
