/* Stand-in for the Prilavel SDK (native .prilavel reader) that DPTSlideBase calls through PrilavelSdkNative.
 * Written from those call sites. File layout (little endian), the one DPTWSIFile's header describes:
 *   0 "PRILAVEL"; 8 float Mpp; 12 int32 SingleImageWidth; 16 int32 SingleImageHeight; 20 int32 Overlap;
 *   24 int16 StartZ; 26 int16 EndZ; 28 int32 ZStacks;
 *   32 six (int64 offset, int32 length): thumbnail, macro, label, ExtraInfo XML, flat-field, layer-2 data;
 *   104 int32 WSIWidth; 108 int32 WSIHeight; 112 int32 tile cols; 116 int32 tile rows; 120 int64 tile index offset.
 * Tile index: (int64 offset, int32 length) per tile, ordered [layer 0..2][z][row][col]; each tile raw BGR pixels of
 * SingleImageWidth/4^layer x SingleImageHeight/4^layer (associated images are JPEG); tile (row,col) starts at level-0 pixel
 * (col*(SingleImageWidth-Overlap), row*(SingleImageHeight-Overlap)). Later tiles overwrite the overlap. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <stdbool.h>
#include <math.h>

typedef struct {
    FILE *f;
    int sw, sh, overlap, startZ, zStacks, width, height, cols, rows;
    int64_t assocOff[6]; int32_t assocLen[6]; int64_t indexOff;
    bool hasCcm, hasGamma, ccEnabled, gammaEnabled;
    float ccm[9]; double gamma, runtimeGamma;
    char method[64];
} Slide;

static int rd(Slide *s, int64_t off, void *buf, size_t n)
{
    return fseeko(s->f, off, SEEK_SET) == 0 && fread(buf, 1, n, s->f) == n;
}

static char *tag_text(const char *xml, const char *name, char *out, size_t cap)
{
    char open[96]; snprintf(open, sizeof open, "<%s>", name);
    const char *p = strstr(xml, open); if (!p) return NULL;
    p += strlen(open);
    const char *e = strchr(p, '<'); if (!e) return NULL;
    size_t n = (size_t)(e - p) < cap - 1 ? (size_t)(e - p) : cap - 1;
    memcpy(out, p, n); out[n] = 0;
    return out;
}

void *OpenSlide(const char *path, bool enableNativeColorCorrection, bool enableNativeCache)
{
    (void)enableNativeCache;
    FILE *f = fopen(path, "rb"); if (!f) return NULL;
    Slide *s = calloc(1, sizeof *s); s->f = f;
    unsigned char h[128];
    if (!rd(s, 0, h, sizeof h) || memcmp(h, "PRILAVEL", 8) != 0) { fclose(f); free(s); return NULL; }
    int16_t sz; memcpy(&s->sw, h + 12, 4); memcpy(&s->sh, h + 16, 4); memcpy(&s->overlap, h + 20, 4);
    memcpy(&sz, h + 24, 2); s->startZ = sz; memcpy(&s->zStacks, h + 28, 4);
    for (int i = 0; i < 6; i++) { memcpy(&s->assocOff[i], h + 32 + i * 12, 8); memcpy(&s->assocLen[i], h + 40 + i * 12, 4); }
    memcpy(&s->width, h + 104, 4); memcpy(&s->height, h + 108, 4); memcpy(&s->cols, h + 112, 4);
    memcpy(&s->rows, h + 116, 4); memcpy(&s->indexOff, h + 120, 8);
    if (s->zStacks < 1) s->zStacks = 1;
    strcpy(s->method, "None");
    s->gamma = s->runtimeGamma = 1.0;
    if (s->assocOff[3] > 0 && s->assocLen[3] > 0) {
        char *xml = calloc(1, (size_t)s->assocLen[3] + 1); char t[512];
        if (rd(s, s->assocOff[3], xml, (size_t)s->assocLen[3])) {
            if (tag_text(xml, "PRILAVEL.CCM", t, sizeof t)) {
                char *p = t; int n = 0;
                for (; n < 9 && *p; n++) { s->ccm[n] = strtof(p, &p); while (*p == ',' || *p == ' ') p++; }
                s->hasCcm = n == 9; if (s->hasCcm) strcpy(s->method, "CCM");
            }
            if (tag_text(xml, "PRILAVEL.ColorCorrectMethod", t, sizeof t)) snprintf(s->method, sizeof s->method, "%s", t);
            if (tag_text(xml, "PRILAVEL.Gamma", t, sizeof t) && atof(t) > 0) { s->hasGamma = true; s->gamma = s->runtimeGamma = atof(t); }
        }
        free(xml);
    }
    s->ccEnabled = enableNativeColorCorrection && s->hasCcm;
    return s;
}

void CloseSlide(void *h) { Slide *s = h; if (s) { fclose(s->f); free(s); } }
int GetWSIWidth(void *h) { return h ? ((Slide *)h)->width : -1; }
int GetWSIHeight(void *h) { return h ? ((Slide *)h)->height : -1; }
const char *GetColorCorrectMethod(void *h) { return h ? ((Slide *)h)->method : "None"; }
bool HasColorCorrectionTable(void *h) { return h && ((Slide *)h)->hasCcm; }
bool HasGammaCorrection(void *h) { return h && ((Slide *)h)->hasGamma; }
double GetRuntimeGammaValue(void *h) { return h ? ((Slide *)h)->runtimeGamma : 0; }
bool SetColorCorrectionEnabled(void *h, bool on) { Slide *s = h; if (!s || (on && !s->hasCcm)) return false; s->ccEnabled = on; return true; }
bool SetGammaValue(void *h, double g) { Slide *s = h; if (!s || !(g > 0)) return false; s->runtimeGamma = g; return true; }
bool SetGammaCorrectionEnabled(void *h, bool on) { Slide *s = h; if (!s) return false; s->gammaEnabled = on; return true; }

/* CCM on the (R,G,B) vector, then gamma; pixels in BGR (pixelOrder 0) or RGB order. */
static void correct(Slide *s, unsigned char *data, int cols, int rows, int stride, int pixelOrder, bool cc, bool gm)
{
    unsigned char lut[256];
    for (int i = 0; i < 256; i++) lut[i] = gm ? (unsigned char)lround(255.0 * pow(i / 255.0, 1.0 / s->runtimeGamma)) : (unsigned char)i;
    int ri = pixelOrder == 0 ? 2 : 0, bi = 2 - ri;
    for (int y = 0; y < rows; y++)
        for (int x = 0; x < cols; x++) {
            unsigned char *p = data + (size_t)y * stride + x * 3;
            float in[3] = { p[ri], p[1], p[bi] }, o[3];
            for (int k = 0; k < 3; k++) {
                o[k] = cc ? s->ccm[k * 3] * in[0] + s->ccm[k * 3 + 1] * in[1] + s->ccm[k * 3 + 2] * in[2] : in[k];
                o[k] = o[k] < 0 ? 0 : o[k] > 255 ? 255 : o[k];
            }
            p[ri] = lut[(int)lroundf(o[0])]; p[1] = lut[(int)lroundf(o[1])]; p[bi] = lut[(int)lroundf(o[2])];
        }
}

/* Reads one tile's raw BGR pixels; returns malloc'd pixels or NULL. */
static unsigned char *read_tile(Slide *s, int layer, int zi, int row, int col, int w, int h)
{
    int64_t idx = (((int64_t)layer * s->zStacks + zi) * s->rows + row) * s->cols + col;
    unsigned char e[12]; int64_t off; int32_t len;
    if (!rd(s, s->indexOff + idx * 12, e, 12)) return NULL;
    memcpy(&off, e, 8); memcpy(&len, e + 8, 4);
    if (len != w * h * 3) return NULL;
    unsigned char *px = malloc((size_t)len);
    if (!rd(s, off, px, (size_t)len)) { free(px); return NULL; }
    return px;
}

int ReadRegion(void *h, unsigned char *buffer, int bufferByteCount, int x, int y, int width, int height,
               int layer, int z, int *realWidth, int *realHeight, int *matType)
{
    Slide *s = h; *realWidth = *realHeight = 0; *matType = 16; /* CV_8UC3 */
    if (!s) return -1;
    int zi = z - s->startZ;
    if (zi < 0 || zi >= s->zStacks) return -4;
    if (layer < 0 || layer > 2) return -3;
    int sc = 1 << (2 * layer), lx = x / sc, ly = y / sc, lw = s->width / sc, lh = s->height / sc;
    if (width <= 0 || height <= 0 || lx >= lw || ly >= lh || lx < 0 || ly < 0) return 0;
    int rw = width < lw - lx ? width : lw - lx, rh = height < lh - ly ? height : lh - ly;
    int need = rw * rh * 3;
    *realWidth = rw; *realHeight = rh;
    if (!buffer) return need;
    if (bufferByteCount < need) return -2;
    memset(buffer, 255, (size_t)need);
    int stepX = (s->sw - s->overlap) / sc, stepY = (s->sh - s->overlap) / sc;
    int tw = s->sw / sc, th = s->sh / sc;
    for (int r = 0; r < s->rows; r++) {
        int ty = r * stepY; if (ty + th <= ly || ty >= ly + rh) continue;
        for (int c = 0; c < s->cols; c++) {
            int tx = c * stepX; if (tx + tw <= lx || tx >= lx + rw) continue;
            int dw = tw, dh = th; unsigned char *px = read_tile(s, layer, zi, r, c, dw, dh);
            if (!px) return -3;
            int x0 = tx > lx ? tx : lx, y0 = ty > ly ? ty : ly;
            int x1 = tx + dw < lx + rw ? tx + dw : lx + rw, y1 = ty + dh < ly + rh ? ty + dh : ly + rh;
            for (int yy = y0; yy < y1; yy++)
                if (x1 > x0) memcpy(buffer + ((size_t)(yy - ly) * rw + (x0 - lx)) * 3, px + ((size_t)(yy - ty) * dw + (x0 - tx)) * 3, (size_t)(x1 - x0) * 3);
            free(px);
        }
    }
    if (s->ccEnabled || s->gammaEnabled) correct(s, buffer, rw, rh, rw * 3, 0, s->ccEnabled, s->gammaEnabled);
    return need;
}

/* type: 0 thumbnail, 1 macro, 2 label, 3 flat-field (header slot 4). Returns the stored JPEG bytes. */
int GetAssociatedImageData(void *h, int type, unsigned char *buffer, int bufferByteCount)
{
    Slide *s = h; if (!s) return -1;
    if (type < 0 || type > 3) return -3;
    int slot = type == 3 ? 4 : type;
    if (s->assocOff[slot] <= 0 || s->assocLen[slot] <= 0) return 0;
    if (!buffer) return s->assocLen[slot];
    if (bufferByteCount < s->assocLen[slot]) return -2;
    return rd(s, s->assocOff[slot], buffer, (size_t)s->assocLen[slot]) ? s->assocLen[slot] : -3;
}

int ApplyColorCorrectionToDecodedImage(void *h, unsigned char *data, int byteCount, int cols, int rows,
                                       int bytesPerRow, int pixelOrder, bool applyGamma)
{
    Slide *s = h; if (!s) return -1;
    if (!data || cols <= 0 || rows <= 0 || bytesPerRow < cols * 3 || byteCount < (rows - 1) * bytesPerRow + cols * 3) return -2;
    correct(s, data, cols, rows, bytesPerRow, pixelOrder, s->ccEnabled, applyGamma);
    return 0;
}
