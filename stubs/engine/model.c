/*
 * Engine stand-in (not the engine): the model entry points.
 * Loading a .bim (the source it holds is parsed again), model properties, identifiers
 * and type codes, parameters, procedures, annotations, dependencies, requirements,
 * running, stopping and resetting, and the debugger queries (line indices,
 * breakpoints, locations, stack levels).
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include "lang.h"

static int g_modnum;

#define LANG(m) ((m) ? (Lang *)((Model *)(m))->lang : NULL)

/* ------------------------------------------------------------------------ */
/* load / unload / properties                                                */
/* ------------------------------------------------------------------------ */
XPRM_EXPORT void *XPRMloadmodsec(const char *bname, const char *intname, const char *options,
                                 const char *passfile, const char *privkey, const char *keys)
{
  Stream *s;
  char *buf;
  int len, date, rc, i;
  const char *syscom, *usrcom, *srcname, *text;
  Lang *L;
  Model *m;
  (void)intname; (void)options; (void)passfile; (void)privkey; (void)keys;
  if (!bname) return NULL;
  if (!(s = io_open(&g_envctx, bname, F_BINARY)))
  {
    err_printf(&g_envctx, "error: cannot open '%s': %s\n", bname, io_lasterr() ? io_lasterr() : "");
    return NULL;
  }
  buf = lang_readall(s, &len);
  io_close(s);
  if (!buf)
  {
    err_printf(&g_envctx, "error: cannot read '%s'\n", bname);
    return NULL;
  }
  if (lang_readbim(buf, len, &date, &syscom, &usrcom, &srcname, &text))
  {
    err_printf(&g_envctx, "error: '%s' is not a compiled model\n", bname);
    free(buf);
    return NULL;
  }
  free(buf);
  L = lang_build(srcname, text, &rc);
  if (!L)
  {
    err_printf(&g_envctx, "error: '%s' cannot be loaded\n", bname);
    return NULL;
  }
  m = calloc(1, sizeof(Model));
  m->number = __sync_add_and_fetch(&g_modnum, 1);
  m->name = L->name;
  m->version = L->version;
  m->syscom = syscom;
  m->usrcom = usrcom;
  m->size = len;
  m->date = date;
  m->srcname = srcname;
  m->source = text;
  m->types = L->types;
  m->ntypes = L->ntypes;
  m->lang = L;
  for (i = 0; i < L->ndeps; i++) dso_ref(L->deps[i], 1);
  dso_param_defaults(m);
  run_resetvals(m);
  return m;
}

XPRM_EXPORT int XPRMunloadmod(Model *m)
{
  int i;
  if (!m || !m->lang) return 1;
  if (m->running)
  {
    m->stopreq = 1;
    return 1;
  }
  io_model_close(m);
  sv_reset(m);
  for (i = 0; i < LANG(m)->ndeps; i++) dso_ref(LANG(m)->deps[i], -1);
  /* the memory of the model is kept: objects handed out stay readable */
  return 0;
}

XPRM_EXPORT int XPRMgetmodprop(Model *m, int what, Val *v)
{
  if (!m || !v) return 1;
  v->sz = 0;
  switch (what)
  {
  case 0: v->s = m->name; break;
  case 1: v->i = m->number; break;
  case 2: v->i = m->version; break;
  case 3: v->s = m->syscom; break;
  case 4: v->s = m->usrcom; break;
  case 5: v->sz = (size_t)m->size; break;
  case 6: v->i = 1; break;
  case 7: v->sz = (size_t)(unsigned)m->date; break;
  case 8: v->s = m->srcname; break;
  case 10: v->i = 0; break;
  case 11: v->i = 0; break;
  default: return 1;
  }
  return 0;
}

/* ------------------------------------------------------------------------ */
/* run / stop / reset                                                        */
/* ------------------------------------------------------------------------ */
XPRM_EXPORT int XPRMdbg_runmod(Model *m, int *result, const char *parlist, DbgCb cb, void *dbgctx)
{
  if (result) *result = 0;
  if (!m || !m->lang) return RT_ERROR;
  if (m->running) return RT_ERROR;
  return run_model(m, result, parlist, cb, dbgctx);
}

XPRM_EXPORT int XPRMrunmod(Model *m, int *result, const char *parlist)
{
  return XPRMdbg_runmod(m, result, parlist, NULL, NULL);
}

XPRM_EXPORT int XPRMisrunmod(Model *m)
{
  return m && m->running ? 1 : 0;
}

XPRM_EXPORT void XPRMstoprunmod(Model *m)
{
  if (m && m->running) m->stopreq = 1;
}

XPRM_EXPORT void XPRMresetmod(Model *m)
{
  if (!m || !m->lang || m->running) return;
  run_resetvals(m);
  dso_param_defaults(m);
  m->stopreq = 0;
}

/* ------------------------------------------------------------------------ */
/* identifiers                                                               */
/* ------------------------------------------------------------------------ */
XPRM_EXPORT int XPRMfindident(Model *m, const char *name, Val *v)
{
  Sym *s = lang_find(LANG(m), name);
  Val dummy;
  if (!v) v = &dummy;
  v->sz = 0;
  if (!s) return 0;
  switch (s->kind)
  {
  case SY_PROC:
    v->p = s->proc;
    return s->code;
  case SY_VAR: case SY_CONST: case SY_PARAM:
    if (STR(s->code) == S_MEM && !s->v.p) s->v = val_new(m, S_MEM);   /* before a run */
    *v = s->v;
    if (STR(s->code) == S_SET && s->v.p) return S_SET | ((Set *)s->v.p)->type;
    return s->code;
  }
  return 0;
}

/* walk of the global symbols of a kind (0 any but types, -1 annotated, -2 requirements);
   the cursor is the next position + 1, never 0 for a returned name */
static const char *walk(Model *m, void **it, int kind)
{
  Lang *L = LANG(m);
  intptr_t i;
  if (!L || !it) return NULL;
  for (i = (intptr_t)*it; i < L->ngl; i++)
  {
    Sym *s = L->gl[i];
    int ok;
    if (kind == -1) ok = s->ann.n > 0;
    else if (kind == -2) ok = s->isreq;
    else if (kind == 0) ok = s->kind != SY_TYPE;
    else ok = s->kind == kind;
    if (ok)
    {
      *it = (void *)(i + 1);
      return s->name;
    }
  }
  *it = NULL;
  return NULL;
}

XPRM_EXPORT const char *XPRMgetnextident(Model *m, void **it) { return walk(m, it, 0); }
XPRM_EXPORT const char *XPRMgetnextparam(Model *m, void **it) { return walk(m, it, SY_PARAM); }
XPRM_EXPORT const char *XPRMgetnextanident(Model *m, void **it) { return walk(m, it, -1); }

XPRM_EXPORT void *XPRMgetnextreq(Model *m, void *prev, const char **name, int *type, void **data)
{
  void *it = prev;
  const char *n = walk(m, &it, -2);
  if (!n) return NULL;
  if (name) *name = n;
  if (type) *type = lang_find(LANG(m), n)->code;
  if (data) *data = NULL;
  return it;
}

XPRM_EXPORT void *XPRMgetnextdep(Model *m, void *prev, const char **name, int *version, int *what)
{
  Lang *L = LANG(m);
  intptr_t i = (intptr_t)prev;
  if (!L || i < 0 || i >= L->ndeps) return NULL;
  if (name) *name = L->deps[i];
  if (version) *version = L->depver[i];
  if (what) *what = 0;
  return (void *)(i + 1);
}

/* ------------------------------------------------------------------------ */
/* procedures                                                                */
/* ------------------------------------------------------------------------ */
XPRM_EXPORT int XPRMgetprocinfo(Proc *p, const char **partyp, int *nbpar, int *type)
{
  if (!p) return 1;
  if (partyp) *partyp = p->partyp;
  if (nbpar) *nbpar = p->nbpar;
  if (type) *type = p->type;
  return 0;
}

XPRM_EXPORT Proc *XPRMgetnextproc(Proc *p)
{
  return p ? p->next : NULL;
}

/* ------------------------------------------------------------------------ */
/* annotations                                                               */
/* ------------------------------------------------------------------------ */
XPRM_EXPORT int XPRMgetannotations(Model *m, const char *ident, const char *prefix, const char **ann, int max)
{
  Lang *L = LANG(m);
  AnnList *al;
  int i, n = 0;
  size_t pl = prefix ? strlen(prefix) : 0;
  if (!L) return -1;
  if (ident)
  {
    Sym *s = lang_find(L, ident);
    if (!s) return 0;
    al = &s->ann;
  }
  else al = &L->gann;
  for (i = 0; i < al->n; i++)
  {
    if (pl && strncmp(al->a[i].name, prefix, pl)) continue;
    if (ann && 2 * n + 1 < max)
    {
      ann[2 * n] = al->a[i].name;
      ann[2 * n + 1] = al->a[i].val;
    }
    n++;
  }
  return 2 * n;
}

/* ------------------------------------------------------------------------ */
/* debugger queries                                                          */
/* ------------------------------------------------------------------------ */
XPRM_EXPORT int XPRMdbg_getnblndx(Model *m)
{
  Lang *L = LANG(m);
  return L ? L->nlnd + 1 : -1;
}

XPRM_EXPORT int XPRMdbg_setbrkp(Model *m, int lindex)
{
  Lang *L = LANG(m);
  if (!L || lindex < 1 || lindex > L->nlnd) return 1;
  L->brk[lindex] = 1;
  return 0;
}

XPRM_EXPORT int XPRMdbg_clearbrkp(Model *m, int lindex)
{
  Lang *L = LANG(m);
  if (!L) return 1;
  if (lindex == -1)
  {
    memset((void *)L->brk, 0, L->nlnd + 1);
    return 0;
  }
  if (lindex < 1 || lindex > L->nlnd) return 1;
  L->brk[lindex] = 0;
  return 0;
}

XPRM_EXPORT int XPRMdbg_getlocation(Model *m, int lindex, int *line, const char **file)
{
  Lang *L = LANG(m);
  if (!L || lindex < 1 || lindex > L->nlnd || !L->lnd[lindex]) return 1;
  if (line) *line = L->lnd[lindex]->line;
  if (file) *file = L->file;
  return 0;
}

XPRM_EXPORT int XPRMdbg_setstacklev(Model *m, int level)
{
  Lang *L = LANG(m);
  Run *r = L ? L->run : NULL;
  if (!r || level < 0 || level > r->depth) return 0;
  return r->fr[r->depth - level].lndx;
}

XPRM_EXPORT int XPRMdbg_findproclndx(Model *m, Proc *p)
{
  Lang *L = LANG(m);
  int i;
  Proc *q;
  if (!L || !p) return -1;
  for (i = 0; i < L->ngl; i++)
    if (L->gl[i]->kind == SY_PROC)
      for (q = L->gl[i]->proc; q; q = q->next)
        if (q == p) return p->body && p->body->lndx ? p->body->lndx : -1;
  return -1;
}
