/*
 * helper.c - the C half of this library (loaded by the C# code as
 * "xprmdn-c-helper.dll"). It registers the module mmdotnet with its two I/O
 * drivers:
 *   dotnet     streams on bound .NET objects: open, close, read and write are the
 *              C# functions; initializations blocks taken over by the stream (a
 *              bound XPRMInitializationFrom/To delegate) go through this file's
 *              initfrom/initto, which call the delegate kept in the callback data
 *              once a label;
 *   dotnetraw  initializations blocks to and from bound .NET data structures: the
 *              C# open, close, initfrom and initto.
 * It also holds the callback-data objects (s_cbdata_*), the XPRMnifct_* entry
 * points the C# code calls (each one forwards to the runtime's XPRMni_*) and
 * mmdotnet_get_mosel_debug_context.
 */
#include <stdlib.h>

#include "core.h"

#define MMDOTNET_VERSION 1000000        /* 1.0.0 */

typedef void *(*drv_open_fn)(void *ctx, int *mode, const char *fname, int *enc);
typedef int (*drv_close_fn)(void *ctx, void *h, int mode);
typedef int (*drv_sync_fn)(void *ctx, void *h, char *buf, unsigned size);
typedef int (*drv_initfrom_fn)(void *ctx, void *h, int nbrec, const char **labels, int *types,
                               void **addrs, int *nbread);
typedef int (*drv_initto_fn)(void *ctx, void *h, int nbrec, const char **labels, int *types,
                             void **addrs);

/* the C# side (Cdecl delegates, kept alive by the C# mmDotNet object) */
static drv_close_fn cs_close;
static drv_sync_fn cs_read, cs_write;
static drv_initfrom_fn cs_initfrom;
static drv_initto_fn cs_initto;
static drv_open_fn cs_dotnet_open, cs_dotnetraw_open;

/* callback data: the stream handle of dotnet streams */
typedef int (*cbinit_fn)(void *cbinit, void *ref, const char *label, int type, void *obj);
typedef struct CBData
{
  cbinit_fn fn;                 /* NULL for plain streams */
} CBData;

XPRM_EXPORT int mmdotnet_iodrvs_set_generic_function_pointers(drv_close_fn close, drv_sync_fn read,
                                                              drv_sync_fn write,
                                                              drv_initfrom_fn initfrom,
                                                              drv_initto_fn initto)
{
  cs_close = close;
  cs_read = read;
  cs_write = write;
  cs_initfrom = initfrom;
  cs_initto = initto;
  return 0;
}

XPRM_EXPORT int mmdotnet_iodrvs_set_open_function_pointers(drv_open_fn dotnet_open,
                                                           drv_open_fn dotnetraw_open)
{
  cs_dotnet_open = dotnet_open;
  cs_dotnetraw_open = dotnetraw_open;
  return 0;
}

XPRM_EXPORT void *s_cbdata_create_init(cbinit_fn fn)
{
  CBData *d = malloc(sizeof(CBData));

  if(d != NULL) d->fn = fn;
  return d;
}

XPRM_EXPORT void s_cbdata_free(void *cbdata)
{
  free(cbdata);
}

/* dotnet: initializations from a bound XPRMInitializationFrom delegate */
static int dotnet_initfrom(void *ctx, void *h, int nbrec, const char **labels, int *types,
                           void **addrs, int *nbread)
{
  CBData *d = (CBData *)h;
  void *cb;
  int i, r;

  if(d == NULL) return -1;
  if(d->fn == NULL)
    return cs_initfrom != NULL ? cs_initfrom(ctx, h, nbrec, labels, types, addrs, nbread) : -1;
  for(i = 0; i < nbrec; i++)
  {
    cb = XPRMni_cbopen(ctx, types[i], addrs[i]);
    if(cb == NULL) return -1;
    r = d->fn(cb, NULL, labels[i], types[i], NULL);
    if(XPRMni_cbclose(cb) != 0) return -1;
    nbread[i] = r == 0 ? 1 : 0;
  }
  return 0;
}

/* addrs[i] is a Val* for scalars (CONST/REF of a non-record type), else the object itself */
static int addr_is_val(int code)
{
  return (STR(code) == S_CONST || STR(code) == S_REF) && TYP(code) < T_USER0;
}

/* dotnet: initializations to a bound XPRMInitializationTo delegate */
static int dotnet_initto(void *ctx, void *h, int nbrec, const char **labels, int *types,
                         void **addrs)
{
  CBData *d = (CBData *)h;
  Val v;
  void *obj;
  int i;

  if(d == NULL) return -1;
  if(d->fn == NULL)
    return cs_initto != NULL ? cs_initto(ctx, h, nbrec, labels, types, addrs) : -1;
  for(i = 0; i < nbrec; i++)
  {
    if(addr_is_val(types[i]))
      obj = addrs[i];
    else
    {
      v.sz = 0;
      v.p = addrs[i];
      obj = &v;
    }
    d->fn(NULL, NULL, labels[i], types[i], obj);
  }
  return 0;
}

XPRM_EXPORT int mmdotnet_register(void)
{
  IODrv drvs[2] = {
    {"dotnet", NULL,
     ".NET objects bound with XPRM.Bind: TextReader, TextWriter, Stream, "
     "XPRMInitializationFrom, XPRMInitializationTo",
     NULL, NULL, NULL, NULL, dotnet_initfrom, dotnet_initto},
    {"dotnetraw", NULL,
     "initializations to and from bound .NET arrays, lists, dictionaries and objects",
     NULL, NULL, NULL, NULL, NULL, NULL},
  };

  if(cs_close == NULL || cs_read == NULL || cs_write == NULL || cs_initfrom == NULL ||
     cs_initto == NULL || cs_dotnet_open == NULL || cs_dotnetraw_open == NULL)
    return -1;
  drvs[0].open = cs_dotnet_open;
  drvs[0].close = cs_close;
  drvs[0].read = cs_read;
  drvs[0].write = cs_write;
  drvs[1].open = cs_dotnetraw_open;
  drvs[1].close = cs_close;
  drvs[1].initfrom = cs_initfrom;
  drvs[1].initto = cs_initto;
  return XPRMni_regmodule("mmdotnet", MMDOTNET_VERSION, drvs, 2);
}

XPRM_EXPORT void *mmdotnet_get_mosel_debug_context(void *ctx)
{
  return XPRMni_getdbgctx(ctx);
}

/* ---- XPRMnifct_*: the native interface as the C# code calls it ---- */
XPRM_EXPORT int XPRMnifct_getparam(void *ctx, int parnum, Val *val)
{
  return XPRMni_getparam(ctx, parnum, val);
}

XPRM_EXPORT int XPRMnifct_getsetsize(void *set)
{
  return XPRMni_getsetsize(set);
}

XPRM_EXPORT int XPRMnifct_getsettype(void *set)
{
  return XPRMni_getsettype(set);
}

XPRM_EXPORT int XPRMnifct_getfirstsetndx(void *set)
{
  return XPRMni_getfirstsetndx(set);
}

XPRM_EXPORT int XPRMnifct_getlastsetndx(void *set)
{
  return XPRMni_getlastsetndx(set);
}

XPRM_EXPORT int XPRMnifct_addelset(void *ctx, void *set, Val *v, int *ndx)
{
  return XPRMni_addelset(ctx, set, v, ndx);
}

XPRM_EXPORT int XPRMnifct_getarrval(void *arr, int *ndx, Val *v)
{
  return XPRMni_getarrval(arr, ndx, v);
}

XPRM_EXPORT void XPRMnifct_getarrsets(void *arr, void **sets)
{
  XPRMni_getarrsets(arr, sets);
}

XPRM_EXPORT int XPRMnifct_getarrdim(void *arr)
{
  return XPRMni_getarrdim(arr);
}

XPRM_EXPORT int XPRMnifct_getarrtype(void *arr)
{
  return XPRMni_getarrtype(arr);
}

XPRM_EXPORT int XPRMnifct_getarrsize(void *arr)
{
  return XPRMni_getarrsize(arr);
}

XPRM_EXPORT int XPRMnifct_getfirstarrentry(void *arr, int *ndx)
{
  return XPRMni_getfirstarrentry(arr, ndx);
}

XPRM_EXPORT int XPRMnifct_getfirstarrtruentry(void *arr, int *ndx)
{
  return XPRMni_getfirstarrtruentry(arr, ndx);
}

XPRM_EXPORT int XPRMnifct_getnextarrentry(void *arr, int *ndx)
{
  return XPRMni_getnextarrentry(arr, ndx);
}

XPRM_EXPORT int XPRMnifct_getnextarrtruentry(void *arr, int *ndx)
{
  return XPRMni_getnextarrtruentry(arr, ndx);
}

XPRM_EXPORT int XPRMnifct_cmpindices(int nbdim, int *a, int *b)
{
  return XPRMni_cmpindices(nbdim, a, b);
}

XPRM_EXPORT int XPRMnifct_setarrval(void *ctx, void *arr, int *ndx, Val *v)
{
  return XPRMni_setarrval(ctx, arr, ndx, v);
}

XPRM_EXPORT int XPRMnifct_gettypeprop(void *ctx, int code, int what, Val *res)
{
  return XPRMni_gettypeprop(ctx, code, what, res);
}

XPRM_EXPORT const char *XPRMnifct_regstring(void *ctx, const char *s)
{
  return XPRMni_regstring(ctx, s);
}

XPRM_EXPORT void XPRMnifct_dispmsg(void *ctx, const char *text)
{
  XPRMni_dispmsg(ctx, text);
}

XPRM_EXPORT void *XPRMnifct_getelsetval(void *ctx, void *set, int ndx, Val *v)
{
  return XPRMni_getelsetval(ctx, set, ndx, v);
}

XPRM_EXPORT void *XPRMnifct_newref(void *ctx, int code, void *arg)
{
  return XPRMni_newref(ctx, code, arg);
}

XPRM_EXPORT void XPRMnifct_delref(void *ctx, int code, void *ref)
{
  XPRMni_delref(ctx, code, ref);
}

XPRM_EXPORT int XPRMnifct_getlistsize(void *list)
{
  return XPRMni_getlistsize(list);
}

XPRM_EXPORT void *XPRMnifct_getnextlistelt(void *list, void *prev, int *type, Val *v)
{
  return XPRMni_getnextlistelt(list, prev, type, v);
}

XPRM_EXPORT int XPRMnifct_addellist(void *ctx, void *list, int code, Val *v)
{
  return XPRMni_addellist(ctx, list, code, v);
}

XPRM_EXPORT void *XPRMnifct_getnextfield(void *ctx, void *prev, int code, const char **name,
                                         int *type, int *number)
{
  return XPRMni_getnextfield(ctx, prev, code, name, type, number);
}

XPRM_EXPORT void XPRMnifct_getfieldval(void *ctx, int code, void *rec, int num, Val *v)
{
  XPRMni_getfieldval(ctx, code, rec, num, v);
}

XPRM_EXPORT int XPRMnifct_setfieldval(void *ctx, int code, void *rec, int num, Val *v)
{
  return XPRMni_setfieldval(ctx, code, rec, num, v);
}

XPRM_EXPORT void XPRMnifct_fnlset(void *ctx, void *set)
{
  XPRMni_fnlset(ctx, set);
}

XPRM_EXPORT int XPRMnifct_beginarrinit(void *ctx, void *arr)
{
  return XPRMni_beginarrinit(ctx, arr);
}

XPRM_EXPORT int XPRMnifct_endarrinit(void *ctx, void *arr, int status)
{
  return XPRMni_endarrinit(ctx, arr, status);
}

XPRM_EXPORT void XPRMnifct_setioerrmsg(void *ctx, const char *msg, int code)
{
  XPRMni_setioerrmsg(ctx, msg, code);
}
