/* Stand-in for DICOME.dll, the native DICOM WSI decoder DicomDecoderInterop binds; written from its callers.
 * Reads DICOM Part-10 files (explicit VR little endian, native or encapsulated pixel data): frame count,
 * frame bytes (an encapsulated JPEG fragment as is, or raw pixels in BGR order), tile positions (per-frame Plane Position
 * or TILED_FULL order) and the metadata the callers read, as JSON. Handles are pointers; -1 = failure. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <stdbool.h>

#define UNDEF 0xFFFFFFFFu

typedef struct { uint16_t g, e; const char *json; size_t off, len; } Str;

typedef struct {
    uint8_t *b; size_t n;
    int frames, rows, cols, spp, totalCols, totalRows, inPerFrame;
    double spacing[2]; int hasSpacing; float volW, volH; int hasVol;
    int *posCol, *posRow, nCol, nRow; double *posX, *posY; int nX, nY;
    size_t pixOff, pixLen; size_t *fragOff; uint32_t *fragLen; int nFrag, encapsulated;
    Str s[14];
} Dcm;

static const Str strTags[14] = {
    {0x0010, 0x0010, "patientName"}, {0x0010, 0x0020, "patientID"}, {0x0020, 0x000D, "studyInstanceUID"},
    {0x0020, 0x000E, "seriesInstanceUID"}, {0x0008, 0x0020, "studyDate"}, {0x0008, 0x0030, "studyTime"},
    {0x0008, 0x0023, "contentDate"}, {0x0008, 0x0033, "contentTime"}, {0x0008, 0x0060, "modality"},
    {0x0008, 0x0070, "manufacturer"}, {0x0008, 0x1090, "manufacturerModelName"}, {0x0018, 0x1000, "deviceSerialNumber"},
    {0x0020, 0x0010, "studyID"}, {0x0008, 0x0050, "accessionNumber"}};

static uint16_t u16(Dcm *d, size_t p) { return (uint16_t)(d->b[p] | d->b[p + 1] << 8); }
static uint32_t u32(Dcm *d, size_t p) { return (uint32_t)u16(d, p) | (uint32_t)u16(d, p + 2) << 16; }
static void seterr(char *err, int sz, const char *m) { if (err && sz > 0) snprintf(err, (size_t)sz, "%s", m); }
static double dsval(Dcm *d, size_t off, size_t len) { char t[64]; size_t n = len < 63 ? len : 63; memcpy(t, d->b + off, n); t[n] = 0; return atof(t); }
#define PUSH(arr, cnt, v) do { arr = realloc(arr, sizeof(*arr) * (cnt + 1)); arr[cnt++] = v; } while (0)

static void value(Dcm *d, uint16_t g, uint16_t e, size_t off, size_t len)
{
    uint32_t t = (uint32_t)g << 16 | e;
    switch (t) {
    case 0x00280008: if (!d->frames) d->frames = (int)dsval(d, off, len); return;
    case 0x00280010: if (!d->rows) d->rows = u16(d, off); return;
    case 0x00280011: if (!d->cols) d->cols = u16(d, off); return;
    case 0x00280002: if (!d->spp) d->spp = u16(d, off); return;
    case 0x00480006: if (!d->totalCols) d->totalCols = (int)u32(d, off); return;
    case 0x00480007: if (!d->totalRows) d->totalRows = (int)u32(d, off); return;
    case 0x00480001: { uint32_t v = u32(d, off); memcpy(&d->volW, &v, 4); d->hasVol = 1; return; }
    case 0x00480002: { uint32_t v = u32(d, off); memcpy(&d->volH, &v, 4); return; }
    case 0x00280030:
        if (!d->hasSpacing) {
            const char *bs = memchr(d->b + off, '\\', len);
            d->spacing[0] = dsval(d, off, len);
            d->spacing[1] = bs ? dsval(d, (size_t)((const uint8_t *)bs - d->b) + 1, len - (size_t)((const uint8_t *)bs - d->b - off) - 1) : d->spacing[0];
            d->hasSpacing = 1;
        }
        return;
    }
    if (d->inPerFrame) {
        if (t == 0x0048021E) PUSH(d->posCol, d->nCol, (int)u32(d, off));
        else if (t == 0x0048021F) PUSH(d->posRow, d->nRow, (int)u32(d, off));
        else if (t == 0x0040072A) PUSH(d->posX, d->nX, dsval(d, off, len));
        else if (t == 0x0040073A) PUSH(d->posY, d->nY, dsval(d, off, len));
    }
    for (int i = 0; i < 14; i++)
        if (d->s[i].g == g && d->s[i].e == e && !d->s[i].len) { d->s[i].off = off; d->s[i].len = len; }
}

/* Walks elements in [pos,end); returns the position after a closing delimiter, or end; (size_t)-1 on error. */
static size_t walk(Dcm *d, size_t pos, size_t end)
{
    while (pos + 8 <= end) {
        uint16_t g = u16(d, pos), e = u16(d, pos + 2);
        if (g == 0xFFFE) {
            uint32_t len = u32(d, pos + 4); pos += 8;
            if (e == 0xE00D || e == 0xE0DD) return pos;
            if (len == UNDEF) pos = walk(d, pos, end);
            else { if (pos + len > end || walk(d, pos, pos + len) == (size_t)-1) return (size_t)-1; pos += len; }
            if (pos == (size_t)-1) return pos;
            continue;
        }
        const char *vr = (const char *)d->b + pos + 4;
        bool lng = !memcmp(vr, "OB", 2) || !memcmp(vr, "OW", 2) || !memcmp(vr, "OF", 2) || !memcmp(vr, "SQ", 2) ||
                   !memcmp(vr, "UT", 2) || !memcmp(vr, "UN", 2) || !memcmp(vr, "UC", 2) || !memcmp(vr, "UR", 2) ||
                   !memcmp(vr, "OD", 2) || !memcmp(vr, "OL", 2) || !memcmp(vr, "OV", 2) || !memcmp(vr, "SV", 2) || !memcmp(vr, "UV", 2);
        if (lng && pos + 12 > end) return (size_t)-1;
        uint32_t len = lng ? u32(d, pos + 8) : u16(d, pos + 6);
        pos += lng ? 12 : 8;
        if (!memcmp(vr, "SQ", 2)) {
            int pf = d->inPerFrame; if (g == 0x5200 && e == 0x9230) d->inPerFrame = 1;
            if (len == UNDEF) pos = walk(d, pos, end);
            else { if (pos + len > end || walk(d, pos, pos + len) == (size_t)-1) return (size_t)-1; pos += len; }
            d->inPerFrame = pf;
            if (pos == (size_t)-1) return pos;
            continue;
        }
        if (g == 0x7FE0 && e == 0x0010 && len == UNDEF) { /* encapsulated: offset table item, then fragments */
            d->encapsulated = 1;
            for (int first = 1; pos + 8 <= end; first = 0) {
                uint16_t ig = u16(d, pos), ie = u16(d, pos + 2); uint32_t il = u32(d, pos + 4); pos += 8;
                if (ig != 0xFFFE || ie == 0xE0DD) break;
                if (pos + il > end) return (size_t)-1;
                if (!first) { int k = d->nFrag; PUSH(d->fragOff, k, pos); PUSH(d->fragLen, d->nFrag, il); }
                pos += il;
            }
            continue;
        }
        if (len == UNDEF || pos + len > end) return (size_t)-1;
        if (g == 0x7FE0 && e == 0x0010) { d->pixOff = pos; d->pixLen = len; }
        else value(d, g, e, pos, len);
        pos += len;
    }
    return pos;
}

static void release(Dcm *d)
{
    free(d->b); free(d->posCol); free(d->posRow); free(d->posX); free(d->posY); free(d->fragOff); free(d->fragLen); free(d);
}

long long OpenDicomFile(const char *filePath, char *errorMsg, int errorMsgSize)
{
    FILE *f = fopen(filePath, "rb");
    if (!f) { seterr(errorMsg, errorMsgSize, "cannot open file"); return -1; }
    Dcm *d = calloc(1, sizeof *d); memcpy(d->s, strTags, sizeof strTags);
    fseeko(f, 0, SEEK_END); d->n = (size_t)ftello(f); fseeko(f, 0, SEEK_SET);
    d->b = malloc(d->n + 8);
    size_t got = fread(d->b, 1, d->n, f); fclose(f);
    if (got != d->n || d->n < 132 + 8 || memcmp(d->b + 128, "DICM", 4)) { seterr(errorMsg, errorMsgSize, "not a DICOM Part-10 file"); release(d); return -1; }
    /* meta group: transfer syntax must be explicit VR little endian (or an encapsulated one built on it) */
    char ts[65] = {0};
    for (size_t p = 132; p + 8 <= d->n && u16(d, p) == 0x0002;) {
        uint32_t len = !memcmp(d->b + p + 4, "OB", 2) ? u32(d, p + 8) : u16(d, p + 6);
        size_t h = !memcmp(d->b + p + 4, "OB", 2) ? 12 : 8;
        if (u16(d, p + 2) == 0x0010 && len < 65) memcpy(ts, d->b + p + h, len);
        p += h + len;
    }
    if (!strcmp(ts, "1.2.840.10008.1.2") || !strcmp(ts, "1.2.840.10008.1.2.2")) {
        seterr(errorMsg, errorMsgSize, "unsupported transfer syntax (implicit VR or big endian)"); release(d); return -1;
    }
    if (walk(d, 132, d->n) == (size_t)-1) { seterr(errorMsg, errorMsgSize, "truncated or malformed DICOM data set"); release(d); return -1; }
    if (!d->pixOff && !d->nFrag) { seterr(errorMsg, errorMsgSize, "no pixel data"); release(d); return -1; }
    if (!d->frames) d->frames = 1;
    if (!d->spp) d->spp = 1;
    return (long long)(intptr_t)d;
}

int CloseDicomFile(long long h) { if (h <= 0) return -1; release((Dcm *)(intptr_t)h); return 0; }
int GetDicomNumberOfFrames(long long h) { return h > 0 ? ((Dcm *)(intptr_t)h)->frames : -1; }

int ReadDicomFrame(long long h, int frameIndex, uint8_t *imageData, int *imageDataSize, int *width, int *height,
                   int *channels, char *errorMsg, int errorMsgSize)
{
    *width = *height = *channels = 0;
    if (h <= 0) { seterr(errorMsg, errorMsgSize, "invalid handle"); return -1; }
    Dcm *d = (Dcm *)(intptr_t)h;
    if (frameIndex < 0 || frameIndex >= d->frames) { seterr(errorMsg, errorMsgSize, "frame index out of range"); return -1; }
    size_t off, len;
    if (d->encapsulated) {
        if (frameIndex >= d->nFrag) { seterr(errorMsg, errorMsgSize, "missing fragment"); return -1; }
        off = d->fragOff[frameIndex]; len = d->fragLen[frameIndex];
    } else {
        len = (size_t)d->rows * d->cols * d->spp; off = d->pixOff + len * (size_t)frameIndex;
        if (off + len > d->pixOff + d->pixLen) { seterr(errorMsg, errorMsgSize, "pixel data truncated"); return -1; }
    }
    *width = d->cols; *height = d->rows; *channels = d->spp;
    if (!imageData) { *imageDataSize = (int)len; return 0; }
    if (*imageDataSize < (int)len) { seterr(errorMsg, errorMsgSize, "buffer too small"); return -1; }
    memcpy(imageData, d->b + off, len); *imageDataSize = (int)len;
    if (!d->encapsulated && d->spp == 3) /* native frames are stored RGB; the callers copy them into BGR Mats */
        for (size_t i = 0; i + 2 < len; i += 3) { uint8_t t = imageData[i]; imageData[i] = imageData[i + 2]; imageData[i + 2] = t; }
    return 0;
}

int ReadDicomTileInfo(long long h, int frameIndex, int *row, int *col, int *level, int *offsetX, int *offsetY,
                      double *positionX, double *positionY, int *width, int *height, char *errorMsg, int errorMsgSize)
{
    *row = *col = *offsetX = *offsetY = *width = *height = -1; *level = 0; *positionX = *positionY = 0;
    if (h <= 0) { seterr(errorMsg, errorMsgSize, "invalid handle"); return -1; }
    Dcm *d = (Dcm *)(intptr_t)h;
    if (!d->totalCols || !d->totalRows) { seterr(errorMsg, errorMsgSize, d->frames == 1 ? "single frame file" : "no total pixel matrix"); return -1; }
    if (frameIndex < 0 || frameIndex >= d->frames || d->cols <= 0 || d->rows <= 0) { seterr(errorMsg, errorMsgSize, "frame index out of range"); return -1; }
    if (frameIndex < d->nCol && frameIndex < d->nRow) {
        *offsetX = d->posCol[frameIndex] - 1; *offsetY = d->posRow[frameIndex] - 1;
    } else { /* TILED_FULL: frames in row-major order over the total pixel matrix */
        int across = (d->totalCols + d->cols - 1) / d->cols;
        *offsetX = frameIndex % across * d->cols; *offsetY = frameIndex / across * d->rows;
    }
    *col = *offsetX / d->cols; *row = *offsetY / d->rows;
    if (frameIndex < d->nX) *positionX = d->posX[frameIndex];
    if (frameIndex < d->nY) *positionY = d->posY[frameIndex];
    *width = d->cols; *height = d->rows;
    return 0;
}

int ReadDicomMetadata(long long h, char *metadataJson, int *metadataJsonSize, char *errorMsg, int errorMsgSize)
{
    if (h <= 0) { seterr(errorMsg, errorMsgSize, "invalid handle"); return -1; }
    Dcm *d = (Dcm *)(intptr_t)h;
    size_t cap = 4096, n = 0; char *j = malloc(cap);
#define OUT(...) do { int k = snprintf(j + n, cap - n, __VA_ARGS__); if ((size_t)k >= cap - n) { cap = cap * 2 + (size_t)k; j = realloc(j, cap); snprintf(j + n, cap - n, __VA_ARGS__); } n += (size_t)k; } while (0)
    OUT("{\"rows\":%d,\"columns\":%d,\"numberOfFrames\":%d,\"samplesPerPixel\":%d", d->rows, d->cols, d->frames, d->spp);
    if (d->totalCols && d->totalRows) OUT(",\"totalPixelMatrixRows\":%d,\"totalPixelMatrixColumns\":%d", d->totalRows, d->totalCols);
    if (d->hasSpacing) OUT(",\"PixelSpacing\":[%.10g,%.10g],\"pixelSpacingX\":%.10g,\"pixelSpacingY\":%.10g",
                           d->spacing[0], d->spacing[1], d->spacing[1], d->spacing[0]);
    if (d->hasVol) OUT(",\"ImagedVolumeWidth\":%.10g,\"ImagedVolumeHeight\":%.10g", d->volW, d->volH);
    for (int i = 0; i < 14; i++) {
        if (!d->s[i].len) continue;
        size_t len = d->s[i].len;
        while (len && (d->b[d->s[i].off + len - 1] == ' ' || d->b[d->s[i].off + len - 1] == 0)) len--;
        OUT(",\"%s\":\"", d->s[i].json);
        for (size_t k = 0; k < len; k++) {
            char c = (char)d->b[d->s[i].off + k];
            if (c == '"' || c == '\\') OUT("\\%c", c); else if ((unsigned char)c >= 0x20) OUT("%c", c);
        }
        OUT("\"");
    }
    OUT("}");
    int ok = (int)n < *metadataJsonSize;
    if (ok) memcpy(metadataJson, j, n + 1); else seterr(errorMsg, errorMsgSize, "metadata buffer too small");
    *metadataJsonSize = (int)n; free(j);
    return ok ? 0 : -1;
}

