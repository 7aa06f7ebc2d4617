/* Stand-in for libvallevel, the native PST toolkit that src/Vallevel binds:
 * the same C ABI (JSON in, JSON out). Reading is done for real through
 * libpff; the operations that write PST files need a licence, and this
 * stand-in grants none. */
#define _GNU_SOURCE
#include <libpff.h>
#include <cjson/cJSON.h>
#include <errno.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

typedef libpff_item_t item;
typedef struct pst { uint64_t id; libpff_file_t *f; struct pst *next; } pst;
static pst *open_files;
static uint64_t last_id;
static pthread_mutex_t files_lock = PTHREAD_MUTEX_INITIALIZER; // guards the two above

// A failure: the exit code, and {"error":{...}} as the answer.
static int fail(int code, const char *id, char **out, const char *fmt, ...) {
    char msg[512];
    va_list ap;
    va_start(ap, fmt); vsnprintf(msg, sizeof msg, fmt, ap); va_end(ap);
    cJSON *e = cJSON_CreateObject(), *o = cJSON_AddObjectToObject(e, "error");
    cJSON_AddStringToObject(o, "code", id);
    cJSON_AddStringToObject(o, "message", msg);
    *out = cJSON_PrintUnformatted(e); cJSON_Delete(e);
    return code;
}

static int answer(cJSON *j, int code, char **out) {
    *out = cJSON_PrintUnformatted(j); cJSON_Delete(j);
    return code;
}

// An entry's UTF-8 string (malloc'd), NULL when missing.
static char *str(item *it, int set, uint32_t type) {
    size_t n = 0;
    if (libpff_item_get_entry_value_utf8_string_size(it, set, type, &n, 0, NULL) != 1 || !n) return NULL;
    char *s = malloc(n);
    if (libpff_item_get_entry_value_utf8_string(it, set, type, (uint8_t *)s, n, 0, NULL) == 1) return s;
    free(s); return NULL;
}

static uint32_t u32(item *it, int set, uint32_t type) {
    uint32_t v = 0;
    libpff_item_get_entry_value_32bit(it, set, type, &v, 0, NULL);
    return v;
}

// Adds s ("" when NULL, unless skipped) and frees it.
static void put(cJSON *o, const char *key, char *s, int skip_null) {
    if (s || !skip_null) cJSON_AddStringToObject(o, key, s ? s : "");
    free(s);
}

static char *subject(item *m) {
    char *s = str(m, 0, LIBPFF_ENTRY_TYPE_MESSAGE_SUBJECT);
    if (s && s[0] == 1 && s[1]) memmove(s, s + 2, strlen(s + 2) + 1); // prefix length marker
    return s;
}

static int date(item *m, long long *secs) {
    uint64_t t = 0;
    if (libpff_message_get_client_submit_time(m, &t, NULL) != 1 || !t)
        libpff_message_get_delivery_time(m, &t, NULL);
    *secs = (long long)(t / 10000000) - 11644473600LL;
    return t != 0;
}

static cJSON *folders(item *f) {
    cJSON *a = cJSON_CreateArray();
    int n = 0;
    libpff_folder_get_number_of_sub_folders(f, &n, NULL);
    for (int i = 0; i < n; i++) {
        item *s = NULL;
        uint32_t nid = 0;
        int count = 0;
        if (libpff_folder_get_sub_folder(f, i, &s, NULL) != 1) continue;
        libpff_item_get_identifier(s, &nid, NULL);
        libpff_folder_get_number_of_sub_messages(s, &count, NULL);
        cJSON *o = cJSON_CreateObject();
        cJSON_AddNumberToObject(o, "nid", nid);
        put(o, "name", str(s, 0, LIBPFF_ENTRY_TYPE_DISPLAY_NAME), 0);
        cJSON_AddNumberToObject(o, "count", count);
        cJSON_AddNumberToObject(o, "unread", u32(s, 0, LIBPFF_ENTRY_TYPE_NUMBER_OF_UNREAD_CONTENT_ITEMS));
        cJSON_AddBoolToObject(o, "search", (nid & 0x1f) == 3);
        cJSON_AddItemToObject(o, "folders", folders(s));
        cJSON_AddItemToArray(a, o);
        libpff_item_free(&s, NULL);
    }
    return a;
}

// Calls fn on each message of folder f, and of its subfolders when deep.
typedef void (*visit)(item *m, uint32_t nid, void *ctx);
static void walk(item *f, int deep, visit fn, void *ctx) {
    int n = 0;
    libpff_folder_get_number_of_sub_messages(f, &n, NULL);
    for (int i = 0; i < n; i++) {
        item *m = NULL;
        uint32_t nid = 0;
        if (libpff_folder_get_sub_message(f, i, &m, NULL) != 1) continue;
        libpff_item_get_identifier(m, &nid, NULL);
        fn(m, nid, ctx);
        libpff_item_free(&m, NULL);
    }
    n = 0;
    if (deep) libpff_folder_get_number_of_sub_folders(f, &n, NULL);
    for (int i = 0; i < n; i++) {
        item *s = NULL;
        if (libpff_folder_get_sub_folder(f, i, &s, NULL) != 1) continue;
        walk(s, 1, fn, ctx);
        libpff_item_free(&s, NULL);
    }
}

typedef struct { const char *query; long offset, limit, matched; cJSON *items; } page;

static void page_item(item *m, uint32_t nid, void *ctx) {
    page *p = ctx;
    char *subj = subject(m), *from = str(m, 0, LIBPFF_ENTRY_TYPE_MESSAGE_SENDER_NAME);
    int hit = !*p->query || (subj && strcasestr(subj, p->query)) || (from && strcasestr(from, p->query));
    long have = cJSON_GetArraySize(p->items);
    if (hit && p->matched++ >= p->offset && (!p->limit || have < p->limit)) {
        cJSON *o = cJSON_CreateObject();
        long long secs;
        int atts = 0;
        cJSON_AddNumberToObject(o, "nid", nid);
        put(o, "subject", subj, 0);
        put(o, "from", from, 0);
        subj = from = NULL;
        if (date(m, &secs)) cJSON_AddNumberToObject(o, "date", secs);
        cJSON_AddNumberToObject(o, "size", u32(m, 0, LIBPFF_ENTRY_TYPE_MESSAGE_SIZE));
        cJSON_AddBoolToObject(o, "read", u32(m, 0, LIBPFF_ENTRY_TYPE_MESSAGE_FLAGS) & 1);
        libpff_message_get_number_of_attachments(m, &atts, NULL);
        cJSON_AddBoolToObject(o, "attachments", atts > 0);
        cJSON_AddItemToArray(p->items, o);
    }
    free(subj); free(from);
}

// A body, without the end of string character that libpff counts.
static char *body(item *m, int (*size)(item *, size_t *, libpff_error_t **),
                  int (*get)(item *, uint8_t *, size_t, libpff_error_t **), size_t *n) {
    if (size(m, n, NULL) != 1 || !*n) return NULL;
    char *b = malloc(*n);
    if (get(m, (uint8_t *)b, *n, NULL) != 1) { free(b); return NULL; }
    if (!b[*n - 1]) --*n;
    return b;
}

static char *base64(const uint8_t *d, size_t n) {
    static const char t[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
    char *o = malloc(4 * ((n + 2) / 3) + 1), *p = o;
    for (size_t i = 0; i < n; i += 3) {
        uint32_t v = d[i] << 16 | (i + 1 < n ? d[i + 1] << 8 : 0) | (i + 2 < n ? d[i + 2] : 0);
        *p++ = t[v >> 18 & 63];
        *p++ = t[v >> 12 & 63];
        *p++ = i + 1 < n ? t[v >> 6 & 63] : '=';
        *p++ = i + 2 < n ? t[v & 63] : '=';
    }
    *p = 0;
    return o;
}

static cJSON *person(char *name, char *email) {
    cJSON *o = cJSON_CreateObject();
    put(o, "name", name, 0);
    put(o, "email", email, 1);
    return o;
}

static char *filename(item *a) {
    char *s = str(a, 0, LIBPFF_ENTRY_TYPE_ATTACHMENT_FILENAME_LONG);
    if (!s) s = str(a, 0, LIBPFF_ENTRY_TYPE_ATTACHMENT_FILENAME_SHORT);
    return s ? s : str(a, 0, LIBPFF_ENTRY_TYPE_DISPLAY_NAME);
}

static cJSON *message(item *m, uint32_t nid) {
    cJSON *o = cJSON_CreateObject(), *to = cJSON_CreateArray(), *cc = cJSON_CreateArray(),
          *bcc = cJSON_CreateArray(), *atts = cJSON_CreateArray();
    item *r = NULL;
    int n = 0;
    long long secs;
    size_t len;
    cJSON_AddNumberToObject(o, "nid", nid);
    put(o, "class", str(m, 0, LIBPFF_ENTRY_TYPE_MESSAGE_CLASS), 0);
    put(o, "subject", subject(m), 0);
    cJSON_AddItemToObject(o, "from", person(str(m, 0, LIBPFF_ENTRY_TYPE_MESSAGE_SENDER_NAME),
                                            str(m, 0, LIBPFF_ENTRY_TYPE_MESSAGE_SENDER_EMAIL_ADDRESS)));
    if (libpff_message_get_recipients(m, &r, NULL) == 1) {
        libpff_item_get_number_of_record_sets(r, &n, NULL);
        for (int i = 0; i < n; i++) {
            uint32_t type = u32(r, i, LIBPFF_ENTRY_TYPE_RECIPIENT_TYPE);
            if (type >= 1 && type <= 3)
                cJSON_AddItemToArray(type == 1 ? to : type == 2 ? cc : bcc,
                    person(str(r, i, LIBPFF_ENTRY_TYPE_DISPLAY_NAME), str(r, i, LIBPFF_ENTRY_TYPE_EMAIL_ADDRESS)));
        }
        libpff_item_free(&r, NULL);
    }
    cJSON_AddItemToObject(o, "to", to);
    cJSON_AddItemToObject(o, "cc", cc);
    cJSON_AddItemToObject(o, "bcc", bcc);
    if (date(m, &secs)) cJSON_AddNumberToObject(o, "date", secs);
    char *text = body(m, libpff_message_get_plain_text_body_size, libpff_message_get_plain_text_body, &len);
    if (text) text[len] = 0;
    put(o, "body", text, 1);
    char *html = body(m, libpff_message_get_html_body_size, libpff_message_get_html_body, &len);
    if (html) {
        uint32_t cp = u32(m, 0, LIBPFF_ENTRY_TYPE_MESSAGE_BODY_CODEPAGE);
        char charset[24] = "utf-8";
        if (!cp) cp = u32(m, 0, LIBPFF_ENTRY_TYPE_MESSAGE_CODEPAGE);
        if (cp != 65001) snprintf(charset, sizeof charset, "windows-%u", cp);
        put(o, "html_base64", base64((uint8_t *)html, len), 1);
        if (cp) cJSON_AddStringToObject(o, "html_charset", charset);
        free(html);
    }
    n = 0;
    libpff_message_get_number_of_attachments(m, &n, NULL);
    for (int i = 0; i < n; i++) {
        item *a = NULL;
        size64_t size = 0;
        if (libpff_message_get_attachment(m, i, &a, NULL) != 1) continue;
        cJSON *x = cJSON_CreateObject();
        cJSON_AddNumberToObject(x, "index", i);
        put(x, "filename", filename(a), 0);
        put(x, "mime", str(a, 0, 0x370e), 1); // PR_ATTACH_MIME_TAG
        libpff_attachment_get_data_size(a, &size, NULL);
        cJSON_AddNumberToObject(x, "size", size);
        cJSON_AddItemToArray(atts, x);
        libpff_item_free(&a, NULL);
    }
    cJSON_AddItemToObject(o, "attachments", atts);
    return o;
}

static libpff_file_t *open_pst(const char *path) {
    libpff_file_t *f = NULL;
    if (libpff_file_initialize(&f, NULL) == 1 && libpff_file_open(f, path, LIBPFF_OPEN_READ, NULL) == 1)
        return f;
    libpff_file_free(&f, NULL);
    return NULL;
}

static void close_pst(libpff_file_t *f) {
    libpff_file_close(f, NULL);
    libpff_file_free(&f, NULL);
}

static libpff_file_t *find(uint64_t handle) {
    libpff_file_t *f = NULL;
    pthread_mutex_lock(&files_lock);
    for (pst *p = open_files; p && !f; p = p->next)
        if (p->id == handle) f = p->f;
    pthread_mutex_unlock(&files_lock);
    return f;
}

const char *mt_version(void) {
    static char v[64];
    snprintf(v, sizeof v, "vallevel-stub 1.0 (libpff %s)", libpff_get_version());
    return v;
}

int mt_licence(const char *key, char **out) {
    if (!key || !*key) return fail(2, "PST-U001", out, "no licence key given");
    return fail(5, "PST-L001", out, "licence key not accepted: this build grants no licence");
}

int mt_open(const char *path, uint64_t *handle, char **out) {
    libpff_file_t *f = open_pst(path);
    item *store = NULL, *root = NULL;
    size64_t size = 0;
    *handle = 0;
    if (!f) return fail(1, "PST-R001", out, "cannot open %s as a PST file", path);
    cJSON *o = cJSON_CreateObject();
    if (libpff_file_get_message_store(f, &store, NULL) == 1)
        put(o, "store_name", str(store, 0, LIBPFF_ENTRY_TYPE_DISPLAY_NAME), 0);
    libpff_file_get_size(f, &size, NULL);
    cJSON_AddNumberToObject(o, "size_bytes", size);
    if (libpff_file_get_root_folder(f, &root, NULL) == 1)
        cJSON_AddItemToObject(o, "folders", folders(root));
    libpff_item_free(&store, NULL);
    libpff_item_free(&root, NULL);
    pst *p = malloc(sizeof *p);
    pthread_mutex_lock(&files_lock);
    *p = (pst){ ++last_id, f, open_files };
    open_files = p;
    pthread_mutex_unlock(&files_lock);
    *handle = p->id;
    return answer(o, 0, out);
}

static int number(cJSON *r, const char *key, double *v) {
    cJSON *x = cJSON_GetObjectItem(r, key);
    if (cJSON_IsNumber(x)) *v = x->valuedouble;
    return cJSON_IsNumber(x);
}

int mt_call(uint64_t handle, const char *request, char **out) {
    libpff_file_t *f = find(handle);
    if (!f) return fail(6, "PST-U002", out, "unknown handle %llu", (unsigned long long)handle);
    cJSON *r = cJSON_Parse(request);
    const char *op = cJSON_GetStringValue(cJSON_GetObjectItem(r, "op")),
               *query = cJSON_GetStringValue(cJSON_GetObjectItem(r, "query"));
    double nid = 0, offset = 0, limit = 0;
    item *it = NULL;
    int code;
    number(r, "offset", &offset);
    number(r, "limit", &limit);
    page p = { query ? query : "", offset, limit, 0, cJSON_CreateArray() };
    if (op && !strcmp(op, "message") && number(r, "nid", &nid)) {
        if (libpff_file_get_item_by_identifier(f, nid, &it, NULL) == 1)
            code = answer(message(it, nid), 0, out);
        else code = fail(1, "PST-R002", out, "no message %.0f", nid);
    } else if (op && (!strcmp(op, "search") || (!strcmp(op, "page") && number(r, "folder", &nid)))) {
        int found = *op == 's' ? libpff_file_get_root_folder(f, &it, NULL) == 1
                               : libpff_file_get_item_by_identifier(f, nid, &it, NULL) == 1;
        if (found) {
            walk(it, *op == 's', page_item, &p);
            cJSON *o = cJSON_CreateObject();
            cJSON_AddNumberToObject(o, "matched", p.matched);
            cJSON_AddItemToObject(o, "items", p.items);
            p.items = NULL;
            code = answer(o, 0, out);
        } else code = fail(1, "PST-R003", out, "no folder %.0f", nid);
    } else code = fail(2, "PST-U001", out, "bad request: %s", request);
    libpff_item_free(&it, NULL);
    cJSON_Delete(p.items);
    cJSON_Delete(r);
    return code;
}

int mt_attachment(uint64_t handle, uint32_t nid, uint32_t index, char **name, uint8_t **bytes, size_t *len) {
    libpff_file_t *f = find(handle);
    item *m = NULL, *a = NULL;
    size64_t size = 0;
    int n = 0;
    *bytes = NULL;
    *len = 0;
    if (!f) return fail(6, "PST-U002", name, "unknown handle %llu", (unsigned long long)handle);
    if (libpff_file_get_item_by_identifier(f, nid, &m, NULL) == 1)
        libpff_message_get_number_of_attachments(m, &n, NULL);
    if (index >= (uint32_t)n || libpff_message_get_attachment(m, index, &a, NULL) != 1) {
        libpff_item_free(&m, NULL);
        return fail(1, "PST-R004", name, "no attachment %u of message %u", index, nid);
    }
    char *s = filename(a);
    cJSON *j = cJSON_CreateString(s ? s : "");
    free(s);
    if (libpff_attachment_get_data_size(a, &size, NULL) == 1 && size) {
        *bytes = malloc(size);
        libpff_attachment_data_seek_offset(a, 0, SEEK_SET, NULL);
        ssize_t got = libpff_attachment_data_read_buffer(a, *bytes, size, NULL);
        *len = got > 0 ? got : 0;
    }
    libpff_item_free(&a, NULL);
    libpff_item_free(&m, NULL);
    return answer(j, 0, name);
}

typedef struct { long items, written; const char *out; cJSON *outputs, *warnings; } run;

static void count_item(item *m, uint32_t nid, void *ctx) { ((run *)ctx)->items++; }

static void address(FILE *o, cJSON *p) {
    const char *email = cJSON_GetStringValue(cJSON_GetObjectItem(p, "email"));
    fprintf(o, email ? "%s <%s>" : "%s", cJSON_GetStringValue(cJSON_GetObjectItem(p, "name")), email);
}

// One message as <nid>.eml: headers, a blank line, the plain body.
static void export_item(item *m, uint32_t nid, void *ctx) {
    run *k = ctx;
    char path[4096], when[64];
    k->items++;
    snprintf(path, sizeof path, "%s/%u.eml", k->out, nid);
    FILE *o = fopen(path, "wb");
    if (!o) {
        cJSON *w = cJSON_CreateObject();
        cJSON_AddStringToObject(w, "code", "PST-W001");
        cJSON_AddStringToObject(w, "message", strerror(errno));
        cJSON_AddStringToObject(w, "item", path);
        cJSON_AddItemToArray(k->warnings, w);
        return;
    }
    cJSON *j = message(m, nid), *x, *date = cJSON_GetObjectItem(j, "date");
    fputs("From: ", o);
    address(o, cJSON_GetObjectItem(j, "from"));
    for (int cc = 0; cc < 2; cc++) {
        int first = 1;
        cJSON_ArrayForEach(x, cJSON_GetObjectItem(j, cc ? "cc" : "to")) {
            fputs(!first ? ", " : cc ? "\r\nCc: " : "\r\nTo: ", o);
            address(o, x);
            first = 0;
        }
    }
    fprintf(o, "\r\nSubject: %s\r\n", cJSON_GetStringValue(cJSON_GetObjectItem(j, "subject")));
    if (date) {
        time_t t = date->valuedouble;
        strftime(when, sizeof when, "%a, %d %b %Y %H:%M:%S +0000", gmtime(&t));
        fprintf(o, "Date: %s\r\n", when);
    }
    fputs("MIME-Version: 1.0\r\nContent-Type: text/plain; charset=utf-8\r\n\r\n", o);
    const char *text = cJSON_GetStringValue(cJSON_GetObjectItem(j, "body"));
    if (text) fputs(text, o);
    fclose(o);
    cJSON_Delete(j);
    cJSON_AddItemToArray(k->outputs, x = cJSON_CreateObject());
    cJSON_AddStringToObject(x, "path", path);
    k->written++;
}

static int kit(cJSON *r, run *k, char **out) {
    static const char *licensed[] = { "repair", "merge", "split", "dedup", "import", "convert" };
    const char *op = cJSON_GetStringValue(cJSON_GetObjectItem(r, "op")),
               *format = cJSON_GetStringValue(cJSON_GetObjectItem(r, "format"));
    cJSON *ins = cJSON_GetObjectItem(r, "inputs"), *one = cJSON_GetObjectItem(r, "input"), *x;
    for (int i = 0; op && i < 6; i++)
        if (!strcmp(op, licensed[i]))
            return fail(5, "PST-L002", out, "%s writes PST files and needs a licence; none is granted", op);
    int export = op && !strcmp(op, "export");
    if (!export && !(op && !strcmp(op, "inspect")))
        return fail(2, "PST-U001", out, "unknown op: %s", op ? op : "(none)");
    if (cJSON_IsString(one)) {
        ins = cJSON_AddArrayToObject(r, "inputs");
        cJSON_AddItemToArray(ins, cJSON_CreateString(one->valuestring));
    }
    if (!cJSON_GetArraySize(ins)) return fail(2, "PST-U001", out, "%s: no input", op);
    if (export && format && strcmp(format, "eml")) return fail(2, "PST-U001", out, "unknown format: %s", format);
    if (export && !k->out) return fail(2, "PST-U001", out, "export: no out");
    if (export && mkdir(k->out, 0777) && errno != EEXIST)
        return fail(1, "PST-W002", out, "cannot create %s: %s", k->out, strerror(errno));
    cJSON_ArrayForEach(x, ins) {
        libpff_file_t *f = open_pst(x->valuestring);
        item *root = NULL;
        if (!f) return fail(1, "PST-R001", out, "cannot open %s as a PST file", x->valuestring);
        if (libpff_file_get_root_folder(f, &root, NULL) == 1) walk(root, 1, export ? export_item : count_item, k);
        libpff_item_free(&root, NULL);
        close_pst(f);
    }
    int warned = cJSON_GetArraySize(k->warnings) > 0;
    cJSON *o = cJSON_CreateObject(), *counts;
    cJSON_AddStringToObject(o, "status", warned ? "warnings" : "ok");
    cJSON_AddItemToObject(o, "warnings", k->warnings);
    cJSON_AddItemToObject(o, "errors", cJSON_CreateArray());
    cJSON_AddItemToObject(o, "outputs", k->outputs);
    k->warnings = k->outputs = NULL;
    counts = cJSON_AddObjectToObject(o, "counts");
    cJSON_AddNumberToObject(counts, "input_items", k->items);
    if (export) cJSON_AddNumberToObject(counts, "output_items", k->written);
    return answer(o, warned ? 3 : 0, out);
}

int mt_run(const char *request, char **out) {
    cJSON *r = cJSON_Parse(request);
    run k = { 0, 0, cJSON_GetStringValue(cJSON_GetObjectItem(r, "out")), cJSON_CreateArray(), cJSON_CreateArray() };
    int code = kit(r, &k, out);
    cJSON_Delete(k.outputs);
    cJSON_Delete(k.warnings);
    cJSON_Delete(r);
    return code;
}

void mt_close(uint64_t handle) {
    pst *gone = NULL;
    pthread_mutex_lock(&files_lock);
    for (pst **p = &open_files; *p; p = &(*p)->next)
        if ((*p)->id == handle) {
            gone = *p;
            *p = gone->next;
            break;
        }
    pthread_mutex_unlock(&files_lock);
    if (gone) close_pst(gone->f);
    free(gone);
}

void mt_free(char *p) { free(p); }

void mt_free_bytes(uint8_t *p, size_t len) { (void)len; free(p); }
