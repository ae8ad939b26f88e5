/*
 * env.c - part of the engine stand-in (stubs/engine). This is NOT the modelling
 * engine: it is a plain replacement written for this project from what the C#
 * library expects (see stubs/engine/README.md and core.h).
 *
 * Environment (init/finish, temporary directory), licensing (never granted),
 * versions, working/locale directories, path expansion, the module (DSO) table
 * with the built-in modules mmsystem and mmxprs, modules registered through
 * XPRMni_regmodule (mmdotnet from the helper) and the I/O driver registry.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <ftw.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#include "core.h"

/* the context of I/O and messages outside any model */
Model g_envctx;

/* ---- versions: major*1000000 + minor*1000 + release ---- */
#define VER_ENGINE  1002000     /* 1.2.0 */
#define VER_BIM     1000000     /* 1.0.0 */
#define VER_NI      1001000     /* 1.1.0 */
#define VER_ENGINE_TEXT "1.2.0"

/* ---- licence: never granted ---- */
#define LIC_CODE 3
static const char lic_msg[] =
  "No licence: the stand-in engine grants no licence (running restricted)";

static pthread_mutex_t env_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_mutex_t lic_lock;
static pthread_once_t lic_once = PTHREAD_ONCE_INIT;

static int env_on;              /* XPRMinit done, XPRMfinish not yet */
static char *tmpdir;            /* temporary directory of the environment, or NULL */
static char *workdir;           /* default working directory ("" = process cwd) */
static char *localedir;
static char *dsopath;
static int autounload = 1;

static char *sdup(const char *s)
{
  size_t n;
  char *r;

  if(s == NULL) s = "";
  n = strlen(s) + 1;
  r = malloc(n);
  if(r != NULL) memcpy(r, s, n);
  return r;
}

/* ======================================================================== */
/* Modules                                                                  */
/* ======================================================================== */
typedef struct DsoConst
{
  const char *name;
  int type;
  Val v;
} DsoConst;

typedef struct DsoType
{
  const char *name;
  int num;
  unsigned int flags;
} DsoType;

typedef struct DsoProc
{
  const char *name;
  const char *partyp;
  int nbpar;
  int type;
} DsoProc;

typedef struct DsoParam
{
  const char *name;
  const char *desc;
  int type;                     /* TYP of the value */
  int slot;                     /* index in Model.dsopar */
} DsoParam;

typedef struct Dso
{
  const char *name;
  int number;
  int version;
  int builtin;
  int loaded;
  int nref;
  const char *certif;
  const char *path;             /* NULL: computed on demand */
  int priority;
  const DsoConst *consts;
  int nconst;
  const DsoType *types;
  int ntype;
  const DsoProc *procs;
  int nproc;
  const DsoParam *params;
  int nparam;
  IODrv *drvs;                  /* registered modules: copies of their drivers */
  int ndrv;
} Dso;

/* mmsystem */
static const DsoConst sys_consts[] = {
  {"M_PI", T_REAL, {.r = 3.141592653589793}},
};
static const DsoType sys_types[] = {
  {"text", T_TEXT, 0xDF},       /* CREAT|DELET|TOSTR|FRSTR|PRTBL|COPY|APPND */
};
static const DsoProc sys_procs[] = {
  {"strlen", "s", 1, T_INT},
};
static const DsoParam sys_params[] = {
  {"realfmt", "format of real numbers in output", T_STRING, DSOPAR_REALFMT},
};

/* mmxprs */
static const DsoConst xprs_consts[] = {
  {"OPTIMAL", T_INT, {.i = 2}},
};
static const DsoType xprs_types[] = {
  {"mpproblem.mmxprs", T_PBXPRS, 0x200},   /* PROB: the problem component of mmxprs */
};
static const DsoProc xprs_procs[] = {
  {"minimize", "l", 1, 0},
  {"maximize", "l", 1, 0},
};
static const DsoParam xprs_params[] = {
  {"maxtime", "time limit of the solver in seconds (0: none)", T_INT, DSOPAR_MAXTIME},
};

#define NBUILTIN 2
#define MAXDSO 32
static Dso dsos[MAXDSO] = {
  {"mmsystem", 1, 1000000, 1, 0, 0, "built-in module of the stand-in engine", NULL, 0,
   sys_consts, 1, sys_types, 1, sys_procs, 1, sys_params, 1, NULL, 0},
  {"mmxprs", 2, 1000000, 1, 0, 0, "built-in module of the stand-in engine", NULL, 0,
   xprs_consts, 1, xprs_types, 1, xprs_procs, 2, xprs_params, 1, NULL, 0},
};
static int ndso = NBUILTIN;

/* drivers of the I/O layer itself (io.c): no module */
static const IODrv builtin_drvs[] = {
  {"file", NULL, "files of the file system (also names without a driver prefix)",
   NULL, NULL, NULL, NULL, NULL, NULL},
  {"null", NULL, "discards what is written, reads nothing", NULL, NULL, NULL, NULL, NULL, NULL},
  {"cb", NULL, "cb:0xADDR/REF: a function of the host program called for each transfer",
   NULL, NULL, NULL, NULL, NULL, NULL},
};
#define NBIDRV ((int)(sizeof(builtin_drvs) / sizeof(builtin_drvs[0])))

/* path of the library holding the code at address a */
static const char *lib_path_of(const void *a)
{
  Dl_info info;

  if(dladdr(a, &info) != 0 && info.dli_fname != NULL)
    return info.dli_fname;
  return "";
}

static Dso *dso_of(void *h)
{
  Dso *d = (Dso *)h;

  if(d < dsos || d >= dsos + ndso) return NULL;
  if(((char *)d - (char *)dsos) % sizeof(Dso) != 0) return NULL;
  return d;
}

static int dso_index_any(const char *name)
{
  int i;

  if(name == NULL) return -1;
  for(i = 0; i < ndso; i++)
    if(strcmp(dsos[i].name, name) == 0) return i;
  return -1;
}

int dso_find(const char *name)
{
  int i;

  pthread_mutex_lock(&env_lock);
  i = dso_index_any(name);
  if(i >= 0 && !dsos[i].loaded) i = -1;
  pthread_mutex_unlock(&env_lock);
  return i;
}

/* loads a built-in (or finds a registered module) for a model being compiled or loaded */
int dso_load(const char *name)
{
  int i;

  pthread_mutex_lock(&env_lock);
  i = dso_index_any(name);
  if(i >= 0) dsos[i].loaded = 1;
  pthread_mutex_unlock(&env_lock);
  return i;
}

/* a loaded model takes (1) or gives back (-1) its reference on a module it uses; with
   auto-unload on, a built-in whose count falls back to 0 is unloaded */
void dso_ref(const char *name, int delta)
{
  int i;

  pthread_mutex_lock(&env_lock);
  i = dso_index_any(name);
  if(i >= 0)
  {
    dsos[i].nref += delta;
    if(dsos[i].nref == 0 && autounload && i < NBUILTIN) dsos[i].loaded = 0;
  }
  pthread_mutex_unlock(&env_lock);
}

const char *dso_name(int dso)
{
  return (dso >= 0 && dso < ndso) ? dsos[dso].name : NULL;
}

int dso_version(int dso)
{
  return (dso >= 0 && dso < ndso) ? dsos[dso].version : 0;
}

/* module parameter by name: its index in Model.dsopar, *code = its TYP; -1 if unknown */
int dso_param_find(const char *name, int *code)
{
  int i, k;

  if(name == NULL) return -1;
  for(i = 0; i < NBUILTIN; i++)
    for(k = 0; k < dsos[i].nparam; k++)
      if(strcmp(dsos[i].params[k].name, name) == 0)
      {
        if(code != NULL) *code = dsos[i].params[k].type;
        return dsos[i].params[k].slot;
      }
  return -1;
}

void dso_param_defaults(Model *m)
{
  if(m == NULL) return;
  memset(m->dsopar, 0, sizeof(m->dsopar));
  m->dsopar[DSOPAR_REALFMT].s = str_intern("%g");
  m->dsopar[DSOPAR_MAXTIME].i = 0;
}

const IODrv *iodrv_find(const char *name)
{
  int i, k;
  const IODrv *r = NULL;

  if(name == NULL) return NULL;
  pthread_mutex_lock(&env_lock);
  for(i = NBUILTIN; i < ndso && r == NULL; i++)
    for(k = 0; k < dsos[i].ndrv; k++)
      if(strcmp(dsos[i].drvs[k].name, name) == 0)
      {
        r = &dsos[i].drvs[k];
        break;
      }
  pthread_mutex_unlock(&env_lock);
  return r;
}

static void free_drvs(Dso *d)
{
  int k;

  for(k = 0; k < d->ndrv; k++)
  {
    free((char *)d->drvs[k].name);
    free((char *)d->drvs[k].info);
  }
  free(d->drvs);
  d->drvs = NULL;
  d->ndrv = 0;
}

/* registers (or re-registers) a module with I/O drivers; 0 ok */
XPRM_EXPORT int XPRMni_regmodule(const char *name, int version, const IODrv *drvs, int ndrv)
{
  int i, k, num;
  Dso *d;
  IODrv *copy;
  const char *path;

  if(name == NULL || name[0] == '\0' || ndrv < 0 || (ndrv > 0 && drvs == NULL)) return 1;
  for(k = 0; k < ndrv; k++)
    if(drvs[k].name == NULL || drvs[k].name[0] == '\0') return 1;
  path = lib_path_of(__builtin_return_address(0));

  pthread_mutex_lock(&env_lock);
  i = dso_index_any(name);
  if(i >= 0 && i < NBUILTIN)
  {
    pthread_mutex_unlock(&env_lock);
    return 2;                   /* a built-in name */
  }
  if(i < 0)
  {
    if(ndso >= MAXDSO)
    {
      pthread_mutex_unlock(&env_lock);
      return 3;
    }
    num = 0;
    for(k = 0; k < ndso; k++)
      if(dsos[k].number > num) num = dsos[k].number;
    i = ndso;
    d = &dsos[i];
    memset(d, 0, sizeof(*d));
    d->name = sdup(name);
    d->number = num + 1;
    d->certif = "registered by the host program";
    d->path = NULL;
  }
  else
  {
    d = &dsos[i];
    free_drvs(d);
    free((char *)d->path);
    d->path = NULL;
  }
  d->version = version;
  d->loaded = 1;
  d->path = sdup(path);
  copy = calloc(ndrv > 0 ? ndrv : 1, sizeof(IODrv));
  if(copy == NULL)
  {
    if(i == ndso) free((char *)d->name);
    pthread_mutex_unlock(&env_lock);
    return 4;
  }
  for(k = 0; k < ndrv; k++)
  {
    copy[k] = drvs[k];
    copy[k].name = sdup(drvs[k].name);
    copy[k].info = sdup(drvs[k].info);
    copy[k].module = d->name;
  }
  d->drvs = copy;
  d->ndrv = ndrv;
  if(i == ndso) ndso++;
  pthread_mutex_unlock(&env_lock);
  return 0;
}

/* the module table as after start-up: built-ins not loaded, no registered module */
static void dso_reset(void)
{
  int i;

  pthread_mutex_lock(&env_lock);
  for(i = NBUILTIN; i < ndso; i++)
  {
    free_drvs(&dsos[i]);
    free((char *)dsos[i].name);
    free((char *)dsos[i].path);
    memset(&dsos[i], 0, sizeof(Dso));
  }
  ndso = NBUILTIN;
  for(i = 0; i < NBUILTIN; i++)
  {
    dsos[i].loaded = 0;
    dsos[i].nref = 0;
  }
  pthread_mutex_unlock(&env_lock);
}

XPRM_EXPORT void *XPRMpreloaddso(const char *name)
{
  int i;
  void *r = NULL;

  if(!env_on) return NULL;
  pthread_mutex_lock(&env_lock);
  i = dso_index_any(name);
  if(i >= 0)
  {
    dsos[i].loaded = 1;
    r = &dsos[i];
  }
  pthread_mutex_unlock(&env_lock);
  return r;
}

XPRM_EXPORT void *XPRMfinddso(const char *name)
{
  int i;

  if(!env_on) return NULL;
  i = dso_find(name);
  return i >= 0 ? &dsos[i] : NULL;
}

XPRM_EXPORT void *XPRMgetnextdso(void *prev)
{
  int i;
  Dso *d;
  void *r = NULL;

  pthread_mutex_lock(&env_lock);
  if(prev == NULL) i = 0;
  else if((d = dso_of(prev)) != NULL) i = (int)(d - dsos) + 1;
  else i = ndso;
  for(; i < ndso; i++)
    if(dsos[i].loaded)
    {
      r = &dsos[i];
      break;
    }
  pthread_mutex_unlock(&env_lock);
  return r;
}

XPRM_EXPORT int XPRMgetdsoprop(void *dso, int what, Val *val)
{
  Dso *d = dso_of(dso);
  Val v;

  if(d == NULL || val == NULL) return 1;
  v.sz = 0;
  switch(what)
  {
    case 0: v.s = d->name; break;
    case 1: v.i = d->number; break;
    case 2: v.i = d->version; break;
    case 3: v.s = d->certif != NULL ? d->certif : ""; break;
    case 6: v.i = d->nref; break;
    case 8: v.s = d->path != NULL ? d->path : lib_path_of((const void *)&XPRMgetdsoprop); break;
    case 10: v.i = d->priority; break;
    default: return 1;
  }
  *val = v;
  return 0;
}

XPRM_EXPORT void *XPRMgetnextdsoconst(void *dso, void *prev, const char **name, int *type, Val *val)
{
  Dso *d = dso_of(dso);
  int k;

  if(d == NULL) return NULL;
  k = prev == NULL ? 0 : (int)((const DsoConst *)prev - d->consts) + 1;
  if(k < 0 || k >= d->nconst) return NULL;
  if(name != NULL) *name = d->consts[k].name;
  if(type != NULL) *type = d->consts[k].type;
  if(val != NULL) *val = d->consts[k].v;
  return (void *)&d->consts[k];
}

XPRM_EXPORT void *XPRMgetnextdsotype(void *dso, void *prev, const char **name, unsigned int *props)
{
  Dso *d = dso_of(dso);
  int k;

  if(d == NULL) return NULL;
  k = prev == NULL ? 0 : (int)((const DsoType *)prev - d->types) + 1;
  if(k < 0 || k >= d->ntype) return NULL;
  if(name != NULL) *name = d->types[k].name;
  if(props != NULL) *props = d->types[k].flags;
  return (void *)&d->types[k];
}

XPRM_EXPORT void *XPRMgetnextdsoproc(void *dso, void *prev, const char **name, const char **partyp,
                                     int *nbpar, int *type)
{
  Dso *d = dso_of(dso);
  int k;

  if(d == NULL) return NULL;
  k = prev == NULL ? 0 : (int)((const DsoProc *)prev - d->procs) + 1;
  if(k < 0 || k >= d->nproc) return NULL;
  if(name != NULL) *name = d->procs[k].name;
  if(partyp != NULL) *partyp = d->procs[k].partyp;
  if(nbpar != NULL) *nbpar = d->procs[k].nbpar;
  if(type != NULL) *type = d->procs[k].type;
  return (void *)&d->procs[k];
}

XPRM_EXPORT void *XPRMgetnextdsoparam(void *dso, void *prev, const char **name, const char **desc,
                                      int *type)
{
  Dso *d = dso_of(dso);
  int k;

  if(d == NULL) return NULL;
  k = prev == NULL ? 0 : (int)((const DsoParam *)prev - d->params) + 1;
  if(k < 0 || k >= d->nparam) return NULL;
  if(name != NULL) *name = d->params[k].name;
  if(desc != NULL) *desc = d->params[k].desc;
  if(type != NULL) *type = d->params[k].type | 0x1000 | 0x2000;
  return (void *)&d->params[k];
}

/* value of a module parameter in model m (NULL: the environment's values) */
XPRM_EXPORT int XPRMgetdsoparam(void *m, void *dso, const char *name, int *type, Val *val)
{
  Dso *d = dso_of(dso);
  Model *mm = m != NULL ? (Model *)m : &g_envctx;
  int k;

  if(d == NULL || name == NULL) return 1;
  for(k = 0; k < d->nparam; k++)
    if(strcmp(d->params[k].name, name) == 0)
    {
      if(type != NULL) *type = d->params[k].type | 0x1000 | 0x2000;
      if(val != NULL) *val = mm->dsopar[d->params[k].slot];
      return 0;
    }
  return 2;
}

/* walk over the I/O drivers: the I/O layer's own, then those of registered modules */
XPRM_EXPORT void *XPRMgetnextiodrv(void *prev, const char **name, const char **module, const char **info)
{
  int i, k, found;
  const IODrv *r = NULL;
  const IODrv *p = (const IODrv *)prev;

  pthread_mutex_lock(&env_lock);
  found = (p == NULL);
  for(k = 0; k < NBIDRV && r == NULL; k++)
  {
    if(found) r = &builtin_drvs[k];
    else if(p == &builtin_drvs[k]) found = 1;
  }
  for(i = NBUILTIN; i < ndso && r == NULL; i++)
    for(k = 0; k < dsos[i].ndrv && r == NULL; k++)
    {
      if(found) r = &dsos[i].drvs[k];
      else if(p == &dsos[i].drvs[k]) found = 1;
    }
  if(r != NULL)
  {
    if(name != NULL) *name = r->name;
    if(module != NULL) *module = r->module;
    if(info != NULL) *info = r->info;
  }
  pthread_mutex_unlock(&env_lock);
  return (void *)r;
}

XPRM_EXPORT void XPRMautounloaddso(int yesno)
{
  autounload = yesno != 0;
}

/* unloads the built-in modules that no model uses (registered modules stay) */
XPRM_EXPORT void XPRMflushdso(void)
{
  int i;

  pthread_mutex_lock(&env_lock);
  for(i = 0; i < NBUILTIN; i++)
    if(dsos[i].nref == 0) dsos[i].loaded = 0;
  pthread_mutex_unlock(&env_lock);
}

XPRM_EXPORT void XPRMsetdsopath(const char *path)
{
  char *p = sdup(path);

  pthread_mutex_lock(&env_lock);
  free(dsopath);
  dsopath = p;
  pthread_mutex_unlock(&env_lock);
}

/* 0 ok, 1 buffer too small */
XPRM_EXPORT int XPRMgetdsopath(char *buf, int len)
{
  const char *p;
  size_t n;
  int rc = 0;

  pthread_mutex_lock(&env_lock);
  p = dsopath != NULL ? dsopath : "";
  n = strlen(p);
  if(buf == NULL || len <= 0 || n >= (size_t)len) rc = 1;
  else memcpy(buf, p, n + 1);
  pthread_mutex_unlock(&env_lock);
  return rc;
}

/* ======================================================================== */
/* Environment                                                              */
/* ======================================================================== */
int env_active(void)
{
  return env_on;
}

const char *env_workdir(void)
{
  return workdir != NULL ? workdir : "";
}

static int rm_entry(const char *path, const struct stat *sb, int flag, struct FTW *ftw)
{
  (void)sb;
  (void)flag;
  (void)ftw;
  return remove(path) != 0 && errno != ENOENT ? -1 : 0;
}

/* removes the temporary directory; 0 ok (also when there is none) */
static int tmpdir_remove(void)
{
  struct stat st;
  int rc = 0;

  if(tmpdir == NULL) return 0;
  if(stat(tmpdir, &st) == 0)
    rc = nftw(tmpdir, rm_entry, 16, FTW_DEPTH | FTW_PHYS) != 0;
  if(rc == 0)
  {
    free(tmpdir);
    tmpdir = NULL;
  }
  return rc;
}

XPRM_EXPORT int XPRMinit(void)
{
  char tmpl[] = "/tmp/standin-XXXXXX";

  pthread_mutex_lock(&env_lock);
  if(!env_on)
  {
    g_envctx.number = 0;
    g_envctx.name = "";
    if(tmpdir == NULL && mkdtemp(tmpl) != NULL) tmpdir = sdup(tmpl);
    env_on = 1;
    pthread_mutex_unlock(&env_lock);
    dso_param_defaults(&g_envctx);
  }
  else
    pthread_mutex_unlock(&env_lock);
  return 32;                    /* running without a licence, restricted */
}

XPRM_EXPORT int XPRMfinish(void)
{
  if(!env_on) return 0;
  io_env_reset();
  pthread_mutex_lock(&env_lock);
  tmpdir_remove();
  env_on = 0;
  pthread_mutex_unlock(&env_lock);
  dso_reset();
  return 0;
}

XPRM_EXPORT int XPRMremovetmpdir(void)
{
  int rc;

  pthread_mutex_lock(&env_lock);
  rc = tmpdir_remove();
  pthread_mutex_unlock(&env_lock);
  return rc;
}

/* ---- licence ---- */
XPRM_EXPORT int XPRMgetlicerrmsg(char *buf, int len)
{
  size_t n;

  if(buf != NULL && len > 0)
  {
    n = strlen(lic_msg);
    if(n > (size_t)len - 1) n = (size_t)len - 1;
    memcpy(buf, lic_msg, n);
    buf[n] = '\0';
  }
  return LIC_CODE;
}

/* always refuses; neither argument is written (the second may be a short pinned string) */
XPRM_EXPORT int XPRMlicense(int *num, char *path)
{
  (void)num;
  (void)path;
  return LIC_CODE;
}

static void lic_init(void)
{
  pthread_mutexattr_t a;

  pthread_mutexattr_init(&a);
  pthread_mutexattr_settype(&a, PTHREAD_MUTEX_RECURSIVE);
  pthread_mutex_init(&lic_lock, &a);
  pthread_mutexattr_destroy(&a);
}

/* starts an exclusive section; this call never initialises the environment (reinit 0) */
XPRM_EXPORT int XPRMbeginlicensing(int *reinit)
{
  pthread_once(&lic_once, lic_init);
  if(pthread_mutex_lock(&lic_lock) != 0) return 1;
  if(reinit != NULL) *reinit = 0;
  return 0;
}

/* ends the section; nonzero if this thread is not in one */
XPRM_EXPORT int XPRMendlicensing(void)
{
  pthread_once(&lic_once, lic_init);
  return pthread_mutex_unlock(&lic_lock) != 0;
}

/* ---- versions ---- */
XPRM_EXPORT int XPRMgetversions(int which)
{
  switch(which)
  {
    case 0: return VER_ENGINE;
    case 1: return VER_BIM;
    case 2: return VER_NI;
    default: return 0;
  }
}

XPRM_EXPORT const char *XPRMgetversion(void)
{
  return VER_ENGINE_TEXT;
}

/* ---- directories ---- */
XPRM_EXPORT void XPRMsetdefworkdir(const char *path)
{
  char *p = sdup(path);

  pthread_mutex_lock(&env_lock);
  free(workdir);
  workdir = p;
  pthread_mutex_unlock(&env_lock);
}

XPRM_EXPORT const char *XPRMgetdefworkdir(void)
{
  return env_workdir();
}

XPRM_EXPORT void XPRMsetlocaledir(const char *path)
{
  char *p = sdup(path);

  pthread_mutex_lock(&env_lock);
  free(localedir);
  localedir = p;
  pthread_mutex_unlock(&env_lock);
}

XPRM_EXPORT const char *XPRMgetlocaledir(void)
{
  return localedir != NULL ? localedir : "";
}

/* ---- path expansion ---- */
static int isnamech(int c, int first)
{
  return c == '_' || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') ||
         (!first && c >= '0' && c <= '9');
}

/* appends n bytes of s to buf (size cap); returns the new length or -1 when full */
static int put(char *buf, int pos, int cap, const char *s, size_t n)
{
  if(pos < 0 || (size_t)pos + n >= (size_t)cap) return -1;
  memcpy(buf + pos, s, n);
  buf[pos + n] = '\0';
  return pos + (int)n;
}

/* "drv:..." with a driver name of 2 or more letters/digits */
static int has_drvprefix(const char *s)
{
  int k = 0;

  while(isnamech((unsigned char)s[k], 0)) k++;
  return k >= 2 && s[k] == ':';
}

/*
 * Expands references to environment variables, ${NAME}, $(NAME) or $NAME (an
 * unset variable expands to nothing), and puts a relative file path under the
 * default working directory when one is set. acc: 0 the file must be readable,
 * 1 no check, 2 the file must be writable (or creatable).
 * 0 ok; 1 no path or result longer than len-1 bytes; 2 access check failed.
 */
XPRM_EXPORT int XPRMpathcheck(const char *path, char *buf, int len, int acc)
{
  char tmp[4096], name[256];
  const char *p, *e, *v, *wd;
  int pos = 0, n;
  char close;

  if(path == NULL || buf == NULL || len <= 0) return 1;
  tmp[0] = '\0';
  for(p = path; *p != '\0' && pos >= 0;)
  {
    if(p[0] == '$' && (p[1] == '{' || p[1] == '('))
    {
      close = p[1] == '{' ? '}' : ')';
      e = strchr(p + 2, close);
      if(e != NULL && (size_t)(e - p - 2) < sizeof(name))
      {
        memcpy(name, p + 2, e - p - 2);
        name[e - p - 2] = '\0';
        v = getenv(name);
        if(v != NULL) pos = put(tmp, pos, sizeof(tmp), v, strlen(v));
        p = e + 1;
        continue;
      }
    }
    else if(p[0] == '$' && isnamech((unsigned char)p[1], 1))
    {
      for(e = p + 1; isnamech((unsigned char)*e, 0); e++) {}
      if((size_t)(e - p - 1) < sizeof(name))
      {
        memcpy(name, p + 1, e - p - 1);
        name[e - p - 1] = '\0';
        v = getenv(name);
        if(v != NULL) pos = put(tmp, pos, sizeof(tmp), v, strlen(v));
        p = e;
        continue;
      }
    }
    pos = put(tmp, pos, sizeof(tmp), p, 1);
    p++;
  }
  if(pos < 0) return 1;

  wd = env_workdir();
  n = 0;
  buf[0] = '\0';
  if(tmp[0] != '\0' && tmp[0] != '/' && !has_drvprefix(tmp) && wd[0] != '\0')
  {
    n = put(buf, n, len, wd, strlen(wd));
    if(n > 0 && buf[n - 1] != '/') n = put(buf, n, len, "/", 1);
  }
  n = put(buf, n, len, tmp, strlen(tmp));
  if(n < 0)
  {
    buf[0] = '\0';
    return 1;
  }

  if(acc == 0 && access(buf, R_OK) != 0) return 2;
  if(acc == 2 && access(buf, W_OK) != 0)
  {
    char dir[4096];
    char *slash;

    if(errno != ENOENT) return 2;
    snprintf(dir, sizeof(dir), "%s", buf);
    slash = strrchr(dir, '/');
    if(slash == NULL) strcpy(dir, ".");
    else if(slash == dir) dir[1] = '\0';
    else *slash = '\0';
    if(access(dir, W_OK) != 0) return 2;
  }
  return 0;
}
