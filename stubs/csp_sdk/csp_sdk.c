/* Stand-in for libcsp_sdk.dll, the CSP slide writer SDK (no package provides it).
 * Entry points as d-converter declares them (003_dconverter/src/SvsToCsp/CspNative.cs, Cdecl).
 * Writes the MEDIC/CSP layout that 004's managed CspRawReader parses
 * (004_OpenSlideSharpBruTile/src/CSPSlide/CspRawReader.cs):
 *   128-byte header "MEDIC", u16 offset size at byte 12 (64 here);
 *   then entries: u16 uid-hi, u16 uid-lo, u16 data type, u64 value count, u64 value length, value bytes;
 *   data type 0x000E is a sequence whose value holds `count` child entries.
 * File order: header, PIXEL_DATA (associated JPEGs and tile JPEGs as they arrive), then on flush
 * EQUIPMENT, one ASSOCIATED_IMAGE per associated image, MULTI_SCAN_RESULT (scan configuration, ROIs,
 * one frame per pyramid level with its tile infos). Offsets in the metadata are relative to the start of the
 * pixel data. Level-0 tiles are stored as the caller encoded them (JPEG); on flush the lower levels are made
 * with libjpeg, each `downsamplingRatio` times smaller than the one above (box average), until a level fits
 * in one tile. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>
#include <setjmp.h>
#include <jpeglib.h>

#define UID_EQUIPMENT 0x00010001u
#define UID_MANUFACTURER 0x00010002u
#define UID_MODEL_NAME 0x00010003u
#define UID_SERIAL_NUMBER 0x00010004u
#define UID_SOFTWARE_VERSION 0x00010005u
#define UID_ASSOCIATED_IMAGE 0x00020001u
#define UID_IMAGE_TYPE 0x00020002u
#define UID_IMAGE_WIDTH 0x00020003u
#define UID_IMAGE_HEIGHT 0x00020004u
#define UID_IMAGE_DATA_OFFSET 0x00020005u
#define UID_IMAGE_DATA_LENGTH 0x00020006u
#define UID_MULTI_IMAGE_INFO 0x00020009u
#define UID_IMAGE_INFO 0x0002000Au
#define UID_IMAGE_ID 0x0002000Bu
#define UID_ROI_INFO 0x0002000Cu
#define UID_MULTI_FRAME_INFO 0x0002001Eu
#define UID_FRAME_INFO 0x0002001Fu
#define UID_FRAME_ID 0x00020020u
#define UID_FRAME_RATIO 0x00020021u
#define UID_FRAME_WIDTH 0x00020022u
#define UID_FRAME_HEIGHT 0x00020023u
#define UID_MULTI_TILE_INFO 0x00020024u
#define UID_TILE_INFO 0x00020025u
#define UID_PIXEL_DATA 0x00030001u
#define UID_SCAN_CONFIGURATION 0x00040001u
#define UID_SLICE_BASIC_WIDTH 0x00040007u
#define UID_SLICE_BASIC_HEIGHT 0x00040008u
#define UID_SCAN_RATIO 0x00040009u
#define UID_SCAN_MPP 0x0004000Au
#define UID_MULTI_SCAN_RESULT 0x00050001u
#define UID_SCAN_RESULT 0x00050002u
#define UID_DOWNSAMPLING_MODE 0x00060001u
#define UID_DOWNSAMPLING_RATIO 0x00060002u

#define DT_U8 0x0001
#define DT_U32 0x0005
#define DT_U64 0x0007
#define DT_F32 0x0009
#define DT_STRING 0x000B
#define DT_BYTES 0x000C
#define DT_SEQUENCE 0x000E

#define HEADER_SIZE 128
#define ENTRY_HEADER_SIZE 22

#define PYRAMID_JPEG_QUALITY 85

#define CSP_OK 0
#define CSP_ERR_HANDLE (-1)
#define CSP_ERR_ARG (-2)
#define CSP_ERR_IO (-3)
#define CSP_ERR_STATE (-4)
#define CSP_ERR_MEMORY (-5)

#pragma pack(push, 4)
typedef struct {
    uint32_t tileWidth, tileHeight, imageWidth, imageHeight;
    float scanRatio;
    uint8_t downsamplingMode;
    uint8_t pad[3];
    float downsamplingRatio;
    float mpp;
} CspConfig;
#pragma pack(pop)

typedef struct {
    uint32_t x, y, width, height;
    const uint8_t *data;
    uint32_t dataLen;
} CspImageInfo;

typedef struct {
    char manufacturer[256], modelName[256], serialNumber[256], softwareVersion[256];
} CspScannerInfo;

typedef struct { uint32_t level, x, y, w, h; uint64_t offset, length; } Tile;
typedef struct { uint8_t type; uint32_t w, h; uint64_t offset, length; } Assoc;
typedef struct { uint32_t x, y, w, h; } Roi;

typedef struct {
    FILE *fp;
    pthread_mutex_t lock;
    uint64_t pixelLength; /* bytes written into PIXEL_DATA so far */
    long pixelLengthPos;  /* file position of PIXEL_DATA's length field */
    long pixelStart;      /* file position of the pixel data */
    int hasEquip, hasConfig, flushed;
    CspScannerInfo equip;
    CspConfig config;
    Tile *tiles; size_t tileCount, tileCap;
    uint32_t levelCount;
    Assoc assoc[3];
    Roi *rois; size_t roiCount, roiCap;
} CspWriter;

typedef struct { uint8_t *p; size_t len, cap; int failed; } Buf;

static void buf_put(Buf *b, const void *data, size_t n) {
    if (b->failed) return;
    if (b->len + n > b->cap) {
        size_t cap = b->cap ? b->cap : 256;
        while (cap < b->len + n) cap *= 2;
        uint8_t *p = realloc(b->p, cap);
        if (!p) { b->failed = 1; return; }
        b->p = p; b->cap = cap;
    }
    memcpy(b->p + b->len, data, n);
    b->len += n;
}

static void le16(uint8_t *p, uint16_t v) { p[0] = (uint8_t)v; p[1] = (uint8_t)(v >> 8); }
static void le32(uint8_t *p, uint32_t v) { for (int i = 0; i < 4; i++) p[i] = (uint8_t)(v >> (8 * i)); }
static void le64(uint8_t *p, uint64_t v) { for (int i = 0; i < 8; i++) p[i] = (uint8_t)(v >> (8 * i)); }

static void entry_header(uint8_t *h, uint32_t uid, uint16_t dt, uint64_t count, uint64_t length) {
    le16(h, (uint16_t)(uid >> 16));
    le16(h + 2, (uint16_t)uid);
    le16(h + 4, dt);
    le64(h + 6, count);
    le64(h + 14, length);
}

static void put_entry(Buf *b, uint32_t uid, uint16_t dt, uint64_t count, const void *value, size_t len) {
    uint8_t h[ENTRY_HEADER_SIZE];
    entry_header(h, uid, dt, count, len);
    buf_put(b, h, sizeof h);
    if (len) buf_put(b, value, len);
}

static void put_u32(Buf *b, uint32_t uid, uint32_t v) { uint8_t x[4]; le32(x, v); put_entry(b, uid, DT_U32, 1, x, 4); }
static void put_u64(Buf *b, uint32_t uid, uint64_t v) { uint8_t x[8]; le64(x, v); put_entry(b, uid, DT_U64, 1, x, 8); }
static void put_u8(Buf *b, uint32_t uid, uint8_t v) { put_entry(b, uid, DT_U8, 1, &v, 1); }
static void put_f32(Buf *b, uint32_t uid, float v) { uint32_t u; memcpy(&u, &v, 4); uint8_t x[4]; le32(x, u); put_entry(b, uid, DT_F32, 1, x, 4); }

static void put_string(Buf *b, uint32_t uid, const char *s, size_t max) {
    size_t n = strnlen(s, max);
    put_entry(b, uid, DT_STRING, n, s, n);
}

/* child entries are already in `children`; `count` is their number */
static void put_sequence(Buf *b, uint32_t uid, uint64_t count, Buf *children) {
    if (children->failed) b->failed = 1;
    put_entry(b, uid, DT_SEQUENCE, count, children->p, children->len);
    free(children->p);
    memset(children, 0, sizeof *children);
}

static int append_pixels(CspWriter *w, const uint8_t *data, uint32_t len, uint64_t *offset) {
    if (fseek(w->fp, 0, SEEK_END) != 0) return CSP_ERR_IO;
    if (fwrite(data, 1, len, w->fp) != len) return CSP_ERR_IO;
    *offset = w->pixelLength;
    w->pixelLength += len;
    return CSP_OK;
}

void *GetCspWriter(const char *fileName, uint32_t parallelNum) {
    (void)parallelNum; /* tiles arrive encoded: nothing to spread over threads */
    if (!fileName || !*fileName) return NULL;
    CspWriter *w = calloc(1, sizeof *w);
    if (!w) return NULL;
    w->fp = fopen(fileName, "wb+");
    if (!w->fp) { free(w); return NULL; }
    pthread_mutex_init(&w->lock, NULL);

    uint8_t header[HEADER_SIZE] = { 'M', 'E', 'D', 'I', 'C' };
    le16(header + 12, 64);
    uint8_t pixelHeader[ENTRY_HEADER_SIZE];
    entry_header(pixelHeader, UID_PIXEL_DATA, DT_BYTES, 1, 0);
    w->pixelLengthPos = HEADER_SIZE + 14;
    w->pixelStart = HEADER_SIZE + ENTRY_HEADER_SIZE;
    if (fwrite(header, 1, sizeof header, w->fp) != sizeof header ||
        fwrite(pixelHeader, 1, sizeof pixelHeader, w->fp) != sizeof pixelHeader) {
        fclose(w->fp);
        pthread_mutex_destroy(&w->lock);
        free(w);
        return NULL;
    }
    return w;
}

void DestroyCspWriter(void *fp) {
    CspWriter *w = fp;
    if (!w) return;
    if (w->fp) fclose(w->fp);
    pthread_mutex_destroy(&w->lock);
    free(w->tiles);
    free(w->rois);
    free(w);
}

int CspWriteEquipInfo(void *fp, const CspScannerInfo *info) {
    CspWriter *w = fp;
    if (!w) return CSP_ERR_HANDLE;
    if (!info) return CSP_ERR_ARG;
    pthread_mutex_lock(&w->lock);
    w->equip = *info;
    w->hasEquip = 1;
    pthread_mutex_unlock(&w->lock);
    return CSP_OK;
}

static int write_assoc(void *fp, uint8_t type, uint32_t width, uint32_t height, uint32_t dataLen, const uint8_t *data) {
    CspWriter *w = fp;
    if (!w) return CSP_ERR_HANDLE;
    if (!data || dataLen == 0 || width == 0 || height == 0) return CSP_ERR_ARG;
    pthread_mutex_lock(&w->lock);
    int rc = w->flushed ? CSP_ERR_STATE : CSP_OK;
    uint64_t offset = 0;
    if (rc == CSP_OK) rc = append_pixels(w, data, dataLen, &offset);
    if (rc == CSP_OK) {
        Assoc a = { type, width, height, offset, dataLen };
        w->assoc[type] = a;
    }
    pthread_mutex_unlock(&w->lock);
    return rc;
}

/* associated image types as the reader files them: 0 label, 1 macro/preview, 2 thumbnail */
int CspWriteLabelImg(void *fp, uint32_t width, uint32_t height, uint32_t dataLen, const uint8_t *data) {
    return write_assoc(fp, 0, width, height, dataLen, data);
}

int CspWritePrevImg(void *fp, uint32_t width, uint32_t height, uint32_t dataLen, const uint8_t *data) {
    return write_assoc(fp, 1, width, height, dataLen, data);
}

int CspWriteThumbImg(void *fp, uint32_t width, uint32_t height, uint32_t dataLen, const uint8_t *data) {
    return write_assoc(fp, 2, width, height, dataLen, data);
}

int CspSetScanConfig(void *fp, const CspConfig *cfg) {
    CspWriter *w = fp;
    if (!w) return CSP_ERR_HANDLE;
    if (!cfg || cfg->tileWidth == 0 || cfg->tileHeight == 0 || cfg->imageWidth == 0 || cfg->imageHeight == 0)
        return CSP_ERR_ARG;
    pthread_mutex_lock(&w->lock);
    w->config = *cfg;
    w->hasConfig = 1;
    pthread_mutex_unlock(&w->lock);
    return CSP_OK;
}

int CspAddRoiInfo(void *fp, uint32_t x, uint32_t y, uint32_t width, uint32_t height) {
    CspWriter *w = fp;
    if (!w) return CSP_ERR_HANDLE;
    if (width == 0 || height == 0) return CSP_ERR_ARG;
    pthread_mutex_lock(&w->lock);
    int rc = CSP_OK;
    if (w->roiCount == w->roiCap) {
        size_t cap = w->roiCap ? w->roiCap * 2 : 4;
        Roi *p = realloc(w->rois, cap * sizeof *p);
        if (p) { w->rois = p; w->roiCap = cap; } else rc = CSP_ERR_MEMORY;
    }
    if (rc == CSP_OK) {
        Roi r = { x, y, width, height };
        w->rois[w->roiCount++] = r;
    }
    pthread_mutex_unlock(&w->lock);
    return rc;
}

static int add_tile(CspWriter *w, uint32_t level, uint32_t x, uint32_t y, uint32_t width, uint32_t height,
                    const uint8_t *data, uint32_t len) {
    if (w->tileCount == w->tileCap) {
        size_t cap = w->tileCap ? w->tileCap * 2 : 256;
        Tile *p = realloc(w->tiles, cap * sizeof *p);
        if (!p) return CSP_ERR_MEMORY;
        w->tiles = p;
        w->tileCap = cap;
    }
    uint64_t offset = 0;
    int rc = append_pixels(w, data, len, &offset);
    if (rc == CSP_OK) {
        Tile t = { level, x, y, width, height, offset, len };
        w->tiles[w->tileCount++] = t;
    }
    return rc;
}

int CspWriteImageSingle(void *fp, const CspImageInfo *tile) {
    CspWriter *w = fp;
    if (!w) return CSP_ERR_HANDLE;
    if (!tile || !tile->data || tile->dataLen == 0 || tile->width == 0 || tile->height == 0) return CSP_ERR_ARG;
    pthread_mutex_lock(&w->lock);
    int rc = w->flushed ? CSP_ERR_STATE : CSP_OK;
    if (rc == CSP_OK) rc = add_tile(w, 0, tile->x, tile->y, tile->width, tile->height, tile->data, tile->dataLen);
    pthread_mutex_unlock(&w->lock);
    return rc;
}

/* ---- pyramid: level n+1 from level n, tile by tile ---- */

struct jpeg_error_jmp { struct jpeg_error_mgr mgr; jmp_buf jump; };

static void jpeg_error_longjmp(j_common_ptr cinfo) {
    longjmp(((struct jpeg_error_jmp *)cinfo->err)->jump, 1);
}

/* decodes a JPEG into a malloc'd RGB buffer; NULL when it is not a readable JPEG */
static uint8_t *decode_rgb(const uint8_t *data, unsigned long len, uint32_t *width, uint32_t *height) {
    struct jpeg_decompress_struct cinfo;
    struct jpeg_error_jmp err;
    uint8_t *volatile rgb = NULL;
    cinfo.err = jpeg_std_error(&err.mgr);
    err.mgr.error_exit = jpeg_error_longjmp;
    if (setjmp(err.jump)) {
        jpeg_destroy_decompress(&cinfo);
        free(rgb);
        return NULL;
    }
    jpeg_create_decompress(&cinfo);
    jpeg_mem_src(&cinfo, data, len);
    jpeg_read_header(&cinfo, TRUE);
    cinfo.out_color_space = JCS_RGB;
    jpeg_start_decompress(&cinfo);
    *width = cinfo.output_width;
    *height = cinfo.output_height;
    rgb = malloc((size_t)cinfo.output_width * cinfo.output_height * 3);
    if (!rgb) longjmp(err.jump, 1);
    while (cinfo.output_scanline < cinfo.output_height) {
        JSAMPROW row = rgb + (size_t)cinfo.output_scanline * cinfo.output_width * 3;
        jpeg_read_scanlines(&cinfo, &row, 1);
    }
    jpeg_finish_decompress(&cinfo);
    jpeg_destroy_decompress(&cinfo);
    return rgb;
}

/* encodes RGB pixels as JPEG into a malloc'd buffer */
static uint8_t *encode_rgb(const uint8_t *rgb, uint32_t width, uint32_t height, unsigned long *len) {
    struct jpeg_compress_struct cinfo;
    struct jpeg_error_jmp err;
    unsigned char *out = NULL;
    *len = 0;
    cinfo.err = jpeg_std_error(&err.mgr);
    err.mgr.error_exit = jpeg_error_longjmp;
    if (setjmp(err.jump)) {
        jpeg_destroy_compress(&cinfo);
        free(out);
        return NULL;
    }
    jpeg_create_compress(&cinfo);
    jpeg_mem_dest(&cinfo, &out, len);
    cinfo.image_width = width;
    cinfo.image_height = height;
    cinfo.input_components = 3;
    cinfo.in_color_space = JCS_RGB;
    jpeg_set_defaults(&cinfo);
    jpeg_set_quality(&cinfo, PYRAMID_JPEG_QUALITY, TRUE);
    jpeg_start_compress(&cinfo, TRUE);
    while (cinfo.next_scanline < cinfo.image_height) {
        JSAMPROW row = (JSAMPROW)(rgb + (size_t)cinfo.next_scanline * width * 3);
        jpeg_write_scanlines(&cinfo, &row, 1);
    }
    jpeg_finish_compress(&cinfo);
    jpeg_destroy_compress(&cinfo);
    return out;
}

/* the level size as the reader computes it: each level the one above divided by the ratio */
static void level_size(const CspConfig *c, uint32_t level, uint32_t *lw, uint32_t *lh) {
    *lw = c->imageWidth;
    *lh = c->imageHeight;
    for (uint32_t i = 0; i < level; i++) {
        *lw = (uint32_t)(*lw / c->downsamplingRatio);
        *lh = (uint32_t)(*lh / c->downsamplingRatio);
    }
}

static int build_level(CspWriter *w, uint32_t level) {
    const CspConfig *c = &w->config;
    const float ratio = c->downsamplingRatio;
    const uint32_t tw = c->tileWidth, th = c->tileHeight;
    uint32_t srcW, srcH, dstW, dstH;
    level_size(c, level - 1, &srcW, &srcH);
    level_size(c, level, &dstW, &dstH);

    /* grid of the source level's tiles by (x / tileWidth, y / tileHeight) */
    size_t cols = (srcW + tw - 1) / tw, rows = (srcH + th - 1) / th;
    long *grid = malloc(cols * rows * sizeof *grid);
    uint32_t *acc = malloc((size_t)tw * th * 4 * sizeof *acc);
    uint8_t *rgb = malloc((size_t)tw * th * 3);
    if (!grid || !acc || !rgb) { free(grid); free(acc); free(rgb); return CSP_ERR_MEMORY; }
    for (size_t i = 0; i < cols * rows; i++) grid[i] = -1;
    size_t count = w->tileCount;
    for (size_t i = 0; i < count; i++) {
        const Tile *t = &w->tiles[i];
        if (t->level == level - 1 && t->x / tw < cols && t->y / th < rows) grid[(t->y / th) * cols + t->x / tw] = (long)i;
    }

    int rc = CSP_OK;
    for (uint32_t y = 0; y < dstH && rc == CSP_OK; y += th) {
        for (uint32_t x = 0; x < dstW && rc == CSP_OK; x += tw) {
            uint32_t dw = dstW - x < tw ? dstW - x : tw, dh = dstH - y < th ? dstH - y : th;
            memset(acc, 0, (size_t)dw * dh * 4 * sizeof *acc);
            uint32_t sx0 = (uint32_t)(x * ratio), sy0 = (uint32_t)(y * ratio);
            uint32_t sx1 = (uint32_t)((x + dw) * ratio + 1), sy1 = (uint32_t)((y + dh) * ratio + 1);
            if (sx1 > srcW) sx1 = srcW;
            if (sy1 > srcH) sy1 = srcH;
            for (uint32_t gy = sy0 / th; gy <= (sy1 - 1) / th && gy < rows; gy++) {
                for (uint32_t gx = sx0 / tw; gx <= (sx1 - 1) / tw && gx < cols; gx++) {
                    long idx = grid[gy * cols + gx];
                    if (idx < 0) continue;
                    Tile t = w->tiles[idx];
                    uint8_t *jpg = malloc(t.length);
                    if (!jpg) { rc = CSP_ERR_MEMORY; break; }
                    if (fseek(w->fp, (long)(w->pixelStart + t.offset), SEEK_SET) != 0 || fread(jpg, 1, t.length, w->fp) != t.length) {
                        free(jpg);
                        rc = CSP_ERR_IO;
                        break;
                    }
                    uint32_t jw = 0, jh = 0;
                    uint8_t *src = decode_rgb(jpg, (unsigned long)t.length, &jw, &jh);
                    free(jpg);
                    if (!src) continue; /* an unreadable tile leaves its area to the other tiles */
                    for (uint32_t py = 0; py < jh && py < t.h; py++) {
                        uint32_t dy = (uint32_t)((t.y + py) / ratio);
                        if (dy < y || dy >= y + dh) continue;
                        for (uint32_t px = 0; px < jw && px < t.w; px++) {
                            uint32_t dx = (uint32_t)((t.x + px) / ratio);
                            if (dx < x || dx >= x + dw) continue;
                            uint32_t *a = acc + ((size_t)(dy - y) * dw + (dx - x)) * 4;
                            const uint8_t *s = src + ((size_t)py * jw + px) * 3;
                            a[0] += s[0]; a[1] += s[1]; a[2] += s[2]; a[3]++;
                        }
                    }
                    free(src);
                }
                if (rc != CSP_OK) break;
            }
            if (rc != CSP_OK) break;
            for (size_t i = 0; i < (size_t)dw * dh; i++) {
                uint32_t n = acc[i * 4 + 3];
                for (int k = 0; k < 3; k++) rgb[i * 3 + k] = n ? (uint8_t)((acc[i * 4 + k] + n / 2) / n) : 255;
            }
            unsigned long len = 0;
            uint8_t *jpg = encode_rgb(rgb, dw, dh, &len);
            if (!jpg) { rc = CSP_ERR_MEMORY; break; }
            rc = add_tile(w, level, x, y, dw, dh, jpg, (uint32_t)len);
            free(jpg);
        }
    }
    free(grid);
    free(acc);
    free(rgb);
    return rc;
}

static void build_metadata(CspWriter *w, Buf *out) {
    if (w->hasEquip) {
        Buf eq = { 0 };
        put_string(&eq, UID_MANUFACTURER, w->equip.manufacturer, 256);
        put_string(&eq, UID_MODEL_NAME, w->equip.modelName, 256);
        put_string(&eq, UID_SERIAL_NUMBER, w->equip.serialNumber, 256);
        put_string(&eq, UID_SOFTWARE_VERSION, w->equip.softwareVersion, 256);
        put_sequence(out, UID_EQUIPMENT, 4, &eq);
    }

    for (int i = 0; i < 3; i++) {
        const Assoc *a = &w->assoc[i];
        if (a->length == 0) continue;
        Buf ai = { 0 };
        put_u8(&ai, UID_IMAGE_TYPE, a->type);
        put_u32(&ai, UID_IMAGE_WIDTH, a->w);
        put_u32(&ai, UID_IMAGE_HEIGHT, a->h);
        put_u64(&ai, UID_IMAGE_DATA_OFFSET, a->offset);
        put_u64(&ai, UID_IMAGE_DATA_LENGTH, a->length);
        put_sequence(out, UID_ASSOCIATED_IMAGE, 5, &ai);
    }

    const CspConfig *c = &w->config;
    Buf cfg = { 0 };
    put_u32(&cfg, UID_SLICE_BASIC_WIDTH, c->tileWidth);
    put_u32(&cfg, UID_SLICE_BASIC_HEIGHT, c->tileHeight);
    put_f32(&cfg, UID_SCAN_RATIO, c->scanRatio);
    put_f32(&cfg, UID_SCAN_MPP, c->mpp);
    put_u8(&cfg, UID_DOWNSAMPLING_MODE, c->downsamplingMode);
    put_f32(&cfg, UID_DOWNSAMPLING_RATIO, c->downsamplingRatio);

    Buf frames = { 0 };
    float frameRatio = c->scanRatio;
    for (uint32_t level = 0; level < w->levelCount; level++) {
        Buf tiles = { 0 };
        uint64_t tileCount = 0;
        for (size_t i = 0; i < w->tileCount; i++) {
            const Tile *t = &w->tiles[i];
            if (t->level != level) continue;
            uint8_t v[36] = { 0 };
            le32(v, t->w);
            le32(v + 4, t->h);
            le64(v + 8, t->offset);
            le64(v + 16, t->length);
            le32(v + 24, t->x);
            le32(v + 28, t->y);
            /* v + 32: focal plane, always 0 */
            put_entry(&tiles, UID_TILE_INFO, DT_BYTES, 1, v, sizeof v);
            tileCount++;
        }

        uint32_t lw, lh;
        level_size(c, level, &lw, &lh);
        Buf frame = { 0 };
        put_u32(&frame, UID_FRAME_ID, level);
        put_f32(&frame, UID_FRAME_RATIO, frameRatio);
        put_u32(&frame, UID_FRAME_WIDTH, lw);
        put_u32(&frame, UID_FRAME_HEIGHT, lh);
        put_sequence(&frame, UID_MULTI_TILE_INFO, tileCount, &tiles);
        put_sequence(&frames, UID_FRAME_INFO, 5, &frame);
        frameRatio /= c->downsamplingRatio;
    }

    Buf image = { 0 };
    put_u32(&image, UID_IMAGE_ID, 0);
    for (size_t i = 0; i < w->roiCount; i++) {
        uint8_t v[16];
        le32(v, w->rois[i].x);
        le32(v + 4, w->rois[i].y);
        le32(v + 8, w->rois[i].w);
        le32(v + 12, w->rois[i].h);
        put_entry(&image, UID_ROI_INFO, DT_U32, 4, v, sizeof v);
    }
    put_sequence(&image, UID_MULTI_FRAME_INFO, w->levelCount, &frames);

    Buf images = { 0 };
    put_sequence(&images, UID_IMAGE_INFO, 2 + w->roiCount, &image);

    Buf result = { 0 };
    put_sequence(&result, UID_SCAN_CONFIGURATION, 6, &cfg);
    put_sequence(&result, UID_MULTI_IMAGE_INFO, 1, &images);

    Buf results = { 0 };
    put_sequence(&results, UID_SCAN_RESULT, 2, &result);
    put_sequence(out, UID_MULTI_SCAN_RESULT, 1, &results);
}

int CspFlushFile(void *fp) {
    CspWriter *w = fp;
    if (!w) return CSP_ERR_HANDLE;
    pthread_mutex_lock(&w->lock);
    int rc = CSP_OK;
    if (w->flushed || !w->hasConfig || w->tileCount == 0) rc = CSP_ERR_STATE;

    if (rc == CSP_OK) w->levelCount = 1;
    while (rc == CSP_OK && w->config.downsamplingRatio > 1.0001f) {
        uint32_t lw, lh;
        level_size(&w->config, w->levelCount - 1, &lw, &lh);
        if (lw <= w->config.tileWidth && lh <= w->config.tileHeight) break;
        level_size(&w->config, w->levelCount, &lw, &lh);
        if (lw == 0 || lh == 0) break;
        rc = build_level(w, w->levelCount);
        if (rc == CSP_OK) w->levelCount++;
    }
    if (rc == CSP_OK) {
        uint8_t len[8];
        le64(len, w->pixelLength);
        if (fseek(w->fp, w->pixelLengthPos, SEEK_SET) != 0 || fwrite(len, 1, 8, w->fp) != 8) rc = CSP_ERR_IO;
    }
    if (rc == CSP_OK) {
        Buf meta = { 0 };
        build_metadata(w, &meta);
        if (meta.failed) rc = CSP_ERR_MEMORY;
        else if (fseek(w->fp, 0, SEEK_END) != 0 || fwrite(meta.p, 1, meta.len, w->fp) != meta.len || fflush(w->fp) != 0)
            rc = CSP_ERR_IO;
        free(meta.p);
    }
    if (rc == CSP_OK) w->flushed = 1;
    pthread_mutex_unlock(&w->lock);
    return rc;
}
