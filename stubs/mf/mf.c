/* Stands in for Windows' Media Foundation (mfplat.dll, mfreadwrite.dll) off Windows: built into
   libmfplat.so and libmfreadwrite.so, it exports MFStartup, MFCreateMediaType and
   MFCreateSourceReaderFromURL, and COM objects whose vtables follow Windows' IMFMediaType,
   IMFSourceReader, IMFSample and IMFMediaBuffer. Files are decoded by libsndfile (WAV, FLAC,
   OGG, MP3) into interleaved 32-bit floats. */
#include <sndfile.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int32_t HR;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
typedef struct { uint16_t vt, r1, r2, r3; uint64_t v; void *p2; } PROPVARIANT;

#define E_NOTIMPL ((HR)0x80004001)
#define E_NOINTERFACE ((HR)0x80004002)
#define E_FAIL ((HR)0x80004005)
#define E_OUTOFMEMORY ((HR)0x8007000E)
#define E_INVALIDARG ((HR)0x80070057)
#define E_FILENOTFOUND ((HR)0x80070002)
#define MF_E_INVALIDREQUEST ((HR)0xC00D36B2)
#define MF_E_INVALIDSTREAMNUMBER ((HR)0xC00D36B3)
#define MF_E_INVALIDMEDIATYPE ((HR)0xC00D36B4)
#define MF_E_INVALIDTYPE ((HR)0xC00D36BD)
#define MF_E_UNSUPPORTED_BYTESTREAM_TYPE ((HR)0xC00D36C4)
#define MF_E_ATTRIBUTENOTFOUND ((HR)0xC00D36E6)
#define FIRST_AUDIO 0xFFFFFFFDu
#define ALL_STREAMS 0xFFFFFFFEu
#define MEDIASOURCE 0xFFFFFFFFu
#define BLOCK 4096

#define G(n, a, b, c, ...) static const GUID n = { a, b, c, { __VA_ARGS__ } };
#define AUDIO_SUBTYPE(n, a) G(n, a, 0, 0x10, 0x80, 0, 0, 0xaa, 0, 0x38, 0x9b, 0x71)
G(IID_IUnknown, 0, 0, 0, 0xc0, 0, 0, 0, 0, 0, 0, 0x46)
G(IID_IMFAttributes, 0x2cd2d921, 0xc447, 0x44a7, 0xa1, 0x3c, 0x4a, 0xda, 0xbf, 0xc2, 0x47, 0xe3)
G(IID_IMFMediaType, 0x44ae0fa8, 0xea31, 0x4109, 0x8d, 0x2e, 0x4c, 0xae, 0x49, 0x97, 0xc5, 0x55)
G(IID_IMFSample, 0xc40a00f2, 0xb93a, 0x4d80, 0xae, 0x8c, 0x5a, 0x1c, 0x63, 0x4f, 0x58, 0xe4)
G(IID_IMFMediaBuffer, 0x045fa593, 0x8799, 0x42b8, 0xbc, 0x8d, 0x89, 0x68, 0xc6, 0x45, 0x35, 0x07)
G(IID_IMFSourceReader, 0x70ae66f2, 0xc809, 0x4e4f, 0x89, 0x15, 0xbd, 0xcb, 0x40, 0x6b, 0x79, 0x93)
G(MT_MAJOR, 0x48eba18e, 0xf8c9, 0x4687, 0xbf, 0x11, 0x0a, 0x74, 0xc9, 0xf9, 0x6a, 0x8f)
G(MT_SUB, 0xf7e34c9a, 0x42e8, 0x4714, 0xb7, 0x4b, 0xcb, 0x29, 0xd7, 0x2c, 0x35, 0xe5)
G(MT_CHANNELS, 0x37e48bf5, 0x645e, 0x4c5b, 0x89, 0xde, 0xad, 0xa9, 0xe2, 0x9b, 0x69, 0x6a)
G(MT_RATE, 0x5faeeae7, 0x0290, 0x4c31, 0x9e, 0x8a, 0xc5, 0x34, 0xf6, 0x8d, 0x9d, 0xba)
G(PD_DURATION, 0x6c990d33, 0xbb8e, 0x477a, 0x85, 0x98, 0x0d, 0x5d, 0x96, 0xfc, 0xd8, 0x8a)
AUDIO_SUBTYPE(AUDIO, 0x73647561)
AUDIO_SUBTYPE(FLOAT, 3)
static const GUID GUID_NULL;

/* Every object starts with its vtable and reference count; iid2 is IMFAttributes for the
   interfaces derived from it. */
typedef struct Obj Obj;
struct Obj { void **vt; int refs; const GUID *iid, *iid2; void (*done)(Obj *); };

static int eq(const GUID *x, const GUID *y) { return !memcmp(x, y, sizeof(GUID)); }

static HR qi(Obj *o, const GUID *iid, void **out)
{
    if (!eq(iid, &IID_IUnknown) && !eq(iid, o->iid) && !(o->iid2 && eq(iid, o->iid2)))
    {
        *out = NULL;
        return E_NOINTERFACE;
    }
    __sync_add_and_fetch(&o->refs, 1);
    *out = o;
    return 0;
}

static uint32_t addref(Obj *o) { return __sync_add_and_fetch(&o->refs, 1); }

static uint32_t release(Obj *o)
{
    int n = __sync_sub_and_fetch(&o->refs, 1);
    if (!n)
    {
        if (o->done) o->done(o);
        free(o);
    }
    return n;
}

static HR notimpl(void) { return E_NOTIMPL; }

static void *make(size_t size, void **vt, const GUID *iid, const GUID *iid2, void (*done)(Obj *))
{
    Obj *o = calloc(1, size);
    o->vt = vt; o->refs = 1; o->iid = iid; o->iid2 = iid2; o->done = done;
    return o;
}

#define IUNKNOWN [0] = qi, [1] = addref, [2] = release

/* Media type: a small attribute store holding GUID and UINT32 values. */
typedef struct { GUID key, g; uint32_t u; int isGuid; } Attr;
typedef struct { Obj o; int n; Attr a[16]; } Type;

static Attr *find(Type *t, const GUID *key, int add)
{
    for (int i = 0; i < t->n; i++)
        if (eq(&t->a[i].key, key)) return &t->a[i];
    if (!add || t->n == 16) return NULL;
    t->a[t->n].key = *key;
    return &t->a[t->n++];
}

static HR getU32(Type *t, const GUID *key, uint32_t *v)
{
    Attr *a = find(t, key, 0);
    if (!a) return MF_E_ATTRIBUTENOTFOUND;
    if (a->isGuid) return MF_E_INVALIDTYPE;
    *v = a->u;
    return 0;
}

static HR getGuid(Type *t, const GUID *key, GUID *v)
{
    Attr *a = find(t, key, 0);
    if (!a) return MF_E_ATTRIBUTENOTFOUND;
    if (!a->isGuid) return MF_E_INVALIDTYPE;
    *v = a->g;
    return 0;
}

static HR setU32(Type *t, const GUID *key, uint32_t v)
{
    Attr *a = find(t, key, 1);
    if (!a) return E_OUTOFMEMORY;
    a->isGuid = 0; a->u = v;
    return 0;
}

static HR setGuid(Type *t, const GUID *key, const GUID *v)
{
    Attr *a = find(t, key, 1);
    if (!a) return E_OUTOFMEMORY;
    a->isGuid = 1; a->g = *v;
    return 0;
}

/* IMFAttributes slots 3-32 (GetUINT32 7, GetGUID 10, SetUINT32 21, SetGUID 24), then
   IMFMediaType's own 5. */
static void *typeVt[38] = { IUNKNOWN, [3 ... 37] = notimpl, [7] = getU32, [10] = getGuid, [21] = setU32, [24] = setGuid };

static Type *newType(void) { return make(sizeof(Type), typeVt, &IID_IMFMediaType, &IID_IMFAttributes, NULL); }

/* Buffer: one block of decoded floats; sample: holds one buffer and its time. */
typedef struct { Obj o; uint32_t len, max; float data[]; } Buf;
typedef struct { Obj o; Buf *b; int64_t time; } Sample;

static HR lock(Buf *b, float **p, uint32_t *max, uint32_t *cur)
{
    *p = b->data;
    if (max) *max = b->max;
    if (cur) *cur = b->len;
    return 0;
}

static HR unlock(Buf *b) { return 0; }

static HR curLength(Buf *b, uint32_t *n) { *n = b->len; return 0; }

static HR maxLength(Buf *b, uint32_t *n) { *n = b->max; return 0; }

static void *bufVt[8] = { IUNKNOWN, lock, unlock, curLength, notimpl, maxLength };

static HR sampleTime(Sample *s, int64_t *t) { *t = s->time; return 0; }

static HR bufferCount(Sample *s, uint32_t *n) { *n = 1; return 0; }

static HR contiguous(Sample *s, Buf **out)
{
    addref(&s->b->o);
    *out = s->b;
    return 0;
}

static HR bufferAt(Sample *s, uint32_t i, Buf **out) { return i ? E_INVALIDARG : contiguous(s, out); }

static void sampleDone(Obj *o) { release(&((Sample *)o)->b->o); }

/* IMFAttributes slots 3-32, then IMFSample's own from GetSampleFlags (33) to CopyToBuffer (46). */
static void *sampleVt[47] = { IUNKNOWN, [3 ... 46] = notimpl, [35] = sampleTime, [39] = bufferCount, [40] = bufferAt, [41] = contiguous };

/* Source reader: one audio stream (index 0), always decoded to float. */
typedef struct { Obj o; SNDFILE *f; SF_INFO info; int selected; sf_count_t pos; } Reader;

static int isAudio(uint32_t i) { return i == 0 || i == FIRST_AUDIO; }

static HR getSelection(Reader *r, uint32_t i, int *on)
{
    if (!isAudio(i)) return MF_E_INVALIDSTREAMNUMBER;
    *on = r->selected;
    return 0;
}

static HR setSelection(Reader *r, uint32_t i, int on)
{
    if (!isAudio(i) && i != ALL_STREAMS) return MF_E_INVALIDSTREAMNUMBER;
    r->selected = on != 0;
    return 0;
}

static HR getType(Reader *r, uint32_t i, Type **out)
{
    if (!isAudio(i)) return MF_E_INVALIDSTREAMNUMBER;
    Type *t = newType();
    setGuid(t, &MT_MAJOR, &AUDIO);
    setGuid(t, &MT_SUB, &FLOAT);
    setU32(t, &MT_CHANNELS, r->info.channels);
    setU32(t, &MT_RATE, r->info.samplerate);
    *out = t;
    return 0;
}

static HR setType(Reader *r, uint32_t i, void *reserved, Type *t)
{
    GUID major, sub;
    if (!isAudio(i)) return MF_E_INVALIDSTREAMNUMBER;
    if (getGuid(t, &MT_MAJOR, &major) || getGuid(t, &MT_SUB, &sub) || !eq(&major, &AUDIO) || !eq(&sub, &FLOAT))
        return MF_E_INVALIDMEDIATYPE;
    return 0;
}

static int64_t toTime(Reader *r, sf_count_t frames) { return frames * 10000000 / r->info.samplerate; }

static HR setPosition(Reader *r, const GUID *format, const PROPVARIANT *pos)
{
    if (!eq(format, &GUID_NULL) || pos->vt != 20) return E_INVALIDARG;
    sf_count_t f = (int64_t)pos->v * r->info.samplerate / 10000000;
    if (f > r->info.frames) f = r->info.frames;
    f = sf_seek(r->f, f < 0 ? 0 : f, SEEK_SET);
    if (f < 0) return E_FAIL;
    r->pos = f;
    return 0;
}

static HR readSample(Reader *r, uint32_t i, uint32_t control, uint32_t *actual, uint32_t *flags, int64_t *time, Sample **out)
{
    if (!isAudio(i)) return MF_E_INVALIDSTREAMNUMBER;
    if (!r->selected) return MF_E_INVALIDREQUEST;
    uint32_t max = BLOCK * r->info.channels * sizeof(float);
    Buf *b = make(sizeof(Buf) + max, bufVt, &IID_IMFMediaBuffer, NULL, NULL);
    sf_count_t n = sf_readf_float(r->f, b->data, BLOCK);
    *actual = 0;
    *time = toTime(r, r->pos);
    *flags = 0;
    *out = NULL;
    if (n <= 0)
    {
        release(&b->o);
        *flags = 2; /* MF_SOURCE_READERF_ENDOFSTREAM */
        return 0;
    }
    b->max = max;
    b->len = n * r->info.channels * sizeof(float);
    Sample *s = make(sizeof(Sample), sampleVt, &IID_IMFSample, &IID_IMFAttributes, sampleDone);
    s->b = b; s->time = *time;
    r->pos += n;
    *out = s;
    return 0;
}

static HR attribute(Reader *r, uint32_t i, const GUID *key, PROPVARIANT *v)
{
    if (i != MEDIASOURCE || !eq(key, &PD_DURATION)) return MF_E_ATTRIBUTENOTFOUND;
    memset(v, 0, sizeof *v);
    v->vt = 21; /* VT_UI8 */
    v->v = toTime(r, r->info.frames);
    return 0;
}

static void readerDone(Obj *o) { sf_close(((Reader *)o)->f); }

static void *readerVt[13] = { IUNKNOWN, getSelection, setSelection, notimpl, getType, setType, setPosition, readSample, notimpl, notimpl, attribute };

HR MFStartup(int version, int flags) { return 0; }

HR MFCreateMediaType(void **out)
{
    *out = newType();
    return 0;
}

HR MFCreateSourceReaderFromURL(const uint16_t *url, void *attrs, void **out)
{
    /* The UTF-16 path becomes UTF-8 for sf_open; k counts the continuation bytes. */
    char path[4096];
    size_t j = 0;
    for (; *url && j < sizeof path - 5; url++)
    {
        uint32_t c = *url;
        if (c >= 0xD800 && c < 0xDC00 && url[1] >= 0xDC00 && url[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++url - 0xDC00);
        int k = c < 0x80 ? 0 : c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
        path[j++] = (k ? (0xFF80 >> k) & 0xFF : 0) | c >> 6 * k;
        while (k--) path[j++] = 0x80 | (c >> 6 * k & 0x3F);
    }
    path[j] = 0;
    *out = NULL;
    SF_INFO info = { 0 };
    SNDFILE *f = sf_open(path, SFM_READ, &info);
    if (!f) return access(path, F_OK) ? E_FILENOTFOUND : MF_E_UNSUPPORTED_BYTESTREAM_TYPE;
    Reader *r = make(sizeof(Reader), readerVt, &IID_IMFSourceReader, NULL, readerDone);
    r->f = f; r->info = info; r->selected = 1;
    *out = r;
    return 0;
}
