/* Stand-in for Windows structured storage (ole32): StgOpenStorage and the IStorage,
   IPropertySetStorage and IPropertyStorage calls that FenviLia's Launcher makes, through plain C
   vtables as Mono's COM interop calls them. A property set file here is INI text: one section
   per property set, named by its FMTID in braces, one propertyID=value line per property, read
   and written with the profile functions of the kernel32 stand-in. */
#include <iconv.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

typedef int32_t HRESULT;
#define S_OK 0
#define S_FALSE 1
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define STG_E_FILENOTFOUND ((HRESULT)0x80030002)
#define STG_E_ACCESSDENIED ((HRESULT)0x80030005)
#define STG_E_INVALIDPARAMETER ((HRESULT)0x80030057)
#define PRSPEC_PROPID 1
#define VT_BSTR 8

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;
/* Laid out as in the native headers: the union after a pointer-aligned gap, and a value union
   that also holds a counted array, so a PROPVARIANT takes 16 bytes in 32-bit and 24 in 64-bit. */
typedef struct { uint32_t kind; union { uint32_t propid; uint16_t *name; }; } PROPSPEC;
typedef struct
{
  uint16_t vt, reserved1, reserved2, reserved3;
  union { void *value; double real; struct { uint32_t count; void *elements; } array; };
} PROPVARIANT;
typedef HRESULT (*Method)();

int GetPrivateProfileString(const char *, const char *, const char *, char *, int, const char *);
long WritePrivateProfileString(const char *, const char *, const char *, const char *);

typedef struct
{
  const Method *storage_vtbl, *set_vtbl;
  int refs;
  char *path;
} Storage;

typedef struct Pending { char id[12]; char *value; struct Pending *next; } Pending;

typedef struct
{
  const Method *vtbl;
  int refs;
  Storage *storage;
  char section[40];
  Pending *pending;
} PropertyStorage;

/* Converts text between encodings into a new buffer that leaves 4 bytes free in front. */
static char *convert(const char *to, const char *from, char *in, size_t in_bytes, size_t *out_bytes)
{
  size_t left = in_bytes * 2 + 4;
  char *buffer = calloc(1, left + 6), *out = buffer + 4;
  iconv_t cd = iconv_open(to, from);
  iconv(cd, &in, &in_bytes, &out, &left);
  iconv_close(cd);
  *out_bytes = out - buffer - 4;
  return buffer;
}

static char *utf8(const uint16_t *text, size_t units)
{
  size_t bytes;
  char *buffer = convert("UTF-8", "UTF-16LE", (char *)text, units * 2, &bytes);
  memmove(buffer, buffer + 4, bytes + 1);
  return buffer;
}

/* A BSTR: UTF-16 text with its length in bytes in the 4 bytes before it. */
static void *bstr(const char *text)
{
  size_t bytes;
  char *buffer = convert("UTF-16LE", "UTF-8", (char *)text, strlen(text), &bytes);
  *(uint32_t *)buffer = (uint32_t)bytes;
  return buffer + 4;
}

static int is_iid(const GUID *iid, uint32_t data1)
{
  static const uint8_t ole[8] = { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 };
  return iid->data1 == data1 && iid->data2 == 0 && iid->data3 == 0 && !memcmp(iid->data4, ole, 8);
}

static HRESULT not_implemented(void) { return E_NOTIMPL; }

static Storage *storage_of(void *set) { return (Storage *)((char *)set - offsetof(Storage, set_vtbl)); }

static HRESULT storage_query_interface(void *this, const GUID *iid, void **object)
{
  Storage *storage = this;
  *object = NULL;
  if (is_iid(iid, 0x00000000) || is_iid(iid, 0x0000000B))
    *object = &storage->storage_vtbl;
  else if (is_iid(iid, 0x0000013A))
    *object = &storage->set_vtbl;
  else
    return E_NOINTERFACE;
  storage->refs++;
  return S_OK;
}

static uint32_t storage_add_ref(void *this) { return ++((Storage *)this)->refs; }

static uint32_t storage_release(void *this)
{
  Storage *storage = this;
  int refs = --storage->refs;
  if (refs == 0)
  {
    free(storage->path);
    free(storage);
  }
  return refs;
}

static HRESULT set_query_interface(void *this, const GUID *iid, void **object)
{
  return storage_query_interface(storage_of(this), iid, object);
}

static uint32_t set_add_ref(void *this) { return storage_add_ref(storage_of(this)); }

static uint32_t set_release(void *this) { return storage_release(storage_of(this)); }

static const Method property_vtbl[];

/* IPropertySetStorage.Open: the property storage of the set, where the file holds it. */
static HRESULT set_open(void *this, const GUID *fmtid, uint32_t mode, void **object)
{
  Storage *storage = storage_of(this);
  PropertyStorage *properties;
  char line[256];
  int found = 0;
  size_t length;
  FILE *file = fopen(storage->path, "r");
  *object = NULL;
  properties = calloc(1, sizeof *properties);
  length = sprintf(properties->section, "{%08X-%04X-%04X-%02X%02X-%02X%02X%02X%02X%02X%02X}",
                   fmtid->data1, fmtid->data2, fmtid->data3, fmtid->data4[0], fmtid->data4[1],
                   fmtid->data4[2], fmtid->data4[3], fmtid->data4[4], fmtid->data4[5],
                   fmtid->data4[6], fmtid->data4[7]);
  while (file && !found && fgets(line, sizeof line, file))
    found = line[0] == '[' && !strncasecmp(line + 1, properties->section, length)
            && line[length + 1] == ']';
  if (file)
    fclose(file);
  if (!found)
  {
    free(properties);
    return STG_E_FILENOTFOUND;
  }
  properties->vtbl = property_vtbl;
  properties->refs = 1;
  properties->storage = storage;
  storage->refs++;
  *object = properties;
  return S_OK;
}

static HRESULT property_query_interface(void *this, const GUID *iid, void **object)
{
  *object = NULL;
  if (!is_iid(iid, 0x00000000) && !is_iid(iid, 0x00000138))
    return E_NOINTERFACE;
  ((PropertyStorage *)this)->refs++;
  *object = this;
  return S_OK;
}

static uint32_t property_add_ref(void *this) { return ++((PropertyStorage *)this)->refs; }

static void free_pending(PropertyStorage *properties)
{
  while (properties->pending)
  {
    Pending *next = properties->pending->next;
    free(properties->pending->value);
    free(properties->pending);
    properties->pending = next;
  }
}

/* Values written and not committed are dropped with the last reference. */
static uint32_t property_release(void *this)
{
  PropertyStorage *properties = this;
  int refs = --properties->refs;
  if (refs == 0)
  {
    free_pending(properties);
    storage_release(properties->storage);
    free(properties);
  }
  return refs;
}

static HRESULT property_read_multiple(void *this, uint32_t count, const PROPSPEC *specs,
                                      PROPVARIANT *values)
{
  PropertyStorage *properties = this;
  HRESULT result = S_FALSE;
  uint32_t i;
  for (i = 0; i < count; i++)
  {
    char id[12], value[1024] = "\n";
    sprintf(id, "%u", specs[i].propid);
    memset(&values[i], 0, sizeof values[i]);
    if (specs[i].kind == PRSPEC_PROPID)
      GetPrivateProfileString(properties->section, id, "\n", value, sizeof value,
                              properties->storage->path);
    if (strcmp(value, "\n"))
    {
      values[i].vt = VT_BSTR;
      values[i].value = bstr(value);
      result = S_OK;
    }
  }
  return result;
}

/* Keeps the values until Commit. */
static HRESULT property_write_multiple(void *this, uint32_t count, const PROPSPEC *specs,
                                       const PROPVARIANT *values, uint32_t first_name_id)
{
  PropertyStorage *properties = this;
  Pending **tail = &properties->pending;
  uint32_t i;
  for (i = 0; i < count; i++)
  {
    Pending *pending;
    if (specs[i].kind != PRSPEC_PROPID || values[i].vt != VT_BSTR)
      return STG_E_INVALIDPARAMETER;
    pending = calloc(1, sizeof *pending);
    sprintf(pending->id, "%u", specs[i].propid);
    pending->value = utf8(values[i].value, ((uint32_t *)values[i].value)[-1] / 2);
    while (*tail)
      tail = &(*tail)->next;
    *tail = pending;
  }
  return S_OK;
}

/* Writes the kept values to the file. */
static HRESULT property_commit(void *this, uint32_t flags)
{
  PropertyStorage *properties = this;
  HRESULT result = S_OK;
  Pending *pending;
  for (pending = properties->pending; pending; pending = pending->next)
    if (!WritePrivateProfileString(properties->section, pending->id, pending->value,
                                   properties->storage->path))
      result = STG_E_ACCESSDENIED;
  free_pending(properties);
  return result;
}

static const Method storage_vtbl[] =
{
  (Method)storage_query_interface, (Method)storage_add_ref, (Method)storage_release,
  not_implemented, not_implemented, not_implemented, not_implemented, not_implemented,
  not_implemented, not_implemented, not_implemented
};

static const Method set_vtbl[] =
{
  (Method)set_query_interface, (Method)set_add_ref, (Method)set_release,
  not_implemented, (Method)set_open, not_implemented
};

static const Method property_vtbl[] =
{
  (Method)property_query_interface, (Method)property_add_ref, (Method)property_release,
  (Method)property_read_multiple, (Method)property_write_multiple, not_implemented,
  not_implemented, not_implemented, not_implemented, (Method)property_commit, not_implemented
};

HRESULT StgOpenStorage(const uint16_t *name, void *priority, uint32_t mode, void *exclude,
                       uint32_t reserved, void **object)
{
  Storage *storage;
  size_t units = 0;
  char *path;
  while (name[units])
    units++;
  path = utf8(name, units);
  *object = NULL;
  if (access(path, F_OK) != 0)
  {
    free(path);
    return STG_E_FILENOTFOUND;
  }
  storage = calloc(1, sizeof *storage);
  storage->storage_vtbl = storage_vtbl;
  storage->set_vtbl = set_vtbl;
  storage->refs = 1;
  storage->path = path;
  *object = storage;
  return S_OK;
}
