/* Stands in for Bruker's timsdata library: reads a plain-text peak list in the .d folder instead of vendor frames.
 *
 * Layout: <folder>/analysis.tdf_bin is text. Its first line is
 *     calibration <mzOffset> <mzPerIndex> <ook0Offset> <ook0PerScan>
 * giving m/z = mzOffset + mzPerIndex * index and 1/K0 = ook0Offset + ook0PerScan * scan for every frame; each
 * further line is one peak,
 *     <frameId> <scan> <index> <intensity>
 * with the peaks of a scan in ascending index. Only the six functions the Bruker plug-in imports are here. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { int64_t frame; uint32_t scan, index, intensity; } peak;
typedef struct { double mz0, mz1, k0, k1; peak *peaks; size_t n; } file;

static char last_error[1024] = "";

static void set_error(const char *msg, const char *arg) { snprintf(last_error, sizeof last_error, "%s%s", msg, arg); }

/* Returns a handle, or 0 with the reason in the last error string. The recalibration flag has no meaning here. */
uint64_t tims_open(const char *dir, uint32_t use_recalibrated_state) {
    char path[4096];
    snprintf(path, sizeof path, "%s/analysis.tdf_bin", dir);
    FILE *in = fopen(path, "r");
    if (!in) { set_error("Cannot open ", path); return 0; }
    file *f = calloc(1, sizeof *f);
    if (fscanf(in, " calibration %lf %lf %lf %lf", &f->mz0, &f->mz1, &f->k0, &f->k1) != 4) {
        set_error("No calibration line in ", path); fclose(in); free(f); return 0;
    }
    size_t cap = 0;
    peak p;
    long long frame;
    while (fscanf(in, "%lld %u %u %u", &frame, &p.scan, &p.index, &p.intensity) == 4) {
        if (f->n == cap) f->peaks = realloc(f->peaks, (cap = cap ? 2 * cap : 1024) * sizeof(peak));
        p.frame = frame;
        f->peaks[f->n++] = p;
    }
    fclose(in);
    return (uint64_t)(uintptr_t)f;
}

/* Fills buf with one peak count per scan of [scan_begin, scan_end), then each scan's indices and intensities.
 * Returns the bytes needed; buf is written only when they fit in len bytes. */
uint32_t tims_read_scans_v2(uint64_t handle, int64_t frame_id, uint32_t scan_begin, uint32_t scan_end, uint32_t *buf, uint32_t len) {
    file *f = (file *)(uintptr_t)handle;
    uint32_t nscans = scan_end - scan_begin, npeaks = 0;
    for (size_t i = 0; i < f->n; i++)
        if (f->peaks[i].frame == frame_id && f->peaks[i].scan >= scan_begin && f->peaks[i].scan < scan_end) npeaks++;
    uint32_t need = 4 * (nscans + 2 * npeaks);
    if (need > len) return need;
    uint32_t *pos = buf + nscans;
    for (uint32_t s = scan_begin; s < scan_end; s++) {
        uint32_t count = 0;
        for (size_t i = 0; i < f->n; i++)
            if (f->peaks[i].frame == frame_id && f->peaks[i].scan == s) pos[count++] = f->peaks[i].index;
        for (size_t i = 0, k = 0; i < f->n; i++)
            if (f->peaks[i].frame == frame_id && f->peaks[i].scan == s) pos[count + k++] = f->peaks[i].intensity;
        buf[s - scan_begin] = count;
        pos += 2 * count;
    }
    return need;
}

uint32_t tims_index_to_mz(uint64_t handle, int64_t frame_id, const double *index, double *mz, int cnt) {
    file *f = (file *)(uintptr_t)handle;
    for (int i = 0; i < cnt; i++) mz[i] = f->mz0 + f->mz1 * index[i];
    return 1;
}

uint32_t tims_scannum_to_oneoverk0(uint64_t handle, int64_t frame_id, const double *scannum, double *ook0, int cnt) {
    file *f = (file *)(uintptr_t)handle;
    for (int i = 0; i < cnt; i++) ook0[i] = f->k0 + f->k1 * scannum[i];
    return 1;
}

void tims_set_num_threads(uint32_t n) { }

/* Copies the last error into buf (at most len bytes, NUL-terminated) and returns its length with the NUL. */
uint32_t tims_get_last_error_string(char *buf, uint32_t len) {
    uint32_t n = (uint32_t)strlen(last_error) + 1;
    if (buf && len > 0) { strncpy(buf, last_error, len - 1); buf[len - 1] = 0; }
    return n;
}
