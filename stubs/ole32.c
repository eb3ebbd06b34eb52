/* Stand-in for the Windows Portable Devices COM classes (PortableDeviceManager, PortableDevice,
   PortableDeviceValues, PortableDeviceKeyCollection), for running MtpMetadata off Windows.
   Mono loads it as ole32.dll (build/stubs/libole32.so on LD_LIBRARY_PATH) for CoCreateInstance.
   The devices come from the file that WPD_DEVICES names, one a line: PnP device id, manufacturer
   and model, separated by tabs. No variable or no file means no devices. */
#define _DEFAULT_SOURCE
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef uint16_t wchar;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
typedef struct { GUID format; uint32_t id; } KEY;
typedef struct { KEY key; wchar *text; uint32_t number; } ITEM;
typedef struct { wchar *id, *maker, *model; } DEV;
typedef struct { void **vtbl; const char *iid; int refs; DEV *dev; int n; ITEM *items; } OBJ;

#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define NOT_FOUND ((HRESULT)0x80070490)
#define NOT_OPEN ((HRESULT)0x80042002)
#define CLASS_NOT_REGISTERED ((HRESULT)0x80040154)
#define IUNKNOWN "00000000-0000-0000-c000-000000000046"
#define VALUES "6848f6f2-3155-4f86-b6f5-263eeeab3143"
#define KEYS "dada2357-e0ad-492e-98db-dd61c53ba353"
#define PROPERTIES "7f6d695c-03df-4439-a809-59266beee3a6"
#define CONTENT "6a96ed84-7c73-4480-9938-bf5af477d426"
#define DEVICE "625e2df8-6392-4cf0-9ad1-3cfa5f17775c"
#define MANAGER "a1567595-4c2f-4574-a6fa-ecef917b9a40"
#define DEVICE_PROPERTIES "26d4979a-e643-4626-9e2b-736dc0c92fdc"

static DEV *devs;
static int ndevs = -1;

static const char *text(const GUID *g) {
  static char s[37];
  snprintf(s, sizeof s, "%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x", g->a, g->b, g->c,
           g->d[0], g->d[1], g->d[2], g->d[3], g->d[4], g->d[5], g->d[6], g->d[7]);
  return s;
}

static wchar *wide(const char *s) { /* UTF-8 to UTF-16: never more units than bytes */
  size_t in = strlen(s), out = 2 * in;
  wchar *w = calloc(in + 1, sizeof(wchar));
  char *from = (char *)s, *to = (char *)w;
  iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
  iconv(cd, &from, &in, &to, &out);
  iconv_close(cd);
  return w;
}

static wchar *copy(const wchar *s) {
  size_t n = 0;
  while (s[n]) n++;
  return memcpy(malloc((n + 1) * sizeof(wchar)), s, (n + 1) * sizeof(wchar));
}

static int same(const wchar *a, const wchar *b) {
  while (*a && *a == *b) a++, b++;
  return *a == *b;
}

static wchar *field(char **rest) {
  char *s = strsep(rest, "\t");
  return wide(s ? s : "");
}

static void load(void) {
  char line[4096], *rest;
  const char *name = getenv("WPD_DEVICES");
  FILE *f;
  if (ndevs >= 0) return;
  ndevs = 0;
  if (!name || !(f = fopen(name, "r"))) return;
  while (fgets(line, sizeof line, f)) {
    line[strcspn(line, "\r\n")] = 0;
    if (!*line) continue;
    devs = realloc(devs, (ndevs + 1) * sizeof *devs);
    rest = line;
    devs[ndevs].id = field(&rest);
    devs[ndevs].maker = field(&rest);
    devs[ndevs].model = field(&rest);
    ndevs++;
  }
  fclose(f);
}

static OBJ *make(void **vtbl, const char *iid, DEV *dev) {
  OBJ *o = calloc(1, sizeof *o);
  o->vtbl = vtbl, o->iid = iid, o->refs = 1, o->dev = dev;
  return o;
}

static HRESULT query(OBJ *o, const GUID *iid, void **out) {
  *out = NULL;
  if (strcmp(text(iid), IUNKNOWN) && strcmp(text(iid), o->iid)) return E_NOINTERFACE;
  o->refs++;
  *out = o;
  return 0;
}

static uint32_t addref(OBJ *o) { return ++o->refs; }

static uint32_t release(OBJ *o) {
  if (--o->refs) return o->refs;
  for (int i = 0; i < o->n; i++) free(o->items[i].text);
  free(o->items);
  free(o);
  return 0;
}

static HRESULT notimpl(void) { return E_NOTIMPL; }

static ITEM *find(OBJ *o, const KEY *key) {
  for (int i = 0; i < o->n; i++) if (!memcmp(&o->items[i].key, key, sizeof *key)) return &o->items[i];
  return NULL;
}

static ITEM *add(OBJ *o, const KEY *key) {
  o->items = realloc(o->items, (o->n + 1) * sizeof *o->items);
  o->items[o->n] = (ITEM){ *key, NULL, 0 };
  return &o->items[o->n++];
}

static HRESULT get_string(OBJ *o, const KEY *key, wchar **out) {
  ITEM *item = find(o, key);
  if (!item || !item->text) return NOT_FOUND;
  *out = copy(item->text);
  return 0;
}

static HRESULT set_unsigned(OBJ *o, const KEY *key, uint32_t value) {
  ITEM *item = find(o, key);
  (item ? item : add(o, key))->number = value;
  return 0;
}

static void *values_vtbl[] = { query, addref, release, notimpl, notimpl, notimpl, notimpl, notimpl, get_string, set_unsigned };

static HRESULT add_key(OBJ *o, const KEY *key) {
  add(o, key);
  return 0;
}

static void *keys_vtbl[] = { query, addref, release, notimpl, notimpl, add_key };

static HRESULT get_values(OBJ *o, const wchar *id, OBJ *keys, OBJ **out) {
  static const wchar device[] = { 'D', 'E', 'V', 'I', 'C', 'E', 0 };
  if (!same(id, device)) return NOT_FOUND;
  *out = make(values_vtbl, VALUES, NULL);
  for (int i = 0; i < keys->n; i++) {
    KEY *key = &keys->items[i].key;
    if (strcmp(text(&key->format), DEVICE_PROPERTIES) || (key->id != 7 && key->id != 8)) continue;
    add(*out, key)->text = copy(key->id == 7 ? o->dev->maker : o->dev->model);
  }
  return 0;
}

static void *properties_vtbl[] = { query, addref, release, notimpl, notimpl, get_values };

static HRESULT properties(OBJ *o, OBJ **out) {
  *out = make(properties_vtbl, PROPERTIES, o->dev);
  return 0;
}

static void *content_vtbl[] = { query, addref, release, notimpl, properties };

static HRESULT open_device(OBJ *o, const wchar *id, OBJ *client) {
  load();
  for (int i = 0; i < ndevs; i++) if (same(devs[i].id, id)) { o->dev = &devs[i]; return 0; }
  return NOT_FOUND;
}

static HRESULT content(OBJ *o, OBJ **out) {
  if (!o->dev) return NOT_OPEN;
  *out = make(content_vtbl, CONTENT, o->dev);
  return 0;
}

static HRESULT close_device(OBJ *o) {
  o->dev = NULL;
  return 0;
}

static void *device_vtbl[] = { query, addref, release, open_device, notimpl, content, notimpl, notimpl, close_device };

static HRESULT get_devices(OBJ *o, wchar **ids, uint32_t *count) {
  load();
  if (!ids || *count > (uint32_t)ndevs) *count = ndevs;
  if (ids) for (uint32_t i = 0; i < *count; i++) ids[i] = copy(devs[i].id);
  return 0;
}

static void *manager_vtbl[] = { query, addref, release, get_devices };

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out) {
  static const struct { const char *clsid, *iid; void **vtbl; } classes[] = {
    { "0af10cec-2ecd-4b92-9581-34f6ae0637f3", MANAGER, manager_vtbl },
    { "728a21c5-3d9e-48d7-9810-864848f0f404", DEVICE, device_vtbl },
    { "0c15d503-d017-47ce-9016-7b3f978721cc", VALUES, values_vtbl },
    { "de2d022d-2480-43be-97f0-d1fa2cf98f4f", KEYS, keys_vtbl },
  };
  *out = NULL;
  for (size_t i = 0; i < sizeof classes / sizeof *classes; i++) {
    if (strcmp(text(clsid), classes[i].clsid)) continue;
    OBJ *o = make(classes[i].vtbl, classes[i].iid, NULL);
    HRESULT hr = query(o, iid, out);
    release(o);
    return hr;
  }
  return CLASS_NOT_REGISTERED;
}
