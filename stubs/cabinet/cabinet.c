/*
 * Stand-in for Windows' cabinet.dll (the FCI half) on Linux, for
 * InstallerStudio.Core.Building.CabCompressor.
 *
 * It exports FCICreate, FCIAddFile, FCIFlushCabinet and FCIDestroy with the signatures
 * CabCompressor declares (cdecl, ANSI strings, its CCAB and ERF layouts) and writes the cabinet
 * with Debian's libgcab. As FCI does, it reads each file through the caller's callbacks:
 * open-info for the date, time, attributes and handle, read and close for the bytes, and
 * file-placed once the file is in.
 *
 * What it does not do: libgcab writes no LZX, so LZX (what Medium and High ask for) is written
 * as MSZIP; Quantum likewise. It writes one cabinet, never a spanned set, so the get-next-cabinet
 * and progress callbacks are not called, and the cabinet is written straight to
 * szCabPath + szCab rather than through the write callbacks.
 * Built by stubs/build.sh as cabinet.dll.so, the name .NET probes on Linux for "cabinet.dll".
 */
#include <libgcab.h>
#include <stdint.h>
#include <string.h>

typedef struct {
    uint32_t cb, cbFolderThresh, cbReserveCFHeader, cbReserveCFFolder, cbReserveCFData;
    int32_t iCab, iDisk, fFailOnIncompressible;
    uint16_t setID;
    char szDisk[256], szCab[256], szCabPath[256];
} CCAB;

typedef struct { int32_t erfOper, erfType, fError; } ERF;

enum { FCIERR_NONE, FCIERR_OPEN_SRC, FCIERR_READ_SRC, FCIERR_ALLOC_FAIL, FCIERR_TEMP_FILE,
       FCIERR_BAD_COMPR_TYPE, FCIERR_CAB_FILE };

typedef intptr_t (*open_fn)(const char *file, int oflag, int pmode, int *err, void *pv);
typedef int (*read_fn)(intptr_t hf, void *memory, int cb, int *err, void *pv);
typedef int (*close_fn)(intptr_t hf, int *err, void *pv);
typedef int (*placed_fn)(CCAB *ccab, const char *file, int64_t size, int continuation, void *pv);
typedef int (*open_info_fn)(const char *name, uint16_t *date, uint16_t *time, uint16_t *attribs, int *err, void *pv);

typedef struct {
    ERF *erf;
    CCAB ccab;
    placed_fn placed;
    read_fn read;
    close_fn close;
    void *pv;
    GCabCabinet *cabinet;
    GCabFolder *folder;
} FCI;

static int fail(FCI *fci, int oper, int type)
{
    fci->erf->erfOper = oper;
    fci->erf->erfType = type;
    fci->erf->fError = 1;
    return 0;
}

intptr_t FCICreate(ERF *erf, placed_fn placed, void *alloc, void *mfree, open_fn open,
                   read_fn read, void *write, close_fn close, void *seek, void *del,
                   void *gettemp, CCAB *ccab, void *pv)
{
    (void)alloc; (void)mfree; (void)open; (void)write; (void)seek; (void)del; (void)gettemp;
    if (!erf || !ccab || !read || !close) {
        if (erf) { erf->erfOper = FCIERR_ALLOC_FAIL; erf->fError = 1; }
        return 0;
    }
    memset(erf, 0, sizeof *erf);
    FCI *fci = g_new0(FCI, 1);
    fci->erf = erf;
    fci->ccab = *ccab;   /* the caller's CCAB is marshalled for this call only */
    fci->placed = placed;
    fci->read = read;
    fci->close = close;
    fci->pv = pv;
    fci->cabinet = gcab_cabinet_new();
    return (intptr_t)fci;
}

int FCIAddFile(intptr_t hfci, const char *source, const char *name, int execute,
               void *get_next, void *progress, open_info_fn open_info, uint16_t compress)
{
    (void)execute; (void)get_next; (void)progress;
    FCI *fci = (FCI *)hfci;
    if (!fci || !source || !name || !open_info)
        return 0;

    int comptype = compress & GCAB_COMPRESSION_MASK;
    if (comptype > GCAB_COMPRESSION_LZX)
        return fail(fci, FCIERR_BAD_COMPR_TYPE, 0);
    if (comptype != GCAB_COMPRESSION_NONE)
        comptype = GCAB_COMPRESSION_MSZIP;

    uint16_t date = 0, time = 0, attribs = 0;
    int err = 0;
    intptr_t hf = open_info(source, &date, &time, &attribs, &err, fci->pv);
    if (hf == -1)
        return fail(fci, FCIERR_OPEN_SRC, err);

    GByteArray *data = g_byte_array_new();
    guint8 buffer[65536];
    int n;
    while ((n = fci->read(hf, buffer, sizeof buffer, &err, fci->pv)) > 0)
        g_byte_array_append(data, buffer, n);
    fci->close(hf, &err, fci->pv);
    if (n < 0) {
        g_byte_array_unref(data);
        return fail(fci, FCIERR_READ_SRC, err);
    }

    /* FCI starts a new folder when the compression type changes. */
    if (!fci->folder || gcab_folder_get_comptype(fci->folder) != comptype) {
        fci->folder = gcab_folder_new(comptype);
        gcab_cabinet_add_folder(fci->cabinet, fci->folder, NULL);
        g_object_unref(fci->folder);
    }

    gsize size = data->len;
    GBytes *bytes = g_byte_array_free_to_bytes(data);
    GCabFile *file = gcab_file_new_with_bytes(name, bytes);
    g_bytes_unref(bytes);
    gcab_file_set_attributes(file, attribs);
    /* DOS date and time: years from 1980, seconds halved. */
    GDateTime *dt = g_date_time_new_utc(1980 + (date >> 9), (date >> 5) & 0xF, date & 0x1F,
                                        time >> 11, (time >> 5) & 0x3F, (time & 0x1F) * 2);
    if (dt) {
        gcab_file_set_date_time(file, dt);
        g_date_time_unref(dt);
    }
    GError *error = NULL;
    gboolean ok = gcab_folder_add_file(fci->folder, file, FALSE, NULL, &error);
    g_object_unref(file);
    if (!ok) {
        g_error_free(error);
        return fail(fci, FCIERR_ALLOC_FAIL, 0);
    }
    if (fci->placed)
        fci->placed(&fci->ccab, name, (int64_t)size, 0, fci->pv);
    return 1;
}

int FCIFlushCabinet(intptr_t hfci, int get_next_cab, void *get_next, void *progress)
{
    (void)get_next_cab; (void)get_next; (void)progress;
    FCI *fci = (FCI *)hfci;
    if (!fci)
        return 0;

    /* szCabPath comes with a Windows trailing backslash. */
    gchar *path = g_strconcat(fci->ccab.szCabPath, fci->ccab.szCab, NULL);
    g_strdelimit(path, "\\", '/');
    GFile *file = g_file_new_for_path(path);
    g_free(path);

    GError *error = NULL;
    GFileOutputStream *out = g_file_replace(file, NULL, FALSE, G_FILE_CREATE_REPLACE_DESTINATION, NULL, &error);
    gboolean ok = out
        && gcab_cabinet_write_simple(fci->cabinet, G_OUTPUT_STREAM(out), NULL, NULL, NULL, &error)
        && g_output_stream_close(G_OUTPUT_STREAM(out), NULL, &error);
    if (out)
        g_object_unref(out);
    g_object_unref(file);
    if (!ok) {
        g_printerr("cabinet.dll stand-in: %s\n", error ? error->message : "write failed");
        g_clear_error(&error);
        return fail(fci, FCIERR_CAB_FILE, 0);
    }

    /* What is added after a flush goes into a new cabinet. */
    g_object_unref(fci->cabinet);
    fci->cabinet = gcab_cabinet_new();
    fci->folder = NULL;
    return 1;
}

intptr_t FCIDestroy(intptr_t hfci)
{
    FCI *fci = (FCI *)hfci;
    if (!fci)
        return 0;
    g_object_unref(fci->cabinet);
    g_free(fci);
    return 1;
}
