/*
 * Stand-in for the Windows Firewall's COM server, built into libole32.so. Mono's COM interop calls
 * CoCreateInstance here for the CLSIDs that MARSListener.GetFWInstance passes: the firewall
 * manager, whose policy, current profile and open ports follow from it, and a new open port. The
 * open ports are kept in this process's memory. The interface IDs match NetFwTypeLib.cs.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define S_OK 0
#define S_FALSE 1
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define MAX_OPEN_PORTS 64
#define VT_UNKNOWN 13

static const GUID CLSID_MGR = { 0x304CE942, 0x6E39, 0x40D8, { 0x94, 0x3A, 0xB9, 0x13, 0xC4, 0x0C, 0x9C, 0xD4 } };
static const GUID CLSID_OPEN_PORT = { 0x0CA545C6, 0x37AD, 0x4A6C, { 0xBF, 0x92, 0x9F, 0x76, 0x10, 0x06, 0x7E, 0xF5 } };
static const GUID IID_UNKNOWN = { 0x00000000, 0x0000, 0x0000, { 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46 } };
static const GUID IID_ENUM_VARIANT = { 0x00020404, 0x0000, 0x0000, { 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46 } };
static const GUID IID_MGR = { 0x0113C170, 0x0AC6, 0x47DF, { 0x91, 0x36, 0x2F, 0x2C, 0xF5, 0x85, 0xDE, 0x2B } };
static const GUID IID_POLICY = { 0x70B39855, 0x6B5A, 0x44DE, { 0xAD, 0x29, 0x32, 0xC7, 0xA4, 0x70, 0x80, 0xC3 } };
static const GUID IID_PROFILE = { 0xDC89F9D1, 0xBC7F, 0x4C8E, { 0x8A, 0x19, 0xAD, 0xCA, 0x83, 0x61, 0x39, 0x05 } };
static const GUID IID_OPEN_PORTS = { 0xF9A78D3F, 0xB0BC, 0x45CB, { 0x82, 0xBB, 0xBB, 0x12, 0xB0, 0x6E, 0x9B, 0xA6 } };
static const GUID IID_OPEN_PORT = { 0x1B321EFA, 0xA3F7, 0x4FC3, { 0xA7, 0x3F, 0xA7, 0xE9, 0xE2, 0x93, 0xE6, 0xF8 } };

/* Every object starts with its vtable, then the interface it answers to and its reference count.
 * Objects with a static count of -1 live as long as the process. */
typedef struct Object
{
    void **vtable;
    const GUID *iid;
    int refs;
} Object;

typedef struct
{
    Object base;
    uint16_t *name; /* UTF-16, without the length prefix of a BSTR */
    uint32_t nameBytes;
    int32_t port;
    int32_t protocol;
} OpenPort;

typedef struct
{
    Object base;
    int next;
} Enumerator;

typedef struct
{
    uint16_t vt;
    uint16_t reserved[3];
    void *value;
} VARIANT;

static OpenPort *openPorts[MAX_OPEN_PORTS];
static int openPortCount = 0;

static HRESULT QueryInterface(Object *self, const GUID *iid, void **out)
{
    if (out == NULL)
        return E_POINTER;
    if (memcmp(iid, &IID_UNKNOWN, sizeof(GUID)) != 0 && memcmp(iid, self->iid, sizeof(GUID)) != 0)
    {
        *out = NULL;
        return E_NOINTERFACE;
    }
    if (self->refs >= 0)
        __sync_add_and_fetch(&self->refs, 1);
    *out = self;
    return S_OK;
}

static uint32_t AddRef(Object *self)
{
    return self->refs >= 0 ? __sync_add_and_fetch(&self->refs, 1) : 1;
}

static uint32_t Release(Object *self)
{
    if (self->refs < 0)
        return 1;
    int refs = __sync_sub_and_fetch(&self->refs, 1);
    if (refs == 0)
    {
        if (self->iid == &IID_OPEN_PORT)
            free(((OpenPort *)self)->name);
        free(self);
    }
    return refs;
}

/* The manager, its policy and its profile each hand on the next object. */
static Object policy, profile, openPortsCollection;

static HRESULT GetNext(Object *next, void **out)
{
    return QueryInterface(next, next->iid, out);
}

static HRESULT Manager_get_LocalPolicy(Object *self, void **out) { return GetNext(&policy, out); }
static HRESULT Policy_get_CurrentProfile(Object *self, void **out) { return GetNext(&profile, out); }
static HRESULT Profile_get_GloballyOpenPorts(Object *self, void **out) { return GetNext(&openPortsCollection, out); }

static void *managerVtable[] = { QueryInterface, AddRef, Release, Manager_get_LocalPolicy };
static void *policyVtable[] = { QueryInterface, AddRef, Release, Policy_get_CurrentProfile };
static void *profileVtable[] = { QueryInterface, AddRef, Release, Profile_get_GloballyOpenPorts };

static Object manager = { managerVtable, &IID_MGR, -1 };
static Object policy = { policyVtable, &IID_POLICY, -1 };
static Object profile = { profileVtable, &IID_PROFILE, -1 };

/* An open port: its name is kept as a copy of the BSTR that it was given. */
static HRESULT OpenPort_get_Name(OpenPort *self, uint16_t **out)
{
    uint8_t *bstr = malloc(4 + self->nameBytes + 2);
    if (bstr == NULL)
        return E_OUTOFMEMORY;
    memcpy(bstr, &self->nameBytes, 4);
    memcpy(bstr + 4, self->name, self->nameBytes);
    memset(bstr + 4 + self->nameBytes, 0, 2);
    *out = (uint16_t *)(bstr + 4);
    return S_OK;
}

static HRESULT OpenPort_put_Name(OpenPort *self, uint16_t *name)
{
    uint32_t bytes = name == NULL ? 0 : ((uint32_t *)name)[-1];
    uint16_t *copy = malloc(bytes + 2);
    if (copy == NULL)
        return E_OUTOFMEMORY;
    memcpy(copy, name, bytes);
    free(self->name);
    self->name = copy;
    self->nameBytes = bytes;
    return S_OK;
}

static HRESULT OpenPort_get_Port(OpenPort *self, int32_t *out) { *out = self->port; return S_OK; }
static HRESULT OpenPort_put_Port(OpenPort *self, int32_t port) { self->port = port; return S_OK; }
static HRESULT OpenPort_get_Protocol(OpenPort *self, int32_t *out) { *out = self->protocol; return S_OK; }
static HRESULT OpenPort_put_Protocol(OpenPort *self, int32_t protocol) { self->protocol = protocol; return S_OK; }

static void *openPortVtable[] = { QueryInterface, AddRef, Release, OpenPort_get_Name, OpenPort_put_Name,
    OpenPort_get_Port, OpenPort_put_Port, OpenPort_get_Protocol, OpenPort_put_Protocol };

/* The enumerator over the open ports (IEnumVARIANT: Next, Skip, Reset, Clone). */
static void *enumeratorVtable[];

static HRESULT NewEnumerator(int next, void **out)
{
    Enumerator *enumerator = calloc(1, sizeof(Enumerator));
    if (enumerator == NULL)
        return E_OUTOFMEMORY;
    enumerator->base.vtable = enumeratorVtable;
    enumerator->base.iid = &IID_ENUM_VARIANT;
    enumerator->next = next;
    return QueryInterface(&enumerator->base, &IID_ENUM_VARIANT, out);
}

static HRESULT Enumerator_Next(Enumerator *self, uint32_t count, VARIANT *items, uint32_t *fetched)
{
    uint32_t i = 0;
    for (; i < count && self->next < openPortCount; i++)
    {
        OpenPort *port = openPorts[self->next++];
        AddRef(&port->base);
        items[i].vt = VT_UNKNOWN;
        items[i].value = port;
    }
    if (fetched != NULL)
        *fetched = i;
    return i == count ? S_OK : S_FALSE;
}

static HRESULT Enumerator_Skip(Enumerator *self, uint32_t count)
{
    self->next += count;
    return self->next <= openPortCount ? S_OK : S_FALSE;
}

static HRESULT Enumerator_Reset(Enumerator *self)
{
    self->next = 0;
    return S_OK;
}

static HRESULT Enumerator_Clone(Enumerator *self, void **out)
{
    return NewEnumerator(self->next, out);
}

static void *enumeratorVtable[] = { QueryInterface, AddRef, Release, Enumerator_Next, Enumerator_Skip,
    Enumerator_Reset, Enumerator_Clone };

/* The collection of open ports: Add, then GetEnumerator, as NetFwTypeLib.cs declares them. */
static HRESULT OpenPorts_Add(Object *self, OpenPort *port)
{
    if (port == NULL)
        return E_POINTER;
    if (openPortCount == MAX_OPEN_PORTS)
        return E_OUTOFMEMORY;
    AddRef(&port->base);
    openPorts[openPortCount++] = port;
    return S_OK;
}

static HRESULT OpenPorts_GetEnumerator(Object *self, void **out)
{
    return NewEnumerator(0, out);
}

static void *openPortsVtable[] = { QueryInterface, AddRef, Release, OpenPorts_Add, OpenPorts_GetEnumerator };

static Object openPortsCollection = { openPortsVtable, &IID_OPEN_PORTS, -1 };

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
    if (memcmp(clsid, &CLSID_MGR, sizeof(GUID)) == 0)
        return QueryInterface(&manager, iid, out);
    if (memcmp(clsid, &CLSID_OPEN_PORT, sizeof(GUID)) != 0)
    {
        *out = NULL;
        return REGDB_E_CLASSNOTREG;
    }
    OpenPort *port = calloc(1, sizeof(OpenPort));
    if (port == NULL)
        return E_OUTOFMEMORY;
    port->base.vtable = openPortVtable;
    port->base.iid = &IID_OPEN_PORT;
    HRESULT result = QueryInterface(&port->base, iid, out);
    if (result != S_OK)
        free(port);
    return result;
}
