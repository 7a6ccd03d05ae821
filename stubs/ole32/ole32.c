/* Stand-in for ole32.dll's structured storage (StgOpenStorage, IStorage, IStream), which this
 * machine lacks. A storage file is a directory here, a storage a subdirectory and a stream a
 * file. Only what MoStg calls is implemented; Mono loads it as libole32.so beside the assembly. */
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;
#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define STG_E_FILENOTFOUND ((HRESULT)0x80030002)
#define STG_E_WRITEFAULT ((HRESULT)0x8003001D)

typedef struct Object {
    void **vtbl;
    int refs;
    char *path; /* storages */
    int fd;     /* streams */
} Object;

typedef struct {
    WCHAR *name;
    uint32_t type;
    uint64_t cbSize;
    uint32_t times[6], grfMode, grfLocksSupported;
    uint8_t clsid[16];
    uint32_t grfStateBits, reserved;
} STATSTG;

static HRESULT QueryInterface(Object *self, const void *iid, void **out)
{
    self->refs++;
    *out = self;
    return S_OK;
}

static uint32_t AddRef(Object *self) { return ++self->refs; }

static uint32_t Release(Object *self)
{
    if (--self->refs > 0)
        return self->refs;
    if (self->path)
        free(self->path);
    else
        close(self->fd);
    free(self);
    return 0;
}

static HRESULT NotImplemented(void) { return E_NOTIMPL; }

/* parent + '/' + the UTF-16 name as UTF-8, '\' read as '/' */
static char *JoinPath(const char *parent, const WCHAR *name)
{
    size_t n = 0, len = strlen(parent);
    while (name[n]) n++;
    char *path = malloc(len + 2 + 3 * n), *p = path + len;
    memcpy(path, parent, len);
    if (len) *p++ = '/';
    for (; *name; name++) {
        WCHAR c = *name == '\\' ? '/' : *name;
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return path;
}

static Object *New(void **vtbl, char *path, int fd)
{
    Object *o = calloc(1, sizeof(Object));
    o->vtbl = vtbl;
    o->refs = 1;
    o->path = path;
    o->fd = fd;
    return o;
}

static HRESULT Read(Object *self, void *pv, uint32_t cb, uint32_t *pcbRead)
{
    ssize_t n = read(self->fd, pv, cb);
    if (pcbRead) *pcbRead = n < 0 ? 0 : (uint32_t)n;
    return n < 0 ? STG_E_FILENOTFOUND : S_OK;
}

static HRESULT Write(Object *self, const void *pv, uint32_t cb, uint32_t *pcbWritten)
{
    ssize_t n = write(self->fd, pv, cb);
    if (pcbWritten) *pcbWritten = n < 0 ? 0 : (uint32_t)n;
    return n < 0 ? STG_E_WRITEFAULT : S_OK;
}

static HRESULT SetSize(Object *self, uint64_t size)
{
    return ftruncate(self->fd, (off_t)size) == 0 ? S_OK : STG_E_WRITEFAULT;
}

static HRESULT Commit(Object *self, uint32_t flags)
{
    return fsync(self->fd) == 0 ? S_OK : STG_E_WRITEFAULT;
}

static HRESULT Stat(Object *self, STATSTG *stat, uint32_t flags)
{
    struct stat st;
    memset(stat, 0, sizeof *stat);
    if (fstat(self->fd, &st) != 0)
        return STG_E_FILENOTFOUND;
    stat->type = 2; /* STGTY_STREAM */
    stat->cbSize = (uint64_t)st.st_size;
    return S_OK;
}

static void *streamVtbl[] = {
    QueryInterface, AddRef, Release, Read, Write, NotImplemented, SetSize, NotImplemented,
    Commit, NotImplemented, NotImplemented, NotImplemented, Stat, NotImplemented
};

static HRESULT OpenStream(Object *self, const WCHAR *name, void *reserved1, uint32_t mode,
                          uint32_t reserved2, Object **out)
{
    char *path = JoinPath(self->path, name);
    struct stat st;
    int fd = stat(path, &st) == 0 && S_ISREG(st.st_mode) ? open(path, O_RDWR) : -1;
    free(path);
    *out = fd < 0 ? NULL : New(streamVtbl, NULL, fd);
    return fd < 0 ? STG_E_FILENOTFOUND : S_OK;
}

static HRESULT OpenDirectory(char *path, Object **out);

static HRESULT OpenStorage(Object *self, const WCHAR *name, void *priority, uint32_t mode,
                           void *exclude, uint32_t reserved, Object **out)
{
    return OpenDirectory(JoinPath(self->path, name), out);
}

static void *storageVtbl[] = {
    QueryInterface, AddRef, Release, NotImplemented, OpenStream, NotImplemented, OpenStorage
};

static HRESULT OpenDirectory(char *path, Object **out)
{
    struct stat st;
    if (stat(path, &st) != 0 || !S_ISDIR(st.st_mode)) {
        free(path);
        *out = NULL;
        return STG_E_FILENOTFOUND;
    }
    *out = New(storageVtbl, path, -1);
    return S_OK;
}

HRESULT StgOpenStorage(const WCHAR *name, void *priority, uint32_t mode, void *exclude,
                       uint32_t reserved, Object **out)
{
    return OpenDirectory(JoinPath("", name), out);
}
