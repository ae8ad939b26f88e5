/*
 * Engine stand-in (not the engine): running a model.
 * A tree-walking interpreter over the syntax tree built by lang.c: run parameters,
 * declarations, expressions (numbers, strings, sets, lists, records, linear
 * expressions), statements, procedures and functions, initializations blocks,
 * output and input through the model's default streams, run-time errors, stop
 * requests and the debugger callback.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdarg.h>
#include <ctype.h>
#include <strings.h>
#include "lang.h"

#define RT_BREAK 14
enum { DM_CONT = 0, DM_STEP, DM_NEXT, DM_RUNTO };

static Val eval(Run *r, Node *e);
static void exec(Run *r, Node *s);

static void rfail(Run *r, int st, Node *at, const char *fmt, ...)
{
  char buf[600];
  va_list ap;
  va_start(ap, fmt);
  vsnprintf(buf, sizeof(buf), fmt, ap);
  va_end(ap);
  if (at) err_printf(r->m, "%s(%d): error: %s\n", r->L->file, at->line, buf);
  else err_printf(r->m, "%s: error: %s\n", r->L->file, buf);
  r->status = st;
  longjmp(r->jb, 1);
}

static void rstop(Run *r)
{
  r->status = RT_STOP;
  longjmp(r->jb, 1);
}

/* ------------------------------------------------------------------------ */
/* values                                                                    */
/* ------------------------------------------------------------------------ */
static Val dflt(int ty)
{
  Val v;
  v.sz = 0;
  if (ty == T_STRING) v.s = str_intern("");
  return v;
}

static int is_obj(int ty)
{
  return STR(ty) || ty == T_MPVAR || ty == T_LINCTR || ty == T_TEXT || ty == T_PROB || IS_REC(ty);
}

static const char *sval(Val v, int ty)
{
  if (ty == T_TEXT) return v.p && ((Text *)v.p)->s ? ((Text *)v.p)->s : "";
  return v.s ? v.s : "";
}

static double num(Val v, int ty)
{
  return ty == T_INT ? (double)v.i : v.r;
}

static LinCtr *tolin(Run *r, Val v, int ty)
{
  LinCtr *l;
  (void)r;
  if (ty == T_LINCTR && v.p) return v.p;
  l = le_new();
  if (ty == T_MPVAR) { if (v.p) le_addterm(l, v.p, 1.0); }
  else if (IS_NUM(ty)) l->cst = num(v, ty);
  return l;
}

static Val cvt(Run *r, Val v, int from, int to)
{
  Val w;
  if (from == to) return v;
  w.sz = 0;
  switch (to)
  {
  case T_REAL: if (from == T_INT) { w.r = v.i; return w; } break;
  case T_STRING: if (from == T_TEXT) { w.s = str_intern(sval(v, from)); return w; } break;
  case T_TEXT: if (from == T_STRING) { w.p = text_new(sval(v, from)); return w; } break;
  case T_LINCTR: w.p = tolin(r, v, from); return w;
  }
  return v;
}

static double lin_value(LinCtr *l)
{
  double s = l->cst;
  int k;
  for (k = 0; k < l->n; k++) s += l->c[k] * l->v[k]->sol;
  return s;
}

static void le_reset(LinCtr *l)
{
  l->n = 0;
  l->cst = 0;
}

static Val *symval(Run *r, Sym *s)
{
  switch (s->kind)
  {
  case SY_LOCAL: return &r->fr[r->depth].slots[s->slot];
  case SY_MPAR: return &r->m->dsopar[s->dsopar];
  default: return &s->v;
  }
}

static void *need(Run *r, void *p, Node *at)
{
  if (!p) rfail(r, RT_ERROR, at, "'%s' is used before its declaration", at->name ? at->name : "object");
  return p;
}

/* a growing string */
typedef struct SB { char *s; int n, cap; } SB;

static void sb_add(SB *b, const char *s, int n)
{
  if (n < 0) n = (int)strlen(s);
  if (b->n + n + 1 > b->cap)
  {
    b->cap = (b->n + n + 1) * 2 + 64;
    b->s = realloc(b->s, b->cap);
  }
  memcpy(b->s + b->n, s, n);
  b->n += n;
  b->s[b->n] = 0;
}

static void sb_val(Run *r, SB *b, Val v, int ty)
{
  char buf[64];
  switch (ty)
  {
  case T_INT: snprintf(buf, sizeof(buf), "%d", v.i); sb_add(b, buf, -1); return;
  case T_BOOL: sb_add(b, v.b ? "true" : "false", -1); return;
  case T_STRING: case T_TEXT: sb_add(b, sval(v, ty), -1); return;
  case T_REAL: sb_add(b, val_tostr(r->m, T_REAL, v, buf, sizeof(buf)), -1); return;
  case S_MEM:
  {
    MemBlk *mb = v.p;
    if (mb->size) sb_add(b, mb->blkptr, (int)mb->size);
    return;
  }
  default:
  {
    char *big = malloc(1 << 16);
    big[0] = 0;
    sb_add(b, val_tostr(r->m, ty, v, big, 1 << 16), -1);
    free(big);
  }
  }
}

/* ------------------------------------------------------------------------ */
/* sets, arrays                                                              */
/* ------------------------------------------------------------------------ */
static void set_addall(Set *d, Set *s)
{
  int k, f, l;
  Val v;
  if (!s) return;
  f = set_first(s);
  l = set_last(s);
  for (k = f; k <= l; k++)
    if (set_get(s, k, &v)) set_add(d, v);
}

/* cell of array sym(args); NULL for an absent cell of a dynamic array when !create */
static Val *cell(Run *r, Node *e, int create)
{
  Sym *s = e->sym;
  Array *a = need(r, symval(r, s)->p, e);
  int ndx[MAXDIM], k = 0, dyn = (a->type & G_DYN) != 0, el = TYP(a->type);
  int objel = el == T_MPVAR || el == T_LINCTR || el == T_TEXT || el >= T_USER0;
  Node *x;
  Val *p;
  for (x = e->args; x; x = x->next, k++)
  {
    Set *st = a->sets[k];
    Val v = cvt(r, eval(r, x), x->ty, s->ixty[k]);
    int i = set_find(st, v);
    if (i < 0)
    {
      if (create && (st->type & G_DYN)) i = set_add(st, v);
      else if (!create && dyn) return NULL;
      else
      {
        SB b = { 0 };
        sb_val(r, &b, v, s->ixty[k]);
        rfail(r, RT_ERROR, e, "index value '%s' of '%s' is not in its index set", b.s ? b.s : "", s->name);
      }
    }
    ndx[k] = i;
  }
  p = arr_cell(r->m, a, ndx, create || (!dyn && objel));
  if (p && objel && !p->p) *p = val_new(r->m, el);
  return p;
}

static Val *lval(Run *r, Node *e)
{
  Val *p;
  switch (e->k)
  {
  case K_NAME:
    p = symval(r, e->sym);
    if (is_obj(e->ty) && !p->p) need(r, NULL, e);
    return p;
  case K_INDEX:
    return cell(r, e, 1);
  case K_FIELD:
  {
    Record *rec = lval(r, e->a)->p;
    if (!rec) rfail(r, RT_ERROR, e, "record is not initialised");
    p = &rec->f[e->fld];
    if (is_obj(e->ty) && !p->p) *p = val_new(r->m, e->ty);
    return p;
  }
  }
  rfail(r, RT_ERROR, e, "invalid assignment");
  return NULL;
}

/* ------------------------------------------------------------------------ */
/* loops                                                                     */
/* ------------------------------------------------------------------------ */
typedef struct Acc { int ty; int i; double d; LinCtr *l; Node *body; } Acc;

static void loop(Run *r, Node *it, Node *body, Acc *acc)
{
  Val *slot;
  if (!it)
  {
    if (!acc) { exec(r, body); return; }
    {
      Val v = eval(r, acc->body);
      int t = acc->body->ty;
      if (acc->ty == T_INT) acc->i += v.i;
      else if (acc->ty == T_REAL) acc->d += num(v, t);
      else if (IS_LIN(t)) { if (v.p) le_addle(acc->l, tolin(r, v, t), 1.0); }
      else acc->l->cst += num(v, t);
    }
    return;
  }
  slot = &r->fr[r->depth].slots[it->sym->slot];
  if (it->a->k == K_RANGE)
  {
    int lo = eval(r, it->a->a).i, hi = eval(r, it->a->b).i, i;
    for (i = lo; i <= hi; i++)
    {
      slot->sz = 0;
      slot->i = i;
      loop(r, it->next, body, acc);
      if (i == hi) break;
    }
  }
  else if (STR(it->a->ty) == S_LIST)
  {
    List *l = need(r, eval(r, it->a).p, it->a);
    int k, n = l->n;
    for (k = 0; k < n && k < l->n; k++)
    {
      *slot = l->v[k];
      loop(r, it->next, body, acc);
    }
  }
  else
  {
    Set *s = need(r, eval(r, it->a).p, it->a);
    int f = set_first(s), l = set_last(s), k;
    for (k = f; k <= l; k++)
    {
      Val v;
      if (!set_get(s, k, &v)) continue;
      *slot = v;
      loop(r, it->next, body, acc);
    }
  }
}

/* ------------------------------------------------------------------------ */
/* calls and builtins                                                        */
/* ------------------------------------------------------------------------ */
static Val call(Run *r, Proc *p, Node *args, Node *at)
{
  Val *sl, ret;
  Node *a;
  int k;
  if (r->depth + 1 >= MAXDEPTH) rfail(r, RT_ERROR, at, "too many nested calls");
  sl = calloc(p->nslots + 1, sizeof(Val));
  for (a = args, k = 0; a; a = a->next, k++)
    sl[p->par[k]->slot] = cvt(r, eval(r, a), a->ty, p->par[k]->ty);
  if (p->ret) sl[p->ret->slot] = dflt(p->type);
  r->depth++;
  r->fr[r->depth].slots = sl;
  r->fr[r->depth].proc = p;
  r->fr[r->depth].lndx = 0;
  exec(r, p->body);
  ret.sz = 0;
  if (p->ret) ret = sl[p->ret->slot];
  r->fr[r->depth].slots = NULL;
  r->depth--;
  free(sl);
  return ret;
}

static Val builtin(Run *r, Node *e)
{
  Val v, a;
  int t = e->args ? e->args->ty : 0;
  v.sz = 0;
  a.sz = 0;
  if (e->args) a = eval(r, e->args);
  switch (e->op)
  {
  case B_GETSIZE:
    if (t == T_STRING || t == T_TEXT) v.i = (int)strlen(sval(a, t));
    else if (!a.p) v.i = 0;
    else if (STR(t) == S_SET) v.i = set_size(a.p);
    else if (STR(t) == S_LIST) v.i = ((List *)a.p)->n;
    else v.i = arr_size(a.p);
    break;
  case B_STRLEN: v.i = (int)strlen(sval(a, t)); break;
  case B_GETSOL: case B_GETACT:
    if (t == T_MPVAR) v.r = a.p ? ((MPVar *)a.p)->sol : 0;
    else if (a.p)
    {
      LinCtr *c = a.p;
      /* activity: the linear part of a constraint; the whole value of an expression */
      v.r = c->num >= 0 ? c->act : lin_value(c) - c->cst;
      if (e->op == B_GETSOL && !c->sense) v.r += c->cst;
    }
    break;
  case B_GETRCOST: v.r = a.p ? ((MPVar *)a.p)->rcost : 0; break;
  case B_GETDUAL: v.r = a.p && ((LinCtr *)a.p)->num >= 0 ? ((LinCtr *)a.p)->dual : 0; break;
  case B_GETSLACK:
    if (a.p)
    {
      LinCtr *c = a.p;
      if (c->num >= 0) v.r = c->slack;
      else if (c->sense) v.r = -c->cst - (lin_value(c) - c->cst);
    }
    break;
  case B_GETOBJVAL: v.r = sv_objval(r->m); break;
  case B_GETPROBSTAT: v.i = sv_probstat(r->m) & 0x0E; break;
  case B_MINIMIZE: case B_MAXIMIZE:
    r->probstat = sv_optimize(r->m, tolin(r, a, t), e->op == B_MAXIMIZE);
    break;
  case B_FINALIZE: set_finalize(a.p); break;
  }
  return v;
}

/* ------------------------------------------------------------------------ */
/* expressions                                                               */
/* ------------------------------------------------------------------------ */
static int cmp_vals(Val a, int ta, Val b, int tb)
{
  if (IS_NUM(ta))
  {
    if (ta == T_INT && tb == T_INT) return a.i < b.i ? -1 : a.i > b.i;
    return num(a, ta) < num(b, tb) ? -1 : num(a, ta) > num(b, tb);
  }
  if (ta == T_BOOL) return (a.b != 0) - (b.b != 0);
  return strcmp(sval(a, ta), sval(b, tb));
}

static Val eval_binop(Run *r, Node *e)
{
  Val v, a, b;
  int ta = e->a->ty, tb = e->b->ty, c;
  v.sz = 0;
  if (e->op == OP_AND || e->op == OP_OR)
  {
    a = eval(r, e->a);
    if (e->op == OP_AND ? !a.b : a.b) { v.b = a.b != 0; return v; }
    b = eval(r, e->b);
    v.b = b.b != 0;
    return v;
  }
  a = eval(r, e->a);
  if (e->op == OP_IN)
  {
    if (e->b->k == K_RANGE)
    {
      int lo = eval(r, e->b->a).i, hi = eval(r, e->b->b).i;
      double x = num(a, ta);
      v.b = x >= lo && x <= hi && (ta == T_INT || x == (int)x);
    }
    else if (STR(tb) == S_LIST)
    {
      List *l = need(r, eval(r, e->b).p, e->b);
      int k;
      for (k = 0; k < l->n && !v.b; k++) v.b = cmp_vals(a, ta, l->v[k], TYP(l->codes[k])) == 0;
    }
    else
    {
      Set *s = need(r, eval(r, e->b).p, e->b);
      v.b = TYP(tb) ? set_find(s, cvt(r, a, ta, TYP(tb))) >= 0 : 0;
    }
    return v;
  }
  b = eval(r, e->b);
  switch (e->op)
  {
  case OP_EQ: case OP_NE: case OP_LT: case OP_LE: case OP_GT: case OP_GE:
    c = cmp_vals(a, ta, b, tb);
    switch (e->op)
    {
    case OP_EQ: v.b = c == 0; break;
    case OP_NE: v.b = c != 0; break;
    case OP_LT: v.b = c < 0; break;
    case OP_LE: v.b = c <= 0; break;
    case OP_GT: v.b = c > 0; break;
    default: v.b = c >= 0;
    }
    return v;
  }
  switch (e->ty)
  {
  case T_INT:
    switch (e->op)
    {
    case OP_ADD: v.i = a.i + b.i; break;
    case OP_SUB: v.i = a.i - b.i; break;
    case OP_MUL: v.i = a.i * b.i; break;
    case OP_IDIV: case OP_MOD:
      if (!b.i) rfail(r, RT_MATHERR, e, "division by zero");
      v.i = e->op == OP_IDIV ? a.i / b.i : a.i % b.i;
      break;
    }
    return v;
  case T_REAL:
  {
    double x = num(a, ta), y = num(b, tb);
    switch (e->op)
    {
    case OP_ADD: v.r = x + y; break;
    case OP_SUB: v.r = x - y; break;
    case OP_MUL: v.r = x * y; break;
    case OP_DIV:
      if (y == 0) rfail(r, RT_MATHERR, e, "division by zero");
      v.r = x / y;
      break;
    }
    return v;
  }
  case T_STRING:
  {
    const char *x = sval(a, ta), *y = sval(b, tb);
    size_t lx = strlen(x), ly = strlen(y);
    char *s = malloc(lx + ly + 1);
    memcpy(s, x, lx);
    memcpy(s + lx, y, ly + 1);
    v.s = str_intern(s);
    free(s);
    return v;
  }
  case T_LINCTR:
  {
    LinCtr *l = le_new();
    if (e->op == OP_ADD || e->op == OP_SUB)
    {
      le_addle(l, tolin(r, a, ta), 1.0);
      le_addle(l, tolin(r, b, tb), e->op == OP_SUB ? -1.0 : 1.0);
    }
    else if (e->op == OP_MUL)
    {
      if (IS_NUM(ta)) le_addle(l, tolin(r, b, tb), num(a, ta));
      else le_addle(l, tolin(r, a, ta), num(b, tb));
    }
    else
    {
      double y = num(b, tb);
      if (y == 0) rfail(r, RT_MATHERR, e, "division by zero");
      le_addle(l, tolin(r, a, ta), 1.0 / y);
    }
    v.p = l;
    return v;
  }
  }
  if (STR(e->ty) == S_SET)
  {
    Set *x = need(r, a.p, e->a), *y = need(r, b.p, e->b), *s = set_new(TYP(e->ty) | G_GEN);
    int k, f, l;
    Val w;
    if (e->op == OP_ADD) { set_addall(s, x); set_addall(s, y); }
    else
    {
      f = set_first(x);
      l = set_last(x);
      for (k = f; k <= l; k++)
        if (set_get(x, k, &w) && ((set_find(y, w) >= 0) == (e->op == OP_MUL))) set_add(s, w);
    }
    v.p = s;
    return v;
  }
  if (STR(e->ty) == S_LIST)
  {
    List *x = need(r, a.p, e->a), *y = need(r, b.p, e->b), *l = list_new(S_LIST | TYP(e->ty));
    int k, nx = x->n, ny = y->n;
    for (k = 0; k < nx; k++) list_append(l, x->codes[k], x->v[k]);
    for (k = 0; k < ny; k++) list_append(l, y->codes[k], y->v[k]);
    v.p = l;
    return v;
  }
  rfail(r, RT_ERROR, e, "invalid operation");
  return v;
}

static Val eval(Run *r, Node *e)
{
  Val v;
  v.sz = 0;
  switch (e->k)
  {
  case K_LIT: return e->v;
  case K_NAME:
  {
    Val *p = symval(r, e->sym);
    if (is_obj(e->ty) && !p->p) need(r, NULL, e);
    return *p;
  }
  case K_INDEX:
  {
    Val *p = cell(r, e, 0);
    return p ? *p : dflt(e->ty);
  }
  case K_FIELD:
  {
    Record *rec = eval(r, e->a).p;
    if (!rec) rfail(r, RT_ERROR, e, "record is not initialised");
    return rec->f[e->fld];
  }
  case K_FCALL: return call(r, e->proc, e->args, e);
  case K_BUILTIN: return builtin(r, e);
  case K_UNOP:
    v = eval(r, e->a);
    if (e->op == OP_NOT) v.b = !v.b;
    else if (e->ty == T_INT) v.i = -v.i;
    else if (e->ty == T_REAL) v.r = -num(v, e->a->ty);
    else
    {
      LinCtr *l = le_new();
      le_addle(l, tolin(r, v, e->a->ty), -1.0);
      v.p = l;
    }
    return v;
  case K_BINOP: return eval_binop(r, e);
  case K_SETLIT:
  {
    Set *s = set_new(TYP(e->ty) | G_GEN);
    Node *a;
    for (a = e->args; a; a = a->next) set_add(s, cvt(r, eval(r, a), a->ty, TYP(e->ty)));
    v.p = s;
    return v;
  }
  case K_LISTLIT:
  {
    List *l = list_new(S_LIST | TYP(e->ty));
    Node *a;
    for (a = e->args; a; a = a->next) list_append(l, TYP(e->ty), cvt(r, eval(r, a), a->ty, TYP(e->ty)));
    v.p = l;
    return v;
  }
  case K_RANGE:
  {
    int lo = eval(r, e->a).i, hi = eval(r, e->b).i, i;
    Set *s = set_new(T_INT);
    Val x;
    for (i = lo; i <= hi; i++) { x.sz = 0; x.i = i; set_add(s, x); if (i == hi) break; }
    v.p = s;
    return v;
  }
  case K_SUM:
  {
    Acc acc;
    memset(&acc, 0, sizeof(acc));
    acc.ty = e->ty;
    acc.body = e->a;
    if (e->ty == T_LINCTR) acc.l = le_new();
    loop(r, e->args, NULL, &acc);
    if (e->ty == T_INT) v.i = acc.i;
    else if (e->ty == T_REAL) v.r = acc.d;
    else v.p = acc.l;
    return v;
  }
  }
  rfail(r, RT_ERROR, e, "invalid expression");
  return v;
}

/* ------------------------------------------------------------------------ */
/* statements                                                                */
/* ------------------------------------------------------------------------ */
static LinCtr *mkctr(Run *r, Node *e, int *sense)
{
  LinCtr *l = le_new();
  le_addle(l, tolin(r, eval(r, e->a), e->a->ty), 1.0);
  le_addle(l, tolin(r, eval(r, e->b), e->b->ty), -1.0);
  *sense = e->op == OP_LE ? 'L' : e->op == OP_GE ? 'G' : 'E';
  return l;
}

static void assign(Run *r, Node *s)
{
  Node *lhs = s->a, *rhs = s->b;
  int t = lhs->ty, u = rhs->ty;
  Val v, *dst;
  if (u == TY_CTR)
  {
    int sense;
    LinCtr *c = mkctr(r, rhs, &sense), *old;
    dst = lval(r, lhs);
    old = dst->p;
    if (!old) dst->p = old = c;
    else { le_reset(old); le_addle(old, c, 1.0); }
    sv_setctr(r->m, old, sense);      /* registers it, or updates it */
    return;
  }
  v = eval(r, rhs);
  if (t == T_LINCTR)
  {
    LinCtr *c = tolin(r, v, u), *old;
    dst = lval(r, lhs);
    old = dst->p;
    if (old == c && s->op == ':') return;
    if (!old) dst->p = old = le_new();
    if (s->op == ':')
    {
      le_reset(old);
      le_addle(old, c, 1.0);
      if (old->sense) sv_setctr(r->m, old, 0);   /* a constraint becomes an expression */
    }
    else
    {
      le_addle(old, c, s->op == '-' ? -1.0 : 1.0);
      if (old->sense) sv_setctr(r->m, old, old->sense);
    }
    return;
  }
  dst = lval(r, lhs);
  if (STR(t) == S_SET)
  {
    Set *d = dst->p, *src = need(r, v.p, rhs);
    if (d->type & F_FIN) rfail(r, RT_ERROR, s, "a finalized set cannot change");
    if (d == src) return;
    if (s->op == ':') set_clear(d);
    set_addall(d, src);
  }
  else if (STR(t) == S_LIST)
  {
    List *d = dst->p, *src = need(r, v.p, rhs);
    int k, n = src->n;
    if (s->op == ':')
    {
      if (d == src) return;
      list_clear(d);
    }
    for (k = 0; k < n; k++) list_append(d, src->codes[k], src->v[k]);
  }
  else if (t == T_TEXT)
  {
    Text *tx = dst->p;
    const char *x = sval(v, u);
    if (s->op == ':') tx->s = str_intern(x);
    else
    {
      const char *o = tx->s ? tx->s : "";
      char *b = malloc(strlen(o) + strlen(x) + 1);
      strcpy(b, o);
      strcat(b, x);
      tx->s = str_intern(b);
      free(b);
    }
  }
  else if (t == S_MEM)
  {
    MemBlk *mb = dst->p;
    const char *x = sval(v, u);
    mb->size = (unsigned int)strlen(x);
    mb->blkptr = realloc(mb->blkptr, mb->size + 1);
    memcpy(mb->blkptr, x, mb->size + 1);
  }
  else if (IS_REC(t))
  {
    Record *d = dst->p, *src = need(r, v.p, rhs);
    int k;
    if (d == src) return;
    for (k = 0; k < d->t->nfields; k++)
    {
      int fc = d->t->fields[k].code;
      d->f[k] = is_obj(fc) ? val_copy(r->m, fc, src->f[k]) : src->f[k];
    }
  }
  else if (s->op == ':') *dst = cvt(r, v, u, t);
  else if (t == T_INT) dst->i += s->op == '-' ? -v.i : v.i;
  else if (t == T_REAL) dst->r += s->op == '-' ? -num(v, u) : num(v, u);
  else if (t == T_STRING)
  {
    const char *o = sval(*dst, t), *x = sval(v, u);
    char *b = malloc(strlen(o) + strlen(x) + 1);
    strcpy(b, o);
    strcat(b, x);
    dst->s = str_intern(b);
    free(b);
  }
}

/* a declaration reached: its object is created, or the object of an earlier run (emptied
   by run_resetvals) is kept so that handles stay valid from one run to the next */
static void decl_create(Run *r, Node *d)
{
  Sym *s = d->sym;
  Model *m = r->m;
  int ty = s->ty;
  if (s->kind != SY_VAR) return;
  if (STR(ty) == S_ARRAY)
  {
    Set *sets[MAXDIM];
    Node *ix;
    int k = 0, el = TYP(ty), ndx[MAXDIM];
    Array *a = s->v.p;
    for (ix = d->a->args; ix; ix = ix->next, k++)
      sets[k] = need(r, eval(r, ix).p, ix);
    if (!a) s->v.p = a = arr_new(m, ty, el, s->dim, sets);
    else memcpy(a->sets, sets, s->dim * sizeof(Set *));
    if (!(ty & G_DYN) && (el == T_MPVAR || el == T_LINCTR || el == T_TEXT || el >= T_USER0) &&
        arr_first(a, ndx, 0) == 0)
      do
      {
        Val *p = arr_cell(m, a, ndx, 1);
        if (p && !p->p) *p = val_new(m, el);
      } while (arr_next(a, ndx, 0) == 0);
  }
  else if (is_obj(ty) && !s->v.p) s->v = val_new(m, ty);
}

/* empties an object in place (its handle stays valid); 0 if it must be dropped instead */
static int obj_clear(Model *m, int ty, Val *v)
{
  if (!v->p) return 1;
  if (STR(ty) == S_SET) set_clear(v->p);
  else if (STR(ty) == S_LIST) list_clear(v->p);
  else if (STR(ty) == S_ARRAY) ((Array *)v->p)->n = 0;
  else if (ty == T_TEXT) ((Text *)v->p)->s = str_intern("");
  else if (ty == S_MEM) ((MemBlk *)v->p)->size = 0;
  else if (ty == T_PROB) ;          /* emptied by sv_reset; the handle stays */
  else if (ty == T_LINCTR)
  {
    LinCtr *l = v->p;
    l->n = 0;
    l->cst = 0;
    l->sense = 0;
    l->num = -1;
    l->act = l->dual = l->slack = 0;
  }
  else if (IS_REC(ty))
  {
    Record *rec = v->p;
    int k;
    for (k = 0; k < rec->t->nfields; k++)
    {
      int fc = rec->t->fields[k].code;
      if (!is_obj(fc) || !obj_clear(m, fc, &rec->f[k])) rec->f[k] = val_new(m, fc);
    }
  }
  else return 0;
  return 1;
}

static void do_write(Run *r, Node *s)
{
  SB b = { 0 };
  Node *a;
  Stream *o;
  for (a = s->args; a; a = a->next) sb_val(r, &b, eval(r, a), a->ty);
  if (s->op) sb_add(&b, "\n", 1);
  o = io_def(r->m, 1);
  if (o && b.n && io_write(o, b.s, b.n) < 0)
  {
    free(b.s);
    rfail(r, RT_IOERR, s, "error writing the output stream: %s", io_lasterr() ? io_lasterr() : "");
  }
  free(b.s);
}

/* one line of the model's input stream: 1 line, -1 end of input, -2 error */
static int rd_line(Run *r, char **out)
{
  Lang *L = r->L;
  Stream *s = io_def(r->m, 0);
  if (!s) return -1;
  if (s != L->ins) { L->ins = s; L->inlen = L->inpos = 0; }
  for (;;)
  {
    char *nl = L->inb ? memchr(L->inb + L->inpos, '\n', L->inlen - L->inpos) : NULL;
    int n;
    if (nl)
    {
      *nl = 0;
      *out = L->inb + L->inpos;
      L->inpos = (int)(nl - L->inb) + 1;
      if (nl > *out && nl[-1] == '\r') nl[-1] = 0;
      return 1;
    }
    if (L->inpos)
    {
      memmove(L->inb, L->inb + L->inpos, L->inlen - L->inpos);
      L->inlen -= L->inpos;
      L->inpos = 0;
    }
    if (L->inlen + 4097 > L->incap)
    {
      L->incap = L->inlen + 8192;
      L->inb = realloc(L->inb, L->incap);
    }
    n = io_read(s, L->inb + L->inlen, 4096);
    if (n < 0) return -2;
    if (n == 0)
    {
      if (!L->inlen) return -1;
      L->inb[L->inlen] = 0;
      *out = L->inb;
      L->inpos = L->inlen;
      if (L->inlen && L->inb[L->inlen - 1] == '\r') L->inb[L->inlen - 1] = 0;
      return 1;
    }
    L->inlen += n;
  }
}

/* text -> value of type ty; 0 ok */
static int parse_val(const char *s, int ty, Val *v)
{
  char *e;
  v->sz = 0;
  switch (ty)
  {
  case T_INT:
    while (isspace((unsigned char)*s)) s++;
    v->i = (int)strtol(s, &e, 10);
    break;
  case T_REAL:
    while (isspace((unsigned char)*s)) s++;
    v->r = strtod(s, &e);
    break;
  case T_BOOL:
    while (isspace((unsigned char)*s)) s++;
    if (!strncasecmp(s, "true", 4)) { v->b = 1; e = (char *)s + 4; }
    else if (!strncasecmp(s, "false", 5)) { v->b = 0; e = (char *)s + 5; }
    else { v->b = (int)strtol(s, &e, 10) != 0; }
    break;
  default:
    v->s = str_intern(s);
    return 0;
  }
  if (e == s) return -1;
  while (isspace((unsigned char)*e)) e++;
  return *e ? -1 : 0;
}

static void store_text(Run *r, Node *a, const char *txt)
{
  Val v, *dst;
  int t = a->ty;
  if (parse_val(txt, t == T_TEXT ? T_STRING : t, &v))
    rfail(r, RT_IOERR, a, "readln: '%s' is not a valid value", txt);
  dst = lval(r, a);
  if (t == T_TEXT) ((Text *)dst->p)->s = v.s;
  else *dst = v;
}

static void do_readln(Run *r, Node *s)
{
  char *line;
  int rc = rd_line(r, &line);
  Node *a;
  if (rc == -2) rfail(r, RT_IOERR, s, "error reading the input stream: %s", io_lasterr() ? io_lasterr() : "");
  if (rc < 0 || !s->args) return;
  if (!s->args->next) { store_text(r, s->args, line); return; }
  {
    char *buf = strdup(line), *p = buf;
    for (a = s->args; a; a = a->next)
    {
      char *t;
      while (isspace((unsigned char)*p)) p++;
      if (!*p) break;
      t = p;
      while (*p && !isspace((unsigned char)*p)) p++;
      if (*p) *p++ = 0;
      store_text(r, a, t);
    }
    free(buf);
  }
}

static void do_init(Run *r, Node *s)
{
  Model *m = r->m;
  const char *file = str_intern(sval(eval(r, s->a), s->a->ty));
  int n = 0, i, rc, crc, to = s->op;
  Node *a;
  const char **labels;
  int *types, *nbread;
  void **addrs;
  Stream *st;
  for (a = s->args; a; a = a->next) n++;
  labels = calloc(n + 1, sizeof(char *));
  types = calloc(n + 1, sizeof(int));
  nbread = calloc(n + 1, sizeof(int));
  addrs = calloc(n + 1, sizeof(void *));
  for (a = s->args, i = 0; a; a = a->next, i++)
  {
    Sym *y = a->sym;
    labels[i] = a->a ? str_intern(sval(eval(r, a->a), a->a->ty)) : y->name;
    types[i] = y->code;
    if ((STR(y->code) == S_CONST || STR(y->code) == S_REF) && !IS_REC(y->ty)) addrs[i] = &y->v;
    else addrs[i] = y->v.p;
    if (is_obj(y->ty) && !y->v.p)
    {
      free(labels); free(types); free(nbread); free(addrs);
      rfail(r, RT_ERROR, s, "'%s' is used before its declaration", y->name);
    }
  }
  st = io_open(m, file, F_INIT | (to ? F_WRITE : 0));
  if (!st)
  {
    free(labels); free(types); free(nbread); free(addrs);
    rfail(r, RT_IOERR, s, "cannot open '%s' for initializations %s: %s", file, to ? "to" : "from",
          io_lasterr() ? io_lasterr() : "");
  }
  if (io_mode(st) & F_INIT)
    rc = to ? di_writeblock(m, st, n, labels, types, addrs) : di_readblock(m, st, n, labels, types, addrs, nbread);
  else
    rc = to ? io_initto(st, n, labels, types, addrs) : io_initfrom(st, n, labels, types, addrs, nbread);
  crc = io_close(st);
  free(labels); free(types); free(nbread); free(addrs);
  if (rc != 0) rfail(r, RT_IOERR, s, "initializations %s '%s' failed", to ? "to" : "from", file);
  if (crc != 0) rfail(r, RT_IOERR, s, "error closing '%s'", file);
}

/* before each statement: stop requests and the debugger */
static void hook(Run *r, Node *s)
{
  int li = s->lndx, stop, ans;
  if (r->m->stopreq) rstop(r);
  if (!r->cb) return;
  stop = r->L->brk[li] != 0;
  if (r->dmode == DM_STEP) stop = 1;
  else if (r->dmode == DM_NEXT && r->depth <= r->ddepth) stop = 1;
  else if (r->dmode == DM_RUNTO && li == r->dtarget) stop = 1;
  if (!stop) return;
  ans = r->cb(r->dbgctx, RT_BREAK, li);
  if (r->m->stopreq || ans == -3) rstop(r);
  if (ans == -1) r->dmode = DM_STEP;
  else if (ans == -2) { r->dmode = DM_NEXT; r->ddepth = r->depth; }
  else if (ans > 0) { r->dmode = DM_RUNTO; r->dtarget = ans; }
  else r->dmode = DM_CONT;
}

static void exec(Run *r, Node *s)
{
  for (; s; s = s->next)
  {
    if (s->lndx)
    {
      r->fr[r->depth].lndx = s->lndx;
      hook(r, s);
    }
    switch (s->k)
    {
    case K_DECL: decl_create(r, s); break;
    case K_ASSIGN: assign(r, s); break;
    case K_CTR:
    {
      int sense;
      LinCtr *c = mkctr(r, s->a, &sense);
      sv_setctr(r->m, c, sense);
      break;
    }
    case K_PCALL:
      if (s->proc) call(r, s->proc, s->args, s);
      else builtin(r, s);
      break;
    case K_FORALL: loop(r, s->args, s->a, NULL); break;
    case K_WITH:
    {
      void *prev = sv_setcur(r->m, need(r, s->sym->v.p, s));
      exec(r, s->a);
      sv_setcur(r->m, prev);
      break;
    }
    case K_IF:
      if (eval(r, s->a).b) exec(r, s->b);
      else exec(r, s->c);
      break;
    case K_WRITE: do_write(r, s); break;
    case K_READLN: do_readln(r, s); break;
    case K_INIT: do_init(r, s); break;
    case K_EXIT:
      r->result = eval(r, s->a).i;
      r->status = RT_OK;
      longjmp(r->jb, 1);
    }
  }
}

/* ------------------------------------------------------------------------ */
/* parameters, reset, run                                                    */
/* ------------------------------------------------------------------------ */
static void set_param(Run *r, const char *name, const char *val)
{
  Sym *s = lang_find(r->L, name);
  Val v;
  int code, k;
  if (s && s->kind == SY_PARAM)
  {
    if (parse_val(val, s->ty, &v)) rfail(r, RT_ERROR, NULL, "invalid value '%s' for parameter '%s'", val, name);
    s->v = v;
  }
  else if ((k = dso_param_find(name, &code)) >= 0 && k < NDSOPAR)
  {
    if (parse_val(val, TYP(code), &v)) rfail(r, RT_ERROR, NULL, "invalid value '%s' for parameter '%s'", val, name);
    r->m->dsopar[k] = v;
  }
}

static void set_params(Run *r, const char *pl)
{
  const char *p = pl;
  char *name = malloc(strlen(pl) + 1), *val = malloc(strlen(pl) + 1);
  while (*p)
  {
    const char *n0;
    int nn, vn = 0;
    while (isspace((unsigned char)*p) || *p == ',') p++;
    if (!*p) break;
    n0 = p;
    while (*p && *p != '=' && *p != ',') p++;
    nn = (int)(p - n0);
    while (nn > 0 && isspace((unsigned char)n0[nn - 1])) nn--;
    memcpy(name, n0, nn);
    name[nn] = 0;
    if (*p != '=' || !nn)
    {
      free(name); free(val);
      rfail(r, RT_ERROR, NULL, "invalid parameter list '%s'", pl);
    }
    p++;
    while (isspace((unsigned char)*p)) p++;
    if (*p == '\'')
    {
      p++;
      while (*p && *p != '\'') val[vn++] = *p++;
      if (*p) p++;
    }
    else if (*p == '"')
    {
      p++;
      while (*p && *p != '"')
      {
        if (*p == '\\' && p[1]) p++;
        val[vn++] = *p++;
      }
      if (*p) p++;
    }
    else
    {
      while (*p && *p != ',') val[vn++] = *p++;
      while (vn > 0 && isspace((unsigned char)val[vn - 1])) vn--;
    }
    val[vn] = 0;
    while (isspace((unsigned char)*p)) p++;
    set_param(r, name, val);
  }
  free(name);
  free(val);
}

static void eval_consts(Run *r)
{
  int i;
  for (i = 0; i < r->L->ngl; i++)
  {
    Sym *s = r->L->gl[i];
    if (s->kind == SY_CONST) s->v = cvt(r, eval(r, s->decl->b), s->decl->b->ty, s->ty);
  }
}

void run_resetvals(Model *m)
{
  Lang *L = m->lang;
  Run *r;
  Val one;
  int i;
  if (!L) return;
  sv_reset(m);
  for (i = 0; i < L->ngl; i++)
  {
    Sym *s = L->gl[i];
    if (s->kind == SY_VAR)
    {
      if (!is_obj(s->ty) || !obj_clear(m, s->ty, &s->v)) s->v = dflt(s->ty);
    }
    else if (s->kind == SY_PARAM)
    {
      Node *e = s->decl->b;
      if (e->k == K_LIT) s->v = e->v;
      else
      {
        one = e->a->v;
        if (s->ty == T_INT) one.i = -one.i; else one.r = -one.r;
        s->v = one;
      }
    }
  }
  r = calloc(1, sizeof(Run));
  r->m = m;
  r->L = L;
  r->fr[0].slots = calloc(L->mainslots + 1, sizeof(Val));
  if (setjmp(r->jb) == 0) eval_consts(r);
  free(r->fr[0].slots);
  free(r);
}

int run_model(Model *m, int *result, const char *parlist, DbgCb cb, void *dbgctx)
{
  Lang *L = m->lang;
  Run *r;
  int st, d;
  if (!L) return RT_ERROR;
  r = calloc(1, sizeof(Run));
  r->m = m;
  r->L = L;
  r->cb = cb;
  r->dbgctx = dbgctx;
  m->stopreq = 0;
  m->dbgctx = dbgctx;
  m->running = 1;
  run_resetvals(m);
  r->fr[0].slots = calloc(L->mainslots + 1, sizeof(Val));
  L->run = r;
  if (setjmp(r->jb) == 0)
  {
    if (parlist && *parlist) set_params(r, parlist);
    eval_consts(r);
    exec(r, L->prog);
    r->status = RT_OK;
  }
  L->run = NULL;
  sv_setcur(m, NULL);               /* also after an exit or error inside 'with' */
  for (d = 0; d <= r->depth; d++) free(r->fr[d].slots);
  st = r->status;
  if (result) *result = r->result;
  free(r);
  m->running = 0;
  m->dbgctx = NULL;
  m->stopreq = 0;
  return st;
}
