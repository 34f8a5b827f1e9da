/* Stand-in for the few user32/gdi32 calls QuavoRia's layered window makes (ShellForm.Present).
 * Not Windows and not part of the programs: Mono's dllmap (QuavoRia.exe.config beside the exe,
 * copied there for a run here only) points user32.dll and gdi32.dll at this library so that
 * Present completes. A DIB is plain memory; UpdateLayeredWindow keeps the frame and, when
 * K3WIN_DUMP names a file, writes it there as a PAM picture (RGB_ALPHA) to look at. */
#include <stdio.h>
#include <stdlib.h>
#include <stdint.h>

typedef struct { int x, y; } PT;
typedef struct { int cx, cy; } SZ;
typedef struct { int size, width, height; short planes, bits; } BMIH;
typedef struct { int w, h; uint8_t *bits; } DIB;
typedef struct { DIB *sel; } MDC;

void *GetDC(void *h) { (void)h; return (void *)1; }
int ReleaseDC(void *h, void *dc) { (void)h; (void)dc; return 1; }
void *CreateCompatibleDC(void *dc) { (void)dc; return calloc(1, sizeof(MDC)); }
int DeleteDC(void *dc) { free(dc); return 1; }
void *SelectObject(void *dc, void *o) { MDC *m = dc; void *old = m->sel; m->sel = o; return old; }
int DeleteObject(void *o) { DIB *d = o; if (d) { free(d->bits); free(d); } return 1; }

void *CreateDIBSection(void *dc, BMIH *bmi, int usage, void **bits, void *section, int offset)
{
    (void)dc; (void)usage; (void)section; (void)offset;
    int h = bmi->height < 0 ? -bmi->height : bmi->height;
    DIB *d = calloc(1, sizeof(DIB));
    d->w = bmi->width; d->h = h;
    d->bits = calloc((size_t)d->w * h, 4);
    *bits = d->bits;
    return d;
}

int UpdateLayeredWindow(void *hwnd, void *dst, PT *pos, SZ *size, void *src, PT *srcPos, int key, void *bf, int flags)
{
    (void)hwnd; (void)dst; (void)pos; (void)srcPos; (void)key; (void)bf; (void)flags;
    MDC *m = src;
    if (!m || !m->sel || size->cx != m->sel->w || size->cy != m->sel->h) return 0;
    const char *path = getenv("K3WIN_DUMP");
    if (path && *path) {
        FILE *f = fopen(path, "wb");
        if (f) {
            DIB *d = m->sel;
            fprintf(f, "P7\nWIDTH %d\nHEIGHT %d\nDEPTH 4\nMAXVAL 255\nTUPLTYPE RGB_ALPHA\nENDHDR\n", d->w, d->h);
            for (long i = 0; i < (long)d->w * d->h; i++) {   /* BGRA (premultiplied) to RGBA */
                uint8_t *p = d->bits + i * 4, q[4] = { p[2], p[1], p[0], p[3] };
                fwrite(q, 1, 4, f);
            }
            fclose(f);
        }
    }
    return 1;
}

int SetWindowPos(void *h, void *after, int x, int y, int cx, int cy, unsigned flags)
{ (void)h; (void)after; (void)x; (void)y; (void)cx; (void)cy; (void)flags; return 1; }
