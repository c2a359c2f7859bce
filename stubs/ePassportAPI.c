/*
 * Stand-in for the native ePassport reader library, which cannot be had here. It holds only the
 * functions that the wrapper calls, keeps its state in memory and talks to the chip only through
 * the caller's registered custom readers: no PC/SC, no cryptography, no secure messaging. Each
 * failure returns the native error code and sets the text that ePassportAPIGetLastError returns.
 */
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/random.h>

#pragma pack(push, 4)
typedef struct { unsigned int length; unsigned char *data; } EPassportAPIDataBuffer;
#pragma pack(pop)
typedef struct { unsigned int count; EPassportAPIDataBuffer **items; } EPassportAPIDataBufferArray;
typedef struct { int shareMode; int useShortFileIdentifiers; } EPassportAPIReaderOptions;
typedef struct {
    void *userptr;
    int (*connect)(void *);
    int (*disconnect)(void *);
    int (*reset)(void *);
    int (*transmit)(void *, EPassportAPIDataBuffer *, EPassportAPIDataBuffer **);
    int (*release)(void *, EPassportAPIDataBuffer *);
} EPassportAPICustomReaderInterface;
typedef struct {
    void *userptr;
    int (*getCertificateChain)(void *, EPassportAPIDataBufferArray *, EPassportAPIDataBufferArray **, int *);
    int (*releaseDataBufferArray)(void *, EPassportAPIDataBufferArray *);
    int (*signChallenge)(void *, EPassportAPIDataBuffer *, EPassportAPIDataBuffer *, EPassportAPIDataBuffer **);
    int (*releaseDataBuffer)(void *, EPassportAPIDataBuffer *);
} EPassportAPITerminalAuthenticationInterface;
typedef struct {
    const char *url;
    int sslImplementation;
    const char *openSSLClientKeyFilename;
    const char *openSSLClientKeyPassword;
    const char *openSSLServerCertificateFilename;
    int openSSLSkipHostnameCheck;
    const char *windowsINetAPIClientCertificateSubjectName;
    const char *windowsINetAPIClientCertificateIssuerName;
    int serviceConnectTimeout;
} EPassportAPIWebserviceConfiguration;

#define LOG_CONFIG 0x1u
#define LOG_OPERATIONS 0x2u
#define LOG_AUTHENTICATION 0x4u
#define LOG_APDUS 0x20000u
#define EXCLUSIVE 0
#define RESET_CARD 1
#define USE_CERTIFICATE_DATABASE 0x1u
#define MAX_RESPONSE 4096

struct reader { char *name; EPassportAPICustomReaderInterface iface; struct reader *next; };
struct passport { char *reader; int shareMode; int sfi; struct passport *next; };
enum { KIND_X509, KIND_CV, KIND_CRL };
struct entry { int kind; unsigned int length; unsigned char *data; struct entry *next; };
enum { SETTING_NONE, SETTING_LOCAL, SETTING_CALLBACK, SETTING_TCC };
struct setting { int kind; unsigned int flags; EPassportAPITerminalAuthenticationInterface callback; char *url; };
typedef struct { unsigned char data[MAX_RESPONSE]; unsigned int length; unsigned int sw; } response;

static int initialized;
static unsigned int log_flags;
static void (*log_function)(void *, const char *);
static void *log_arg;
static char last_error[512];
static struct reader *readers;
static struct passport *passports;
static struct entry *store;
static struct setting ta, pa;

static int fail(int code, const char *format, ...)
{
    va_list args;
    va_start(args, format);
    vsnprintf(last_error, sizeof last_error, format, args);
    va_end(args);
    return code;
}

static void log_message(unsigned int category, const char *format, ...)
{
    char message[1024];
    va_list args;
    if (!log_function || !(log_flags & category))
        return;
    va_start(args, format);
    vsnprintf(message, sizeof message, format, args);
    va_end(args);
    log_function(log_arg, message);
}

static void log_hex(const char *direction, const unsigned char *bytes, unsigned int length)
{
    char *text;
    unsigned int i;
    if (!log_function || !(log_flags & LOG_APDUS))
        return;
    text = malloc(length * 3 + 8);
    strcpy(text, direction);
    for (i = 0; i < length; i++)
        sprintf(text + strlen(text), " %02X", bytes[i]);
    log_function(log_arg, text);
    free(text);
}

#define REQUIRE_INIT() \
    if (!initialized) return fail(4, "%s: the framework is not initialised", __func__)

static struct reader *find_reader(const char *name)
{
    struct reader *r;
    for (r = readers; r && name; r = r->next)
        if (strcmp(r->name, name) == 0)
            return r;
    return NULL;
}

static struct passport *find_passport(void *handle)
{
    struct passport *p;
    for (p = passports; p; p = p->next)
        if (p == handle)
            return p;
    return NULL;
}

static void clear_setting(struct setting *s)
{
    free(s->url);
    memset(s, 0, sizeof *s);
}

/* Sends one command through the passport's reader; the status word goes to r->sw. */
static int transmit(struct passport *p, const char *fn, const unsigned char *command, unsigned int length, response *r)
{
    struct reader *reader = find_reader(p->reader);
    EPassportAPIDataBuffer request = { length, (unsigned char *)command }, *reply = NULL;
    int code;
    if (!reader)
        return fail(6, "%s: reader '%s' is no longer registered", fn, p->reader);
    log_hex(">", command, length);
    code = reader->iface.transmit(reader->iface.userptr, &request, &reply);
    if (code)
        return fail(code, "%s: reader '%s' failed to transmit (code %d)", fn, p->reader, code);
    log_hex("<", reply->data, reply->length);
    r->sw = reply->length < 2 ? 0 : (reply->data[reply->length - 2] << 8) | reply->data[reply->length - 1];
    r->length = reply->length < 2 ? 0 : reply->length - 2;
    if (r->length > MAX_RESPONSE)
        r->length = MAX_RESPONSE;
    memcpy(r->data, reply->data, r->length);
    reader->iface.release(reader->iface.userptr, reply);
    return 0;
}

/* Sends a command with a data field, in short or extended length form, asking for a reply when le. */
static int transmit_data(struct passport *p, const char *fn, const unsigned char *header, const unsigned char *data, unsigned int length, int le, response *r)
{
    unsigned char *command = malloc(length + 9);
    unsigned int n = 4;
    int code;
    memcpy(command, header, 4);
    if (length > 255) {
        command[n++] = 0;
        command[n++] = length >> 8;
    }
    command[n++] = length & 0xFF;
    memcpy(command + n, data, length);
    n += length;
    if (le && length > 255)
        command[n++] = 0;
    if (le)
        command[n++] = 0;
    code = transmit(p, fn, command, n, r);
    free(command);
    return code;
}

/* Reads a whole elementary file, by short file identifier or by SELECT of its id. */
static int read_file(struct passport *p, const char *fn, unsigned char sfi, unsigned int fid, response *r)
{
    unsigned char by_sfi[] = { 0x00, 0xB0, 0x80 | sfi, 0x00, 0x00 };
    unsigned char select[] = { 0x00, 0xA4, 0x02, 0x0C, 0x02, fid >> 8, fid & 0xFF };
    unsigned char read[] = { 0x00, 0xB0, 0x00, 0x00, 0x00 };
    int code;
    if (p->sfi) {
        code = transmit(p, fn, by_sfi, sizeof by_sfi, r);
    } else {
        code = transmit(p, fn, select, sizeof select, r);
        if (!code && r->sw == 0x9000)
            code = transmit(p, fn, read, sizeof read, r);
    }
    if (code)
        return code;
    if (r->sw == 0x6A82)
        return fail(25, "%s: file %04X not found on the chip", fn, fid);
    if (r->sw != 0x9000)
        return fail(20, "%s: reading file %04X gave status %04X", fn, fid, r->sw);
    return 0;
}

/* Reads one BER-TLV at *pos; returns 0 when it does not fit in length. */
static int next_tlv(const unsigned char *bytes, unsigned int length, unsigned int *pos, unsigned int *tag, unsigned int *value, unsigned int *size)
{
    unsigned int i = *pos, n;
    if (i >= length)
        return 0;
    *tag = bytes[i++];
    if ((*tag & 0x1F) == 0x1F) {
        if (i >= length)
            return 0;
        *tag = (*tag << 8) | bytes[i++];
    }
    if (i >= length)
        return 0;
    *size = bytes[i++];
    if (*size & 0x80) {
        n = *size & 0x7F;
        if (n < 1 || n > 2 || i + n > length)
            return 0;
        for (*size = 0; n > 0; n--)
            *size = (*size << 8) | bytes[i++];
    }
    if (*size > length - i)
        return 0;
    *value = i;
    *pos = i + *size;
    return 1;
}

/* Finds tag in the TLVs of bytes, looking inside constructed ones. */
static int find_tag(const unsigned char *bytes, unsigned int length, unsigned int wanted, const unsigned char **value, unsigned int *size)
{
    unsigned int pos = 0, tag, start, n;
    while (next_tlv(bytes, length, &pos, &tag, &start, &n)) {
        if (tag == wanted) {
            *value = bytes + start;
            *size = n;
            return 1;
        }
        if (((tag > 0xFF ? tag >> 8 : tag) & 0x20) && find_tag(bytes + start, n, wanted, value, size))
            return 1;
    }
    return 0;
}

/* Reads EF.COM and turns its tag list into a mask with bit n for datagroup n. */
static int read_datagroups(struct passport *p, const char *fn, unsigned int *mask)
{
    static const unsigned char tags[] = { 0x61, 0x75, 0x63, 0x76, 0x65, 0x66, 0x67, 0x68, 0x69, 0x6A, 0x6B, 0x6C, 0x6D, 0x6E, 0x6F, 0x70 };
    response r;
    const unsigned char *list;
    unsigned int size, i, dg;
    int code = read_file(p, fn, 0x1E, 0x011E, &r);
    if (code)
        return code;
    if (r.length == 0 || r.data[0] != 0x60 || !find_tag(r.data, r.length, 0x5C, &list, &size))
        return fail(12, "%s: EF.COM holds no tag list", fn);
    *mask = 0;
    for (i = 0; i < size; i++)
        for (dg = 0; dg < sizeof tags; dg++)
            if (list[i] == tags[dg])
                *mask |= 1u << (dg + 1);
    return 0;
}

int ePassportAPIFrameworkInit(unsigned int flags, void (*log)(void *, const char *), void *arg)
{
    if (initialized)
        return fail(1, "%s: the framework is already initialised", __func__);
    initialized = 1;
    log_flags = flags;
    log_function = log;
    log_arg = arg;
    log_message(LOG_CONFIG, "%s: framework initialised, logging flags 0x%X", __func__, flags);
    return 0;
}

int ePassportAPIFrameworkDestroy(void)
{
    REQUIRE_INIT();
    while (readers) {
        struct reader *r = readers;
        readers = r->next;
        free(r->name);
        free(r);
    }
    while (passports) {
        struct passport *p = passports;
        passports = p->next;
        free(p->reader);
        free(p);
    }
    while (store) {
        struct entry *e = store;
        store = e->next;
        free(e->data);
        free(e);
    }
    clear_setting(&ta);
    clear_setting(&pa);
    initialized = 0;
    log_function = NULL;
    return 0;
}

const char *ePassportAPIGetLastError(void)
{
    return last_error;
}

int ePassportAPIRegisterCustomReader(const char *name, EPassportAPICustomReaderInterface *iface)
{
    struct reader *r;
    REQUIRE_INIT();
    if (!name || !*name || !iface)
        return fail(5, "%s: a reader needs a name and an interface", __func__);
    if (find_reader(name))
        return fail(14, "%s: reader '%s' is already registered", __func__, name);
    r = malloc(sizeof *r);
    r->name = strdup(name);
    r->iface = *iface;
    r->next = readers;
    readers = r;
    log_message(LOG_CONFIG, "%s: reader '%s' registered", __func__, name);
    return 0;
}

int ePassportAPIUnregisterCustomReader(const char *name)
{
    struct reader **link;
    REQUIRE_INIT();
    for (link = &readers; *link && name; link = &(*link)->next) {
        if (strcmp((*link)->name, name) == 0) {
            struct reader *r = *link;
            *link = r->next;
            free(r->name);
            free(r);
            log_message(LOG_CONFIG, "%s: reader '%s' unregistered", __func__, name);
            return 0;
        }
    }
    return fail(6, "%s: no reader '%s' is registered", __func__, name ? name : "");
}

int ePassportAPIInitPassport(const char *name, EPassportAPIReaderOptions *options, void **handle)
{
    static const unsigned char select[] = { 0x00, 0xA4, 0x04, 0x0C, 0x07, 0xA0, 0x00, 0x00, 0x02, 0x47, 0x10, 0x01 };
    struct reader *reader;
    struct passport *p, *open;
    response r;
    int code;
    REQUIRE_INIT();
    reader = find_reader(name);
    if (!reader || !options || !handle)
        return fail(5, "%s: no reader '%s' is registered", __func__, name ? name : "");
    log_message(LOG_OPERATIONS, "%s: reader '%s', share mode %d, short file identifiers %d", __func__, name, options->shareMode, options->useShortFileIdentifiers);
    for (open = passports; open; open = open->next)
        if (strcmp(open->reader, name) == 0 && (open->shareMode == EXCLUSIVE || options->shareMode == EXCLUSIVE))
            return fail(20, "%s: reader '%s' is held by another passport", __func__, name);
    code = reader->iface.connect(reader->iface.userptr);
    if (code)
        return fail(code, "%s: reader '%s' failed to connect (code %d)", __func__, name, code);
    p = calloc(1, sizeof *p);
    p->reader = strdup(name);
    p->shareMode = options->shareMode;
    p->sfi = options->useShortFileIdentifiers;
    code = transmit(p, __func__, select, sizeof select, &r);
    if (!code && r.sw != 0x9000)
        code = fail(35, "%s: selecting the eMRTD application gave status %04X", __func__, r.sw);
    if (code) {
        reader->iface.disconnect(reader->iface.userptr);
        free(p->reader);
        free(p);
        return code;
    }
    p->next = passports;
    passports = p;
    *handle = p;
    return 0;
}

int ePassportAPIFreePassport(void *handle, int mode)
{
    struct passport **link;
    struct reader *reader;
    struct passport *p;
    int code = 0;
    REQUIRE_INIT();
    for (link = &passports; *link && *link != handle; link = &(*link)->next)
        ;
    if (!*link)
        return fail(6, "%s: unknown passport handle", __func__);
    p = *link;
    *link = p->next;
    log_message(LOG_OPERATIONS, "%s: reader '%s', disconnect mode %d", __func__, p->reader, mode);
    reader = find_reader(p->reader);
    if (reader && mode == RESET_CARD)
        code = reader->iface.reset(reader->iface.userptr);
    if (reader && !code)
        code = reader->iface.disconnect(reader->iface.userptr);
    if (code)
        fail(code, "%s: reader '%s' failed to disconnect (code %d)", __func__, p->reader, code);
    free(p->reader);
    free(p);
    return code;
}

int ePassportAPIGetDatagroups(void *handle, int fileType, unsigned int *mask)
{
    struct passport *p = find_passport(handle);
    REQUIRE_INIT();
    if (!p || !mask)
        return fail(6, "%s: unknown passport handle", __func__);
    log_message(LOG_OPERATIONS, "%s: reader '%s', file type %d", __func__, p->reader, fileType);
    if (fileType != 0 && fileType != 2)
        return fail(2, "%s: file type %d is not supported, only EF.COM", __func__, fileType);
    return read_datagroups(p, __func__, mask);
}

/* Active or chip authentication: needs datagroup dg in EF.COM, fills data from offset from with
   fresh random bytes, sends it after header and succeeds on 9000 (and a reply, when le asks). */
static int authenticate(void *handle, const char *fn, const char *what, unsigned int dg, const unsigned char *header, unsigned char *data, unsigned int length, unsigned int from, int le)
{
    struct passport *p = find_passport(handle);
    unsigned int mask;
    response r;
    int code;
    if (!p)
        return fail(6, "%s: unknown passport handle", fn);
    log_message(LOG_OPERATIONS, "%s: reader '%s'", fn, p->reader);
    if ((code = read_datagroups(p, fn, &mask)))
        return code;
    if (!(mask & (1u << dg)))
        return fail(2, "%s: the passport has no DG%u, %s authentication is not supported", fn, dg, what);
    getrandom(data + from, length - from, 0);
    if ((code = transmit_data(p, fn, header, data, length, le, &r)))
        return code;
    if (r.sw != 0x9000 || (le && r.length == 0)) {
        log_message(LOG_AUTHENTICATION, "%s: %s authentication failed", fn, what);
        return fail(26, "%s: the chip refused %s authentication with status %04X", fn, what, r.sw);
    }
    log_message(LOG_AUTHENTICATION, "%s: %s authentication succeeded", fn, what);
    return 0;
}

int ePassportAPIPerformActiveAuthentication(void *handle)
{
    static const unsigned char internal_authenticate[] = { 0x00, 0x88, 0x00, 0x00 };
    unsigned char challenge[8];
    REQUIRE_INIT();
    return authenticate(handle, __func__, "active", 15, internal_authenticate, challenge, sizeof challenge, 0, 1);
}

int ePassportAPIPerformChipAuthentication(void *handle)
{
    static const unsigned char mse_set_kat[] = { 0x00, 0x22, 0x41, 0xA6 };
    unsigned char ephemeral_key[34] = { 0x91, 32 };
    REQUIRE_INIT();
    return authenticate(handle, __func__, "chip", 14, mse_set_kat, ephemeral_key, sizeof ephemeral_key, 2, 0);
}

/* The chain from the stored CV certificates, in the order added; freed by free_chain. */
static EPassportAPIDataBufferArray *stored_chain(void)
{
    EPassportAPIDataBufferArray *chain = calloc(1, sizeof *chain);
    struct entry *e;
    unsigned int n = 0;
    for (e = store; e; e = e->next)
        n++;
    chain->items = calloc(n + 1, sizeof *chain->items);
    for (e = store; e; e = e->next) {
        if (e->kind == KIND_CV) {
            chain->items[chain->count] = malloc(sizeof(EPassportAPIDataBuffer));
            chain->items[chain->count]->length = e->length;
            chain->items[chain->count++]->data = e->data;
        }
    }
    return chain;
}

static void free_chain(EPassportAPIDataBufferArray *chain)
{
    unsigned int i;
    for (i = 0; i < chain->count; i++)
        free(chain->items[i]);
    free(chain->items);
    free(chain);
}

static int terminal_authentication(struct passport *p, const char *fn, EPassportAPIDataBufferArray *chain)
{
    static const unsigned char verify[] = { 0x00, 0x2A, 0x00, 0xBE };
    static const unsigned char get_challenge[] = { 0x00, 0x84, 0x00, 0x00, 0x08 };
    static const unsigned char external[] = { 0x00, 0x82, 0x00, 0x00 };
    EPassportAPIDataBuffer holder, challenge, *signature = NULL;
    EPassportAPIDataBuffer *last;
    const unsigned char *value;
    unsigned int i;
    response r;
    int code;
    if (chain->count == 0)
        return fail(32, "%s: no certificate chain could be built", fn);
    for (i = 0; i < chain->count; i++) {
        if ((code = transmit_data(p, fn, verify, chain->items[i]->data, chain->items[i]->length, 0, &r)))
            return code;
        if (r.sw != 0x9000)
            return fail(34, "%s: the chip refused certificate %u with status %04X", fn, i, r.sw);
    }
    last = chain->items[chain->count - 1];
    if (!find_tag(last->data, last->length, 0x5F20, &value, &holder.length))
        return fail(12, "%s: the terminal certificate has no holder reference", fn);
    holder.data = (unsigned char *)value;
    if ((code = transmit(p, fn, get_challenge, sizeof get_challenge, &r)))
        return code;
    if (r.sw != 0x9000)
        return fail(20, "%s: GET CHALLENGE gave status %04X", fn, r.sw);
    if (ta.kind == SETTING_LOCAL)
        return fail(33, "%s: no private key is stored for the terminal certificate", fn);
    challenge.length = r.length;
    challenge.data = r.data;
    code = ta.callback.signChallenge(ta.callback.userptr, &holder, &challenge, &signature);
    if (code)
        return fail(code, "%s: the callback failed to sign the challenge (code %d)", fn, code);
    code = transmit_data(p, fn, external, signature->data, signature->length, 0, &r);
    ta.callback.releaseDataBuffer(ta.callback.userptr, signature);
    if (code)
        return code;
    if (r.sw != 0x9000)
        return fail(26, "%s: EXTERNAL AUTHENTICATE gave status %04X", fn, r.sw);
    return 0;
}

int ePassportAPIPerformTerminalAuthentication2(void *handle, unsigned int flags)
{
    struct passport *p = find_passport(handle);
    EPassportAPIDataBufferArray references = { 0, NULL }, *chain = NULL;
    EPassportAPIDataBuffer items[8];
    EPassportAPIDataBuffer *pointers[8];
    unsigned int pos = 0, tag, start, size;
    int code, selected = -1, from_callback;
    response r;
    REQUIRE_INIT();
    if (!p)
        return fail(6, "%s: unknown passport handle", __func__);
    log_message(LOG_OPERATIONS, "%s: reader '%s', flags 0x%X", __func__, p->reader, flags);
    if (ta.kind == SETTING_NONE)
        return fail(4, "%s: no terminal authentication interface is set", __func__);
    if (ta.kind == SETTING_TCC)
        return fail(40, "%s: no answer from the TCC service at %s", __func__, ta.url);
    if ((code = read_file(p, __func__, 0x1C, 0x011C, &r)))
        return code;
    while (references.count < 8 && next_tlv(r.data, r.length, &pos, &tag, &start, &size) && tag == 0x42) {
        items[references.count].length = size;
        items[references.count].data = r.data + start;
        pointers[references.count] = &items[references.count];
        references.count++;
    }
    references.items = pointers;
    from_callback = ta.kind == SETTING_CALLBACK && !(ta.flags & USE_CERTIFICATE_DATABASE);
    if (from_callback) {
        code = ta.callback.getCertificateChain(ta.callback.userptr, &references, &chain, &selected);
        if (code)
            return fail(code, "%s: the callback failed to give a certificate chain (code %d)", __func__, code);
        log_message(LOG_AUTHENTICATION, "%s: the callback selected certificate authority reference %d", __func__, selected);
    } else {
        chain = stored_chain();
    }
    code = terminal_authentication(p, __func__, chain);
    if (from_callback)
        ta.callback.releaseDataBufferArray(ta.callback.userptr, chain);
    else
        free_chain(chain);
    log_message(LOG_AUTHENTICATION, "%s: terminal authentication %s", __func__, code ? "failed" : "succeeded");
    return code;
}

/* Replaces a TA or PA setting with a plain one (local storage or none) and logs what it now is. */
static int set_kind(struct setting *s, const char *fn, int kind, const char *what)
{
    clear_setting(s);
    s->kind = kind;
    log_message(LOG_CONFIG, "%s: %s", fn, what);
    return 0;
}

static int set_tcc(struct setting *s, const char *fn, EPassportAPIWebserviceConfiguration *config)
{
    if (!config || !config->url || !*config->url)
        return fail(5, "%s: the TCC configuration needs a URL", fn);
    clear_setting(s);
    s->kind = SETTING_TCC;
    s->url = strdup(config->url);
    log_message(LOG_CONFIG, "%s: TCC service %s, SSL implementation %d, timeout %d", fn, config->url, config->sslImplementation, config->serviceConnectTimeout);
    return 0;
}

int ePassportAPIInitTerminalAuthenticationLocalStorage(void)
{
    REQUIRE_INIT();
    return set_kind(&ta, __func__, SETTING_LOCAL, "terminal authentication uses local storage");
}

int ePassportAPIInitTerminalAuthenticationCallbackInterfaceEx(EPassportAPITerminalAuthenticationInterface *iface, unsigned int flags)
{
    REQUIRE_INIT();
    if (!iface)
        return fail(5, "%s: no callback interface given", __func__);
    clear_setting(&ta);
    ta.kind = SETTING_CALLBACK;
    ta.callback = *iface;
    ta.flags = flags;
    log_message(LOG_CONFIG, "%s: terminal authentication uses a callback, flags 0x%X", __func__, flags);
    return 0;
}

int ePassportAPIInitTerminalAuthenticationTCCInterface(EPassportAPIWebserviceConfiguration *config)
{
    REQUIRE_INIT();
    return set_tcc(&ta, __func__, config);
}

int ePassportAPIClearTerminalAuthenticationInterface(void)
{
    REQUIRE_INIT();
    return set_kind(&ta, __func__, SETTING_NONE, "terminal authentication interface cleared");
}

int ePassportAPIInitPassiveAuthenticationLocalStorage(void)
{
    REQUIRE_INIT();
    return set_kind(&pa, __func__, SETTING_LOCAL, "passive authentication uses local storage");
}

int ePassportAPIInitPassiveAuthenticationTCCInterface(EPassportAPIWebserviceConfiguration *config)
{
    REQUIRE_INIT();
    return set_tcc(&pa, __func__, config);
}

int ePassportAPIClearPassiveAuthenticationInterface(void)
{
    REQUIRE_INIT();
    return set_kind(&pa, __func__, SETTING_NONE, "passive authentication interface cleared");
}

static int add_entry(const char *fn, int kind, EPassportAPIDataBuffer *bytes, void **handle)
{
    struct entry *e, **link;
    int der = bytes && bytes->length > 0 && bytes->data[0] == 0x30;
    int cv = bytes && bytes->length > 1 && bytes->data[0] == 0x7F && bytes->data[1] == 0x21;
    if (!(kind == KIND_CV ? cv : der))
        return fail(12, "%s: the data is not a %s", fn, kind == KIND_CV ? "CV certificate" : "DER structure");
    for (link = &store; *link; link = &(*link)->next)
        if ((*link)->kind == kind && (*link)->length == bytes->length && memcmp((*link)->data, bytes->data, bytes->length) == 0)
            return fail(14, "%s: the item is already in the store", fn);
    e = calloc(1, sizeof *e);
    e->kind = kind;
    e->length = bytes->length;
    e->data = malloc(bytes->length);
    memcpy(e->data, bytes->data, bytes->length);
    *link = e;
    *handle = e;
    return 0;
}

static int remove_entry(const char *fn, int certificate, void *handle)
{
    struct entry **link;
    for (link = &store; *link; link = &(*link)->next) {
        if (*link == handle && ((*link)->kind != KIND_CRL) == certificate) {
            struct entry *e = *link;
            *link = e->next;
            free(e->data);
            free(e);
            return 0;
        }
    }
    return fail(6, "%s: the reference is not in the store", fn);
}

int ePassportAPIAddX509Certificate(EPassportAPIDataBuffer *bytes, void **handle)
{
    REQUIRE_INIT();
    return add_entry(__func__, KIND_X509, bytes, handle);
}

int ePassportAPIAddCVCertificate(EPassportAPIDataBuffer *bytes, void **handle)
{
    REQUIRE_INIT();
    return add_entry(__func__, KIND_CV, bytes, handle);
}

int ePassportAPIAddRevocationList(EPassportAPIDataBuffer *bytes, void **handle)
{
    REQUIRE_INIT();
    return add_entry(__func__, KIND_CRL, bytes, handle);
}

int ePassportAPIRemoveCertificate(void *handle)
{
    REQUIRE_INIT();
    return remove_entry(__func__, 1, handle);
}

int ePassportAPIRemoveRevocationList(void *handle)
{
    REQUIRE_INIT();
    return remove_entry(__func__, 0, handle);
}
