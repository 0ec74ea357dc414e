/* Stand-in for smreader.dll (the scanner's QPTIFF reader), with the entry points SMReader.SMReader calls:
 * header, label, macro (preview) and thumbnail read from the QPTIFF with Debian's libtiff (libtiff.so.6).
 * An IFD is found by the <ImageType> of its ImageDescription XML: Thumbnail, Label, Overview (or Macro).
 * Images are returned as packed RGB bytes. Error codes: 0 ok, 2 not identified, 3 read error, 5 not initialised. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <stdint.h>

typedef struct tiff TIFF;
typedef void (*TIFFErrorHandler)(const char *, const char *, va_list);
extern TIFF *TIFFOpen(const char *, const char *);
extern void TIFFClose(TIFF *);
extern int TIFFReadDirectory(TIFF *);
extern int TIFFSetDirectory(TIFF *, uint32_t);
extern int TIFFGetField(TIFF *, uint32_t, ...);
extern int TIFFReadRGBAImageOriented(TIFF *, uint32_t, uint32_t, uint32_t *, int, int);
extern TIFFErrorHandler TIFFSetWarningHandler(TIFFErrorHandler);

typedef struct { void *Handle; } ImageFileObj;

static const char *xml_text(const char *xml, const char *name, char *out, size_t cap)
{
    char open[64]; snprintf(open, sizeof open, "<%s>", name);
    const char *p = xml ? strstr(xml, open) : NULL; if (!p) return NULL;
    p += strlen(open);
    const char *e = strchr(p, '<'); if (!e) return NULL;
    size_t n = (size_t)(e - p) < cap - 1 ? (size_t)(e - p) : cap - 1;
    memcpy(out, p, n); out[n] = 0;
    return out;
}

int InitImageFunc(ImageFileObj *obj, const char *imagePath)
{
    TIFFSetWarningHandler(NULL);
    TIFF *t = TIFFOpen(imagePath, "r");
    if (!t) return 2;
    obj->Handle = t;
    return 0;
}

int CloseImageFileFunc(ImageFileObj *obj)
{
    if (!obj->Handle) return 5;
    TIFFClose(obj->Handle); obj->Handle = NULL;
    return 0;
}

int DeleteImageSteamFunc(ImageFileObj *obj, void **data)
{
    (void)obj; free(*data); *data = NULL;
    return 0;
}

int GetImageHeaderFunc(ImageFileObj *obj, long long *height, long long *width, long long *scale, float *spendTime,
                       char *scanTime, float *capRes, long long *blockSize, char *serialNum)
{
    TIFF *t = obj->Handle; if (!t) return 5;
    if (!TIFFSetDirectory(t, 0)) return 3;
    uint32_t w = 0, h = 0, tw = 0; char *desc = NULL, *date = NULL, v[256];
    TIFFGetField(t, 256, &w); TIFFGetField(t, 257, &h);
    *width = w; *height = h; *blockSize = TIFFGetField(t, 322, &tw) ? tw : 0;
    TIFFGetField(t, 270, &desc);
    *scale = xml_text(desc, "Objective", v, sizeof v) || xml_text(desc, "Magnification", v, sizeof v) ? atol(v) : 0;
    *capRes = xml_text(desc, "MPP", v, sizeof v) ? (float)atof(v) : 0;
    *spendTime = 0;
    scanTime[0] = 0; if (TIFFGetField(t, 306, &date) && date) snprintf(scanTime, 256, "%s", date);
    serialNum[0] = 0; if (xml_text(desc, "InstrumentSerialNumber", v, sizeof v)) snprintf(serialNum, 256, "%s", v);
    return 0;
}

static int read_typed(ImageFileObj *obj, const char *type, const char *alt, void **data, long long *length,
                      long long *width, long long *height)
{
    TIFF *t = obj->Handle; if (!t) return 5;
    *data = NULL; *length = *width = *height = 0;
    if (!TIFFSetDirectory(t, 0)) return 3;
    do {
        char *desc = NULL, v[64];
        TIFFGetField(t, 270, &desc);
        if (!xml_text(desc, "ImageType", v, sizeof v) || (strcasecmp(v, type) && (!alt || strcasecmp(v, alt)))) continue;
        uint32_t w = 0, h = 0; TIFFGetField(t, 256, &w); TIFFGetField(t, 257, &h);
        uint32_t *px = malloc((size_t)w * h * 4);
        if (!px || !TIFFReadRGBAImageOriented(t, w, h, px, 1 /* top-left */, 0)) { free(px); return 3; }
        unsigned char *rgb = malloc((size_t)w * h * 3);
        for (size_t i = 0; i < (size_t)w * h; i++) { rgb[i * 3] = px[i] & 0xFF; rgb[i * 3 + 1] = px[i] >> 8 & 0xFF; rgb[i * 3 + 2] = px[i] >> 16 & 0xFF; }
        free(px);
        *data = rgb; *length = (long long)w * h * 3; *width = w; *height = h;
        return 0;
    } while (TIFFReadDirectory(t));
    return 2;
}

int OpenThumnailFunc(ImageFileObj *obj, void **data, long long *length, long long *width, long long *height)
{ return read_typed(obj, "Thumbnail", NULL, data, length, width, height); }

int OpenLabelFunc(ImageFileObj *obj, void **data, long long *length, long long *width, long long *height)
{ return read_typed(obj, "Label", NULL, data, length, width, height); }

int OpenPreviewFunc(ImageFileObj *obj, void **data, long long *length, long long *width, long long *height)
{ return read_typed(obj, "Overview", "Macro", data, length, width, height); }
