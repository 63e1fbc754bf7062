/*
 * Stand-in for Windows Installer's msi.dll on Linux, for InstallerStudio.Core.Native.Msi.
 *
 * It exports the entry points Msi declares, with its signatures (UTF-16 strings in, handles as
 * pointer-sized integers), and does the work through Debian's libmsi, the database engine of
 * msitools. Failures come back as the Windows error codes, never as a crash.
 * Built by stubs/build.sh as msi.dll.so, the name .NET probes on Linux for "msi.dll".
 */
#include <libmsi.h>
#include <stdint.h>
#include <string.h>

typedef intptr_t MSIHANDLE;
typedef uint16_t WCHAR;

#define ERROR_SUCCESS 0
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_DATA 13
#define ERROR_OUTOFMEMORY 14
#define ERROR_INVALID_PARAMETER 87
#define ERROR_OPEN_FAILED 110
#define ERROR_CALL_NOT_IMPLEMENTED 120
#define ERROR_MORE_DATA 234
#define ERROR_NOT_FOUND 1168
#define ERROR_CONTINUE 1246
#define ERROR_UNKNOWN_PROPERTY 1608
#define ERROR_BAD_QUERY_SYNTAX 1615
#define ERROR_INVALID_FIELD 1616
#define ERROR_FUNCTION_FAILED 1627
#define ERROR_INVALID_TABLE 1628
#define ERROR_DATATYPE_MISMATCH 1629
#define ERROR_INVALID_DATATYPE 1804

#define MSIMODIFY_INSERT 1
#define VT_I2 2
#define VT_I4 3
#define VT_LPSTR 30

enum kind { KIND_FREE, KIND_DATABASE, KIND_VIEW, KIND_RECORD, KIND_SUMMARY };

/* Handles are small integers indexing this table, as on Windows, so a stale or foreign handle
 * is refused with ERROR_INVALID_HANDLE instead of being dereferenced. */
static struct { enum kind kind; gpointer object; } handles[4096];
static GMutex lock;

static MSIHANDLE add_handle(enum kind kind, gpointer object)
{
    MSIHANDLE h = 0;
    g_mutex_lock(&lock);
    for (int i = 1; i < (int)G_N_ELEMENTS(handles); i++) {
        if (handles[i].kind == KIND_FREE) {
            handles[i].kind = kind;
            handles[i].object = object;
            h = i;
            break;
        }
    }
    g_mutex_unlock(&lock);
    if (!h)
        g_object_unref(object);
    return h;
}

static gpointer get_handle(MSIHANDLE h, enum kind kind)
{
    gpointer object = NULL;
    g_mutex_lock(&lock);
    if (h > 0 && h < (MSIHANDLE)G_N_ELEMENTS(handles) && handles[h].kind == kind)
        object = handles[h].object;
    g_mutex_unlock(&lock);
    return object;
}

/* Maps a libmsi error to the Windows error code of the same meaning. */
static uint32_t to_win32(GError *error)
{
    static const uint32_t codes[] = {
        ERROR_SUCCESS, ERROR_ACCESS_DENIED, ERROR_INVALID_HANDLE, ERROR_NOT_ENOUGH_MEMORY,
        ERROR_INVALID_DATA, ERROR_OUTOFMEMORY, ERROR_INVALID_PARAMETER, ERROR_OPEN_FAILED,
        ERROR_CALL_NOT_IMPLEMENTED, ERROR_MORE_DATA, ERROR_NOT_FOUND, ERROR_CONTINUE,
        ERROR_UNKNOWN_PROPERTY, ERROR_BAD_QUERY_SYNTAX, ERROR_INVALID_FIELD,
        ERROR_FUNCTION_FAILED, ERROR_INVALID_TABLE, ERROR_DATATYPE_MISMATCH,
        ERROR_INVALID_DATATYPE,
    };
    uint32_t code = ERROR_FUNCTION_FAILED;
    if (!error)
        return code;
    if (error->domain == LIBMSI_RESULT_ERROR && error->code >= 0 && error->code < (int)G_N_ELEMENTS(codes))
        code = codes[error->code];
    else if (error->domain == G_IO_ERROR || error->domain == G_FILE_ERROR)
        code = ERROR_OPEN_FAILED;
    if (g_getenv("MSI_STUB_TRACE"))
        g_printerr("msi.dll stand-in: %s (%u)\n", error->message, code);
    g_error_free(error);
    return code;
}

static gchar *utf8(const WCHAR *s)
{
    return s ? g_utf16_to_utf8((const gunichar2 *)s, -1, NULL, NULL, NULL) : NULL;
}

/* Text stored in the package: the library sets no code page, so the package keeps libmsi's
 * Windows-1252, and each character that code page cannot hold becomes '?', as a conversion
 * to a code page does on Windows. */
static gchar *text(const WCHAR *s)
{
    gchar *u = utf8(s);
    gchar *cp = u ? g_convert_with_fallback(u, -1, "WINDOWS-1252", "UTF-8", "?", NULL, NULL, NULL) : NULL;
    gchar *t = cp ? g_convert(cp, -1, "UTF-8", "WINDOWS-1252", NULL, NULL, NULL) : NULL;
    g_free(u);
    g_free(cp);
    return t;
}

uint32_t MsiOpenDatabaseW(const WCHAR *path, intptr_t persist, MSIHANDLE *database)
{
    /* The predefined szPersist modes: 0 read-only, 1 transacted, 2 direct, 3 create,
     * 4 create direct. */
    static const guint flags[] = {
        LIBMSI_DB_FLAGS_READONLY, LIBMSI_DB_FLAGS_TRANSACT, 0,
        LIBMSI_DB_FLAGS_CREATE, LIBMSI_DB_FLAGS_CREATE,
    };
    if (!database)
        return ERROR_INVALID_PARAMETER;
    *database = 0;
    if (!path || persist < 0 || persist >= (intptr_t)G_N_ELEMENTS(flags))
        return ERROR_INVALID_PARAMETER;

    gchar *p = utf8(path);
    GError *error = NULL;
    LibmsiDatabase *db = libmsi_database_new(p, flags[persist], NULL, &error);
    g_free(p);
    if (!db)
        return to_win32(error);
    *database = add_handle(KIND_DATABASE, db);
    return *database ? ERROR_SUCCESS : ERROR_OUTOFMEMORY;
}

uint32_t MsiDatabaseOpenViewW(MSIHANDLE database, const WCHAR *query, MSIHANDLE *view)
{
    LibmsiDatabase *db = get_handle(database, KIND_DATABASE);
    if (!view)
        return ERROR_INVALID_PARAMETER;
    *view = 0;
    if (!db)
        return ERROR_INVALID_HANDLE;
    if (!query)
        return ERROR_INVALID_PARAMETER;

    gchar *sql = text(query);
    GError *error = NULL;
    LibmsiQuery *q = libmsi_query_new(db, sql, &error);
    g_free(sql);
    if (!q)
        return to_win32(error);
    *view = add_handle(KIND_VIEW, q);
    return *view ? ERROR_SUCCESS : ERROR_OUTOFMEMORY;
}

MSIHANDLE MsiCreateRecord(uint32_t count)
{
    if (count > 65535)
        return 0;
    return add_handle(KIND_RECORD, libmsi_record_new(count));
}

uint32_t MsiRecordSetStringW(MSIHANDLE record, uint32_t field, const WCHAR *value)
{
    LibmsiRecord *rec = get_handle(record, KIND_RECORD);
    if (!rec)
        return ERROR_INVALID_HANDLE;
    gchar *v = text(value);
    gboolean ok = libmsi_record_set_string(rec, field, v);
    g_free(v);
    return ok ? ERROR_SUCCESS : ERROR_INVALID_PARAMETER;
}

uint32_t MsiRecordSetInteger(MSIHANDLE record, uint32_t field, int value)
{
    LibmsiRecord *rec = get_handle(record, KIND_RECORD);
    if (!rec)
        return ERROR_INVALID_HANDLE;
    return libmsi_record_set_int(rec, field, value) ? ERROR_SUCCESS : ERROR_INVALID_PARAMETER;
}

/* Fills the field with the contents of the file at path. */
uint32_t MsiRecordSetStreamW(MSIHANDLE record, uint32_t field, const WCHAR *path)
{
    LibmsiRecord *rec = get_handle(record, KIND_RECORD);
    if (!rec)
        return ERROR_INVALID_HANDLE;
    if (!path || field == 0 || field > libmsi_record_get_field_count(rec))
        return ERROR_INVALID_PARAMETER;
    gchar *p = utf8(path);
    gboolean exists = g_file_test(p, G_FILE_TEST_IS_REGULAR);
    gboolean ok = exists && libmsi_record_load_stream(rec, field, p);
    g_free(p);
    if (!exists)
        return ERROR_OPEN_FAILED;
    return ok ? ERROR_SUCCESS : ERROR_FUNCTION_FAILED;
}

/* Runs the view's query with its ? parameters bound from the record (if any). */
uint32_t MsiViewExecute(MSIHANDLE view, MSIHANDLE record)
{
    LibmsiQuery *q = get_handle(view, KIND_VIEW);
    LibmsiRecord *rec = record ? get_handle(record, KIND_RECORD) : NULL;
    if (!q || (record && !rec))
        return ERROR_INVALID_HANDLE;
    GError *error = NULL;
    return libmsi_query_execute(q, rec, &error) ? ERROR_SUCCESS : to_win32(error);
}

/* Only MSIMODIFY_INSERT is offered: the view's own INSERT query runs with the record's
 * values. */
uint32_t MsiViewModify(MSIHANDLE view, int mode, MSIHANDLE record)
{
    LibmsiQuery *q = get_handle(view, KIND_VIEW);
    LibmsiRecord *rec = get_handle(record, KIND_RECORD);
    if (!q || !rec)
        return ERROR_INVALID_HANDLE;
    if (mode != MSIMODIFY_INSERT)
        return ERROR_CALL_NOT_IMPLEMENTED;
    GError *error = NULL;
    return libmsi_query_execute(q, rec, &error) ? ERROR_SUCCESS : to_win32(error);
}

uint32_t MsiCloseHandle(MSIHANDLE h)
{
    gpointer object = NULL;
    if (h == 0)
        return ERROR_SUCCESS;
    g_mutex_lock(&lock);
    if (h > 0 && h < (MSIHANDLE)G_N_ELEMENTS(handles) && handles[h].kind != KIND_FREE) {
        object = handles[h].object;
        handles[h].kind = KIND_FREE;
        handles[h].object = NULL;
    }
    g_mutex_unlock(&lock);
    if (!object)
        return ERROR_INVALID_HANDLE;
    g_object_unref(object);
    return ERROR_SUCCESS;
}

uint32_t MsiDatabaseCommit(MSIHANDLE database)
{
    LibmsiDatabase *db = get_handle(database, KIND_DATABASE);
    if (!db)
        return ERROR_INVALID_HANDLE;
    GError *error = NULL;
    return libmsi_database_commit(db, &error) ? ERROR_SUCCESS : to_win32(error);
}

/* Opens the summary information of an open database; a path alone is not offered. */
uint32_t MsiGetSummaryInformationW(MSIHANDLE database, const WCHAR *path, uint32_t update_count, MSIHANDLE *summary)
{
    (void)path;
    LibmsiDatabase *db = get_handle(database, KIND_DATABASE);
    if (!summary)
        return ERROR_INVALID_PARAMETER;
    *summary = 0;
    if (!db)
        return ERROR_INVALID_HANDLE;
    GError *error = NULL;
    LibmsiSummaryInfo *si = libmsi_summary_info_new(db, update_count, &error);
    if (!si)
        return to_win32(error);
    *summary = add_handle(KIND_SUMMARY, si);
    return *summary ? ERROR_SUCCESS : ERROR_OUTOFMEMORY;
}

uint32_t MsiSummaryInfoSetPropertyW(MSIHANDLE summary, uint32_t property, uint32_t type, int ivalue, void *ftvalue, const WCHAR *svalue)
{
    (void)ftvalue;
    LibmsiSummaryInfo *si = get_handle(summary, KIND_SUMMARY);
    if (!si)
        return ERROR_INVALID_HANDLE;
    GError *error = NULL;
    gboolean ok;
    if (type == VT_I2 || type == VT_I4) {
        ok = libmsi_summary_info_set_int(si, property, ivalue, &error);
    } else if (type == VT_LPSTR) {
        if (!svalue)
            return ERROR_INVALID_PARAMETER;
        gchar *v = text(svalue);
        ok = libmsi_summary_info_set_string(si, property, v, &error);
        g_free(v);
    } else {
        return ERROR_DATATYPE_MISMATCH;
    }
    return ok ? ERROR_SUCCESS : to_win32(error);
}

uint32_t MsiSummaryInfoPersist(MSIHANDLE summary)
{
    LibmsiSummaryInfo *si = get_handle(summary, KIND_SUMMARY);
    if (!si)
        return ERROR_INVALID_HANDLE;
    GError *error = NULL;
    return libmsi_summary_info_persist(si, &error) ? ERROR_SUCCESS : to_win32(error);
}
