/*
 * Part of the engine stand-in of stubs/engine: this is NOT the modelling engine, only a plain
 * replacement written for this project (see core.h and stubs/engine/README.md).
 *
 * data.c: the run-time data of the stand-in.
 *   - interned strings, record types of a model
 *   - sets (general sets: indices 1..n in insertion order; ranges: index == integer value),
 *     arrays (cells sorted by their tuple of set indices; dense or dynamic), lists, records,
 *     texts; default values (val_new), deep copies (val_copy), printed forms (val_tostr)
 *   - the XPRM* entry points on these objects (sets, arrays, lists, records, type properties,
 *     XPRMdsotyptostr) and the XPRMni_* functions the helper forwards its XPRMnifct_* to
 *   - initializations: CbInit, a token-fed filler of one labelled entity (also driven by the
 *     exported XPRMcb_send*), and the text data format read and written through streams
 *     (di_readblock / di_writeblock).
 * Objects are never freed: the stand-in keeps its memory until the process ends.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <stdint.h>
#include <stdarg.h>
#include <limits.h>
#include <errno.h>
#include <math.h>
#include <pthread.h>
#include "core.h"

/* ======================================================================== */
/* small helpers                                                             */
/* ======================================================================== */
static void *xrealloc(void *p, size_t n)
{
  p = realloc(p, n ? n : 1);
  if (p == NULL)
  {
    fprintf(stderr, "engine stand-in: out of memory\n");
    abort();
  }
  return p;
}

static void *xcalloc(size_t n, size_t sz)
{
  void *p = calloc(n ? n : 1, sz ? sz : 1);
  if (p == NULL)
  {
    fprintf(stderr, "engine stand-in: out of memory\n");
    abort();
  }
  return p;
}

static Val val_zero(void)
{
  Val v;
  memset(&v, 0, sizeof v);
  return v;
}

/* a scalar of the base types 1..4 stored by value (CONST or REF structure) */
static int code_isbasic(int code)
{
  return (STR(code) == S_CONST || STR(code) == S_REF) && TYP(code) >= T_INT && TYP(code) <= T_BOOL;
}

/* growing string buffer */
typedef struct SB
{
  char *b;
  size_t n, cap;
} SB;

static void sb_putn(SB *sb, const char *s, size_t n)
{
  if (sb->n + n + 1 > sb->cap)
  {
    sb->cap = (sb->n + n + 1) * 2 + 64;
    sb->b = xrealloc(sb->b, sb->cap);
  }
  memcpy(sb->b + sb->n, s, n);
  sb->n += n;
  sb->b[sb->n] = '\0';
}

static void sb_puts(SB *sb, const char *s)
{
  sb_putn(sb, s, strlen(s));
}

static void sb_printf(SB *sb, const char *fmt, ...)
{
  char tmp[128];
  va_list ap;
  int n;
  va_start(ap, fmt);
  n = vsnprintf(tmp, sizeof tmp, fmt, ap);
  va_end(ap);
  if (n < 0)
    return;
  if ((size_t)n < sizeof tmp)
    sb_putn(sb, tmp, n);
  else
  {
    char *big = xcalloc(n + 1, 1);
    va_start(ap, fmt);
    vsnprintf(big, n + 1, fmt, ap);
    va_end(ap);
    sb_putn(sb, big, n);
    free(big);
  }
}

/* ======================================================================== */
/* strings and types                                                         */
/* ======================================================================== */
typedef struct StrEnt
{
  struct StrEnt *next;
  char s[];
} StrEnt;

#define STRTAB 4096
static StrEnt *str_tab[STRTAB];
static pthread_mutex_t str_mx = PTHREAD_MUTEX_INITIALIZER;

static const char *str_intern_n(const char *s, size_t n)
{
  unsigned h = 5381;
  size_t k;
  StrEnt *e;
  if (s == NULL)
    return NULL;
  for (k = 0; k < n; k++)
    h = h * 33 + (unsigned char)s[k];
  h %= STRTAB;
  pthread_mutex_lock(&str_mx);
  for (e = str_tab[h]; e != NULL; e = e->next)
    if (strncmp(e->s, s, n) == 0 && e->s[n] == '\0')
      break;
  if (e == NULL)
  {
    e = xcalloc(1, sizeof *e + n + 1);
    memcpy(e->s, s, n);
    e->s[n] = '\0';
    e->next = str_tab[h];
    str_tab[h] = e;
  }
  pthread_mutex_unlock(&str_mx);
  return e->s;
}

const char *str_intern(const char *s)
{
  return s == NULL ? NULL : str_intern_n(s, strlen(s));
}

TypeDef *type_get(Model *m, int num)
{
  int k;
  if (m == NULL || m->types == NULL)
    return NULL;
  for (k = 0; k < m->ntypes; k++)
    if (m->types[k].num == num)
      return &m->types[k];
  return NULL;
}

/* what kind of object a code stands for */
enum { K_SCALAR, K_SET, K_LIST, K_ARRAY, K_REC };

static int code_kind(Model *m, int code)
{
  switch (STR(code))
  {
  case S_SET: return K_SET;
  case S_LIST: return K_LIST;
  case S_ARRAY: return K_ARRAY;
  case S_REC: return K_REC;
  case S_CONST:
  case S_REF:
    if (TYP(code) >= T_USER0 && type_get(m, TYP(code)) != NULL)
      return K_REC;
    return K_SCALAR;
  }
  return K_SCALAR;
}

static const char *basic_names[] = { NULL, "integer", "real", "string", "boolean", "mpvar", "linctr" };

/* ======================================================================== */
/* sets                                                                      */
/* ======================================================================== */
#define SET_ISRANGE(s) (((s)->type & G_GEN) == 0)

Set *set_new(int type)
{
  Set *s = xcalloc(1, sizeof *s);
  type &= ~0x1F000;
  if (TYP(type) != T_INT)
    type |= G_GEN;              /* only integer sets can be ranges */
  s->type = type;
  s->first = 1;
  return s;
}

static int val_eq(int t, Val a, Val b)
{
  switch (t)
  {
  case T_INT: return a.i == b.i;
  case T_REAL: return a.r == b.r;
  case T_BOOL: return (a.b != 0) == (b.b != 0);
  case T_STRING: return strcmp(a.s ? a.s : "", b.s ? b.s : "") == 0;
  case T_TEXT:
    if (a.p != NULL && b.p != NULL)
      return strcmp(((Text *)a.p)->s ? ((Text *)a.p)->s : "", ((Text *)b.p)->s ? ((Text *)b.p)->s : "") == 0;
    return a.p == b.p;
  default: return a.p == b.p;
  }
}

int set_size(Set *s) { return s ? s->n : 0; }
int set_first(Set *s) { return (s && SET_ISRANGE(s)) ? s->first : 1; }
int set_last(Set *s) { return s == NULL ? 0 : SET_ISRANGE(s) ? s->first + s->n - 1 : s->n; }

/* 1 and *ndx if v is in s */
static int set_lookup(Set *s, Val v, int *ndx)
{
  int k;
  if (s == NULL)
    return 0;
  if (SET_ISRANGE(s))
  {
    if (s->n > 0 && v.i >= s->first && v.i <= set_last(s))
    {
      *ndx = v.i;
      return 1;
    }
    return 0;
  }
  for (k = 0; k < s->n; k++)
    if (val_eq(TYP(s->type), s->el[k], v))
    {
      *ndx = k + 1;
      return 1;
    }
  return 0;
}

int set_find(Set *s, Val v)
{
  int k;
  return set_lookup(s, v, &k) ? k : -1;
}

int set_add(Set *s, Val v)
{
  int k;
  if (s == NULL)
    return -1;
  if (SET_ISRANGE(s))
  {
    int x = v.i, last = set_last(s);
    if (s->n == 0)
    {
      s->first = x;
      s->n = 1;
    }
    else if (x < s->first)
    {
      s->n += s->first - x;
      s->first = x;
    }
    else if (x > last)
      s->n += x - last;
    return x;
  }
  if (set_lookup(s, v, &k))
    return k;
  if (TYP(s->type) == T_STRING)
    v.s = str_intern(v.s ? v.s : "");
  else if (TYP(s->type) == T_BOOL)
    v.b = v.b != 0;
  if (s->n >= s->cap)
  {
    s->cap = s->cap * 2 + 8;
    s->el = xrealloc(s->el, s->cap * sizeof(Val));
  }
  s->el[s->n++] = v;
  return s->n;
}

int set_get(Set *s, int ndx, Val *v)
{
  if (s == NULL)
    return 0;
  if (SET_ISRANGE(s))
  {
    if (s->n > 0 && ndx >= s->first && ndx <= set_last(s))
    {
      if (v)
      {
        *v = val_zero();
        v->i = ndx;
      }
      return 1;
    }
    return 0;
  }
  if (ndx < 1 || ndx > s->n)
    return 0;
  if (v)
    *v = s->el[ndx - 1];
  return 1;
}

void set_finalize(Set *s)
{
  if (s)
    s->type = (s->type & ~G_DYN) | F_FIN;
}

void set_clear(Set *s)
{
  if (s == NULL)
    return;
  s->n = 0;
  if (SET_ISRANGE(s))
    s->first = 1;
}

/* ======================================================================== */
/* arrays                                                                    */
/* ======================================================================== */
#define ARR_ISDYN(a) (((a)->type & (G_DYN | G_GEN)) != 0)

Array *arr_new(Model *m, int type, int elcode, int dim, Set **sets)
{
  Array *a = xcalloc(1, sizeof *a);
  (void)m;
  if (elcode == 0)
    elcode = TYP(type);
  a->elcode = elcode;
  a->type = S_ARRAY | (TYP(type) ? TYP(type) : TYP(elcode)) | GRP(type);
  a->dim = dim;
  a->sets = xcalloc(dim, sizeof(Set *));
  if (sets)
    memcpy(a->sets, sets, dim * sizeof(Set *));
  return a;
}

static int ndx_cmp(int dim, const int *a, const int *b)
{
  int d;
  for (d = 0; d < dim; d++)
    if (a[d] != b[d])
      return a[d] < b[d] ? -1 : 1;
  return 0;
}

/* position of the first cell >= ndx; *found if equal */
static int arr_search(Array *a, const int *ndx, int *found)
{
  int lo = 0, hi = a->n;
  while (lo < hi)
  {
    int mid = (lo + hi) / 2;
    if (ndx_cmp(a->dim, a->cells[mid].ndx, ndx) < 0)
      lo = mid + 1;
    else
      hi = mid;
  }
  *found = lo < a->n && ndx_cmp(a->dim, a->cells[lo].ndx, ndx) == 0;
  return lo;
}

static int arr_ndxvalid(Array *a, const int *ndx)
{
  int d;
  for (d = 0; d < a->dim; d++)
    if (!set_get(a->sets[d], ndx[d], NULL))
      return 0;
  return 1;
}

/* existing cell or NULL, never creates */
static Val *arr_find(Array *a, const int *ndx)
{
  int found, pos;
  if (a == NULL || (a->dim > 0 && ndx == NULL))
    return NULL;
  pos = arr_search(a, ndx, &found);
  return found ? &a->cells[pos].v : NULL;
}

static Val *arr_insert(Array *a, int pos, const int *ndx, Val v)
{
  if (a->n >= a->cap)
  {
    a->cap = a->cap * 2 + 8;
    a->cells = xrealloc(a->cells, a->cap * sizeof(Cell));
  }
  memmove(a->cells + pos + 1, a->cells + pos, (a->n - pos) * sizeof(Cell));
  a->cells[pos].ndx = xcalloc(a->dim, sizeof(int));
  if (a->dim > 0)
    memcpy(a->cells[pos].ndx, ndx, a->dim * sizeof(int));
  a->cells[pos].v = v;
  a->n++;
  return &a->cells[pos].v;
}

/* The Val* returned stays valid until the next cell is created in the same array. */
Val *arr_cell(Model *m, Array *a, const int *ndx, int create)
{
  int found, pos;
  if (a == NULL || (a->dim > 0 && ndx == NULL))
    return NULL;
  pos = arr_search(a, ndx, &found);
  if (found)
    return &a->cells[pos].v;
  if (!create && ARR_ISDYN(a))
    return NULL;
  if (!arr_ndxvalid(a, ndx))
    return NULL;
  return arr_insert(a, pos, ndx, val_new(m, a->elcode));
}

/* every tuple of the index sets in order (dense walk) */
static int dense_first(Array *a, int *ndx)
{
  int d;
  for (d = 0; d < a->dim; d++)
  {
    if (set_size(a->sets[d]) == 0)
      return 1;
    ndx[d] = set_first(a->sets[d]);
  }
  return 0;
}

static int dense_next(Array *a, int *ndx)
{
  int d, e;
  for (d = a->dim - 1; d >= 0; d--)
    if (ndx[d] < set_last(a->sets[d]))
    {
      ndx[d]++;
      for (e = d + 1; e < a->dim; e++)
        ndx[e] = set_first(a->sets[e]);
      return 0;
    }
  return 1;
}

int arr_first(Array *a, int *ndx, int trueonly)
{
  if (a == NULL)
    return 1;
  if (trueonly)
  {
    if (a->n == 0)
      return 1;
    if (a->dim > 0)
      memcpy(ndx, a->cells[0].ndx, a->dim * sizeof(int));
    return 0;
  }
  return dense_first(a, ndx);
}

int arr_next(Array *a, int *ndx, int trueonly)
{
  int found, pos;
  if (a == NULL || a->dim == 0)
    return 1;
  if (trueonly)
  {
    pos = arr_search(a, ndx, &found);
    if (found)
      pos++;
    if (pos >= a->n)
      return 1;
    memcpy(ndx, a->cells[pos].ndx, a->dim * sizeof(int));
    return 0;
  }
  return dense_next(a, ndx);
}

int arr_size(Array *a)
{
  return a ? a->n : 0;
}

/* ======================================================================== */
/* lists, records, texts                                                     */
/* ======================================================================== */
List *list_new(int type)
{
  List *l = xcalloc(1, sizeof *l);
  l->type = S_LIST | TYP(type) | GRP(type);
  return l;
}

void list_append(List *l, int code, Val v)
{
  if (l == NULL)
    return;
  if (code == 0)
    code = TYP(l->type);
  if (TYP(code) == T_STRING && code_isbasic(code))
    v.s = str_intern(v.s ? v.s : "");
  if (l->n >= l->cap)
  {
    l->cap = l->cap * 2 + 8;
    l->codes = xrealloc(l->codes, l->cap * sizeof(int));
    l->v = xrealloc(l->v, l->cap * sizeof(Val));
  }
  l->codes[l->n] = code;
  l->v[l->n] = v;
  l->n++;
}

void list_clear(List *l)
{
  if (l)
    l->n = 0;
}

Record *rec_new(Model *m, TypeDef *t)
{
  Record *r;
  int k;
  if (t == NULL)
    return NULL;
  r = xcalloc(1, sizeof *r);
  r->t = t;
  r->f = xcalloc(t->nfields, sizeof(Val));
  for (k = 0; k < t->nfields; k++)
    r->f[k] = val_new(m, t->fields[k].code);
  return r;
}

Text *text_new(const char *s)
{
  Text *t = xcalloc(1, sizeof *t);
  t->s = str_intern(s ? s : "");
  return t;
}

/* ======================================================================== */
/* values                                                                    */
/* ======================================================================== */
Val val_new(Model *m, int code)
{
  Val v = val_zero();
  switch (STR(code))
  {
  case S_SET:
    v.p = set_new(code);
    return v;
  case S_LIST:
    v.p = list_new(code);
    return v;
  case S_ARRAY:
  {
    /* an array of which only the code is known: 1 dimension over a new dynamic set */
    Set *s = set_new(T_STRING | G_GEN | G_DYN);
    v.p = arr_new(m, S_ARRAY | TYP(code) | G_DYN, TYP(code), 1, &s);
    return v;
  }
  case S_REC:
    v.p = rec_new(m, type_get(m, TYP(code)));
    return v;
  case S_MEM:
    v.p = xcalloc(1, sizeof(MemBlk));
    return v;
  }
  switch (TYP(code))
  {
  case T_INT: case T_BOOL: break;
  case T_REAL: v.r = 0.0; break;
  case T_STRING: v.s = str_intern(""); break;
  case T_MPVAR: v.p = sv_newvar(m); break;
  case T_LINCTR: v.p = le_new(); break;
  case T_TEXT: v.p = text_new(""); break;
  case T_PROB: v.p = sv_newprob(m); break;
  default:
    if (TYP(code) >= T_USER0)
      v.p = rec_new(m, type_get(m, TYP(code)));
    break;
  }
  return v;
}

Val val_copy(Model *m, int code, Val v)
{
  Val r = v;
  int k;
  if (v.p == NULL && !code_isbasic(code))
    return v;
  switch (code_kind(m, code))
  {
  case K_SET:
  {
    Set *s = v.p, *c = set_new(s->type);
    c->type = s->type;
    c->first = s->first;
    c->n = c->cap = s->n;
    if (s->n > 0 && !SET_ISRANGE(s))
    {
      c->el = xcalloc(s->n, sizeof(Val));
      memcpy(c->el, s->el, s->n * sizeof(Val));
    }
    r.p = c;
    break;
  }
  case K_LIST:
  {
    List *l = v.p, *c = list_new(l->type);
    c->type = l->type;
    for (k = 0; k < l->n; k++)
      list_append(c, l->codes[k], val_copy(m, l->codes[k], l->v[k]));
    r.p = c;
    break;
  }
  case K_ARRAY:
  {
    Array *a = v.p, *c = arr_new(m, a->type, a->elcode, a->dim, a->sets);
    c->type = a->type;
    for (k = 0; k < a->n; k++)
      arr_insert(c, c->n, a->cells[k].ndx, val_copy(m, a->elcode, a->cells[k].v));
    r.p = c;
    break;
  }
  case K_REC:
  {
    Record *a = v.p, *c = xcalloc(1, sizeof *c);
    c->t = a->t;
    c->f = xcalloc(a->t->nfields, sizeof(Val));
    for (k = 0; k < a->t->nfields; k++)
      c->f[k] = val_copy(m, a->t->fields[k].code, a->f[k]);
    r.p = c;
    break;
  }
  default:
    if (TYP(code) == T_TEXT && v.p != NULL)
      r.p = text_new(((Text *)v.p)->s);
    break;
  }
  return r;
}

/* a printf format with exactly one floating point conversion */
static int realfmt_ok(const char *f)
{
  int n = 0;
  for (; *f; f++)
  {
    if (*f != '%')
      continue;
    f++;
    if (*f == '%')
      continue;
    while (*f && strchr("-+ #0", *f))
      f++;
    while (*f >= '0' && *f <= '9')
      f++;
    if (*f == '.')
    {
      f++;
      while (*f >= '0' && *f <= '9')
        f++;
    }
    if (*f == '\0' || !strchr("eEfFgGaA", *f))
      return 0;
    n++;
  }
  return n == 1;
}

/* the format of reals: realfmt of m; in the data format the default "%g" is replaced by a
   lossless "%.15g" so that what is written reads back unchanged */
static const char *real_fmt(Model *m, int data)
{
  const char *f = m ? m->dsopar[DSOPAR_REALFMT].s : NULL;
  if (f != NULL && !realfmt_ok(f))
    f = NULL;
  if (data && (f == NULL || strcmp(f, "%g") == 0))
    return "%.15g";
  return f ? f : "%g";
}

static double var_value(Val v, int typ)
{
  if (v.p == NULL)
    return 0.0;
  if (typ == T_MPVAR)
    return ((MPVar *)v.p)->sol;
  else
  {
    LinCtr *c = v.p;
    double s = c->cst;
    int k;
    if (c->num >= 0)
      return c->act + c->cst;
    for (k = 0; k < c->n; k++)
      s += c->c[k] * c->v[k]->sol;
    return s;
  }
}

/* label or string in the data format: bare if it is a plain word, else quoted */
static void sb_quote(SB *sb, const char *s, int allowbare)
{
  const char *p;
  int bare = allowbare && *s != '\0', plain = 1;
  for (p = s; *p; p++)
  {
    unsigned char c = *p;
    if (!(c == '_' || c == '.' || (c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || c >= 0x80))
      bare = 0;
    if (c == '\'' || c == '\n' || c == '\r')
      plain = 0;
  }
  if (bare)
    sb_puts(sb, s);
  else if (plain)
  {
    sb_putn(sb, "'", 1);
    sb_puts(sb, s);
    sb_putn(sb, "'", 1);
  }
  else
  {
    sb_putn(sb, "\"", 1);
    for (p = s; *p; p++)
      switch (*p)
      {
      case '"': sb_puts(sb, "\\\""); break;
      case '\\': sb_puts(sb, "\\\\"); break;
      case '\n': sb_puts(sb, "\\n"); break;
      case '\r': sb_puts(sb, "\\r"); break;
      case '\t': sb_puts(sb, "\\t"); break;
      default: sb_putn(sb, p, 1);
      }
    sb_putn(sb, "\"", 1);
  }
}

/* a value as text: data = 0 as writeln prints it, data = 1 in the text data format */
static void sb_val(SB *sb, Model *m, int code, Val v, int data)
{
  int k, first = 1;
  const char *sep = data ? " " : ",";
  switch (code_kind(m, code))
  {
  case K_SET:
  {
    Set *s = v.p;
    Val e;
    if (s == NULL || s->n == 0)
    {
      sb_puts(sb, data ? "[]" : "{}");
      return;
    }
    if (!data && SET_ISRANGE(s))
    {
      sb_printf(sb, "%d..%d", set_first(s), set_last(s));
      return;
    }
    sb_puts(sb, data ? "[" : "{");
    for (k = set_first(s); k <= set_last(s); k++)
    {
      set_get(s, k, &e);
      if (k > set_first(s))
        sb_puts(sb, sep);
      sb_val(sb, m, TYP(s->type), e, data);
    }
    sb_puts(sb, data ? "]" : "}");
    return;
  }
  case K_LIST:
  {
    List *l = v.p;
    sb_puts(sb, "[");
    for (k = 0; l != NULL && k < l->n; k++)
    {
      if (k > 0)
        sb_puts(sb, sep);
      sb_val(sb, m, l->codes[k], l->v[k], data);
    }
    sb_puts(sb, "]");
    return;
  }
  case K_ARRAY:
  {
    Array *a = v.p;
    int *ndx, d;
    sb_puts(sb, "[");
    if (a == NULL)
    {
      sb_puts(sb, "]");
      return;
    }
    ndx = xcalloc(a->dim, sizeof(int));
    /* data, and any dynamic array: the cells that exist */
    if (arr_first(a, ndx, data || ARR_ISDYN(a)) == 0)
      do
      {
        Val *c = arr_find(a, ndx), dv;
        if (!first)
          sb_puts(sb, sep);
        first = 0;
        if (data)
        {
          sb_puts(sb, "(");
          for (d = 0; d < a->dim; d++)
          {
            Val e;
            set_get(a->sets[d], ndx[d], &e);
            if (d > 0)
              sb_puts(sb, " ");
            sb_val(sb, m, TYP(a->sets[d]->type), e, 1);
          }
          sb_puts(sb, ") ");
        }
        if (c == NULL)
        {
          /* absent cell of a dense array: its default, without creating it */
          dv = val_zero();
          sb_val(sb, m, a->elcode, dv, data);
        }
        else
          sb_val(sb, m, a->elcode, *c, data);
      } while (arr_next(a, ndx, data || ARR_ISDYN(a)) == 0);
    free(ndx);
    sb_puts(sb, "]");
    return;
  }
  case K_REC:
  {
    Record *r = v.p;
    sb_puts(sb, "[");
    for (k = 0; r != NULL && k < r->t->nfields; k++)
    {
      if (k > 0)
        sb_puts(sb, " ");
      sb_val(sb, m, r->t->fields[k].code, r->f[k], data);
    }
    sb_puts(sb, "]");
    return;
  }
  }
  switch (TYP(code))
  {
  case T_INT: sb_printf(sb, "%d", v.i); break;
  case T_REAL: sb_printf(sb, real_fmt(m, data), v.r); break;
  case T_BOOL: sb_puts(sb, v.b ? "true" : "false"); break;
  case T_STRING:
    if (data)
      sb_quote(sb, v.s ? v.s : "", 0);
    else
      sb_puts(sb, v.s ? v.s : "");
    break;
  case T_TEXT:
  {
    const char *s = (v.p && ((Text *)v.p)->s) ? ((Text *)v.p)->s : "";
    if (data)
      sb_quote(sb, s, 0);
    else
      sb_puts(sb, s);
    break;
  }
  case T_MPVAR: case T_LINCTR:
    sb_printf(sb, real_fmt(m, data), var_value(v, TYP(code)));
    break;
  default:
    sb_puts(sb, data ? "*" : "?");
  }
}

char *val_tostr(Model *m, int code, Val v, char *buf, int size)
{
  SB sb = { NULL, 0, 0 };
  if (buf == NULL || size <= 0)
    return buf;
  sb_val(&sb, m, code, v, 0);
  if (sb.b == NULL)
    buf[0] = '\0';
  else
  {
    size_t n = sb.n < (size_t)size - 1 ? sb.n : (size_t)size - 1;
    memcpy(buf, sb.b, n);
    buf[n] = '\0';
  }
  free(sb.b);
  return buf;
}

/* ======================================================================== */
/* entry points: sets                                                        */
/* ======================================================================== */
XPRM_EXPORT int XPRMgetsetsize(Set *s) { return set_size(s); }
XPRM_EXPORT int XPRMgetsettype(Set *s) { return s ? (s->type & ~0x1F000) : 0; }
XPRM_EXPORT int XPRMgetfirstsetndx(Set *s) { return set_first(s); }
XPRM_EXPORT int XPRMgetlastsetndx(Set *s) { return set_last(s); }

XPRM_EXPORT void *XPRMgetelsetval(Set *s, int ndx, Val *v)
{
  Val tmp;
  if (!set_get(s, ndx, &tmp))
    return NULL;
  if (v)
    *v = tmp;
  return s;
}

XPRM_EXPORT int XPRMgetelsetndx(Model *m, Set *s, Val *v)
{
  (void)m;
  if (s == NULL || v == NULL)
    return -1;
  return set_find(s, *v);
}

/* ======================================================================== */
/* entry points: arrays                                                      */
/* ======================================================================== */
XPRM_EXPORT int XPRMgetarrval(Array *a, int *ndx, Val *v)
{
  Val *c;
  if (v == NULL)
    return 1;
  *v = val_zero();
  if (a == NULL || (a->dim > 0 && ndx == NULL))
    return 1;
  c = arr_find(a, ndx);
  if (c != NULL)
  {
    *v = *c;
    return 0;
  }
  if (!arr_ndxvalid(a, ndx))
    return 1;
  if (code_isbasic(a->elcode))
  {
    /* absent cell: the default value, without creating the cell */
    if (TYP(a->elcode) == T_STRING)
      v->s = str_intern("");
    return 0;
  }
  return 1;                     /* absent object cell: no model here to create it */
}

XPRM_EXPORT void XPRMgetarrsets(Array *a, Set **sets)
{
  if (a && sets && a->dim > 0)
    memcpy(sets, a->sets, a->dim * sizeof(Set *));
}

XPRM_EXPORT int XPRMgetarrdim(Array *a) { return a ? a->dim : 0; }

XPRM_EXPORT int XPRMgetarrtype(Array *a)
{
  return a ? (S_ARRAY | TYP(a->elcode) | GRP(a->type)) : 0;
}

XPRM_EXPORT int XPRMgetarrsize(Array *a) { return arr_size(a); }
XPRM_EXPORT int XPRMgetfirstarrentry(Array *a, int *ndx) { return ndx ? arr_first(a, ndx, 0) : 1; }
XPRM_EXPORT int XPRMgetfirstarrtruentry(Array *a, int *ndx) { return ndx ? arr_first(a, ndx, 1) : 1; }
XPRM_EXPORT int XPRMgetnextarrentry(Array *a, int *ndx) { return ndx ? arr_next(a, ndx, 0) : 1; }
XPRM_EXPORT int XPRMgetnextarrtruentry(Array *a, int *ndx) { return ndx ? arr_next(a, ndx, 1) : 1; }

XPRM_EXPORT int XPRMgetlastarrentry(Array *a, int *ndx)
{
  int d;
  if (a == NULL || (a->dim > 0 && ndx == NULL))
    return 1;
  for (d = 0; d < a->dim; d++)
  {
    if (set_size(a->sets[d]) == 0)
      return 1;
    ndx[d] = set_last(a->sets[d]);
  }
  return 0;
}

/* 0: the tuple is made of indices of the index sets; 1: it is not */
XPRM_EXPORT int XPRMchkarrind(Array *a, int *ndx)
{
  if (a == NULL || (a->dim > 0 && ndx == NULL))
    return 1;
  return arr_ndxvalid(a, ndx) ? 0 : 1;
}

XPRM_EXPORT int XPRMcmpindices(int nbdim, int *a, int *b)
{
  if (a == NULL || b == NULL)
    return a == b ? 0 : (a == NULL ? -1 : 1);
  return ndx_cmp(nbdim, a, b);
}

/* ======================================================================== */
/* entry points: lists, records, types                                       */
/* ======================================================================== */
XPRM_EXPORT int XPRMgetlistsize(List *l) { return l ? l->n : 0; }
XPRM_EXPORT int XPRMgetlisttype(List *l) { return l ? l->type : S_LIST; }

/* iterator: the cursor is the position of the element + 1 */
XPRM_EXPORT void *XPRMgetnextlistelt(List *l, void *prev, int *type, Val *v)
{
  intptr_t k = (intptr_t)prev;
  if (l == NULL || k < 0 || k >= l->n)
    return NULL;
  if (type)
    *type = l->codes[k];
  if (v)
    *v = l->v[k];
  return (void *)(k + 1);
}

/* iterator over the fields of record type TYP(code); member number = field position */
XPRM_EXPORT void *XPRMgetnextfield(Model *m, void *prev, int code, const char **name, int *type, int *number)
{
  TypeDef *t = type_get(m, TYP(code));
  intptr_t k = (intptr_t)prev;
  if (t == NULL || k < 0 || k >= t->nfields)
    return NULL;
  if (name)
    *name = t->fields[k].name;
  if (type)
    *type = t->fields[k].code;
  if (number)
    *number = (int)k;
  return (void *)(k + 1);
}

XPRM_EXPORT void XPRMgetfieldval(Model *m, int code, Record *r, int num, Val *v)
{
  (void)m;
  (void)code;
  if (v == NULL)
    return;
  if (r == NULL || num < 0 || num >= r->t->nfields)
    *v = val_zero();
  else
    *v = r->f[num];
}

XPRM_EXPORT int XPRMgettypeprop(Model *m, int code, int what, Val *res)
{
  int t = TYP(code);
  TypeDef *td;
  if (res == NULL)
    return 1;
  *res = val_zero();
  if (t >= T_INT && t <= T_LINCTR)
  {
    switch (what)
    {
    case 0: res->s = basic_names[t]; return 0;
    case 1: return 0;
    case 2: res->i = t; return 0;
    }
    return 1;
  }
  if (t == T_TEXT)
  {
    switch (what)
    {
    case 0: res->s = "text"; return 0;
    case 1: res->i = 0xDF; return 0;
    }
    return 1;                   /* no expansion: text values are external to the C# side */
  }
  if (t == T_PROB || t == T_PBXPRS)
  {
    /* the problem type expands to S_PROB; its mmxprs component is a native type */
    switch (what)
    {
    case 0: res->s = t == T_PROB ? "mpproblem" : "mpproblem.mmxprs"; return 0;
    case 1: res->i = t == T_PROB ? 0x263 : 0x200; return 0;
    case 2: if (t == T_PROB) { res->i = S_PROB | T_PROB; return 0; } break;
    }
    return 1;                   /* mpproblem.mmxprs has no expansion: a native type */
  }
  td = type_get(m, t);
  if (td == NULL)
    return 1;
  switch (what)
  {
  case 0: res->s = td->name; return 0;
  case 1: return 0;
  case 2: res->i = S_REC; return 0;
  }
  return 1;
}

XPRM_EXPORT int XPRMfindtypecode(Model *m, const char *name)
{
  int k;
  if (name == NULL)
    return -1;
  for (k = T_INT; k <= T_LINCTR; k++)
    if (strcmp(name, basic_names[k]) == 0)
      return k;
  if (strcmp(name, "text") == 0)
    return T_TEXT;
  if (strcmp(name, "mpproblem") == 0)
    return T_PROB;
  if (strcmp(name, "mpproblem.mmxprs") == 0)
    return T_PBXPRS;
  if (m != NULL && m->types != NULL)
    for (k = 0; k < m->ntypes; k++)
      if (m->types[k].name && strcmp(m->types[k].name, name) == 0)
        return m->types[k].num;
  return -1;
}

/* text of an external value (only 'text' exists): length in bytes; with a buffer of size
   bytes, at most size - 1 bytes copied and NUL-terminated */
XPRM_EXPORT int XPRMdsotyptostr(Model *m, int t, void *ref, char *buf, int size)
{
  const char *s;
  int len, n;
  (void)m;
  if (TYP(t) != T_TEXT)
    return 0;
  s = (ref && ((Text *)ref)->s) ? ((Text *)ref)->s : "";
  len = (int)strlen(s);
  if (buf != NULL && size > 0)
  {
    n = len < size ? len : size - 1;
    memcpy(buf, s, n);
    buf[n] = '\0';
  }
  return len;
}

/* ======================================================================== */
/* XPRMni_*: what the helper's XPRMnifct_* forward to                        */
/* ======================================================================== */
XPRM_EXPORT int XPRMni_getparam(void *ctx, int parnum, Val *val)
{
  (void)ctx;
  if (val)
    *val = val_zero();
  return parnum == 7 ? 0 : 1;   /* 7: automatic finalisation of sets: off */
}

XPRM_EXPORT int XPRMni_getsetsize(void *set) { return XPRMgetsetsize(set); }
XPRM_EXPORT int XPRMni_getsettype(void *set) { return XPRMgetsettype(set); }
XPRM_EXPORT int XPRMni_getfirstsetndx(void *set) { return XPRMgetfirstsetndx(set); }
XPRM_EXPORT int XPRMni_getlastsetndx(void *set) { return XPRMgetlastsetndx(set); }

XPRM_EXPORT int XPRMni_addelset(void *ctx, void *set, Val *v, int *ndx)
{
  int k;
  (void)ctx;
  if (set == NULL || v == NULL)
    return 1;
  /* a set that is not dynamic takes no new element */
  if (!(((Set *)set)->type & G_DYN) && !set_lookup(set, *v, &k))
    return 1;
  k = set_add(set, *v);
  if (ndx)
    *ndx = k;
  return 0;
}

XPRM_EXPORT int XPRMni_getarrval(void *arr, int *ndx, Val *v) { return XPRMgetarrval(arr, ndx, v); }
XPRM_EXPORT void XPRMni_getarrsets(void *arr, void **sets) { XPRMgetarrsets(arr, (Set **)sets); }
XPRM_EXPORT int XPRMni_getarrdim(void *arr) { return XPRMgetarrdim(arr); }
XPRM_EXPORT int XPRMni_getarrtype(void *arr)
{
  Array *a = arr;
  return a ? (S_ARRAY | TYP(a->elcode)) : 0;
}
XPRM_EXPORT int XPRMni_getarrsize(void *arr) { return arr_size(arr); }
XPRM_EXPORT int XPRMni_getfirstarrentry(void *arr, int *ndx) { return XPRMgetfirstarrentry(arr, ndx); }
XPRM_EXPORT int XPRMni_getfirstarrtruentry(void *arr, int *ndx) { return XPRMgetfirstarrtruentry(arr, ndx); }
XPRM_EXPORT int XPRMni_getnextarrentry(void *arr, int *ndx) { return XPRMgetnextarrentry(arr, ndx); }
XPRM_EXPORT int XPRMni_getnextarrtruentry(void *arr, int *ndx) { return XPRMgetnextarrtruentry(arr, ndx); }
XPRM_EXPORT int XPRMni_cmpindices(int nbdim, int *a, int *b) { return XPRMcmpindices(nbdim, a, b); }

/* scalar elements: stored, rc 0; other elements: a handle given is stored (rc 0), none given
   (zeroed union) -> rc 2 with the cell's object in *v, to be filled in place */
XPRM_EXPORT int XPRMni_setarrval(void *ctx, void *arr, int *ndx, Val *v)
{
  Array *a = arr;
  Val *c;
  if (a == NULL || v == NULL)
    return 1;
  c = arr_cell(ctx, a, ndx, 1);
  if (c == NULL)
    return 1;
  if (code_isbasic(a->elcode))
  {
    *c = *v;
    if (TYP(a->elcode) == T_STRING)
      c->s = str_intern(c->s ? c->s : "");
    return 0;
  }
  if (v->p != NULL)
  {
    *c = *v;
    return 0;
  }
  if (c->p == NULL)
    *c = val_new(ctx, a->elcode);
  *v = *c;
  return 2;
}

XPRM_EXPORT int XPRMni_gettypeprop(void *ctx, int code, int what, Val *res)
{
  return XPRMgettypeprop(ctx, code, what, res);
}

XPRM_EXPORT const char *XPRMni_regstring(void *ctx, const char *s)
{
  (void)ctx;
  return str_intern(s);
}

XPRM_EXPORT void *XPRMni_getelsetval(void *ctx, void *set, int ndx, Val *v)
{
  (void)ctx;
  return XPRMgetelsetval(set, ndx, v);
}

/* a new object of an unexpanded type code: record type, S_SET|elem, S_LIST|elem, S_ARRAY... */
XPRM_EXPORT void *XPRMni_newref(void *ctx, int code, void *arg)
{
  (void)arg;
  if (code_isbasic(code))
    return NULL;
  return val_new(ctx, code).p;
}

XPRM_EXPORT void XPRMni_delref(void *ctx, int code, void *ref)
{
  (void)ctx;
  (void)code;
  (void)ref;                    /* nothing is ever freed */
}

XPRM_EXPORT int XPRMni_getlistsize(void *list) { return XPRMgetlistsize(list); }

XPRM_EXPORT void *XPRMni_getnextlistelt(void *list, void *prev, int *type, Val *v)
{
  return XPRMgetnextlistelt(list, prev, type, v);
}

XPRM_EXPORT int XPRMni_addellist(void *ctx, void *list, int code, Val *v)
{
  (void)ctx;
  if (list == NULL || v == NULL)
    return 1;
  list_append(list, code, *v);
  return 0;
}

XPRM_EXPORT void *XPRMni_getnextfield(void *ctx, void *prev, int code, const char **name, int *type, int *number)
{
  return XPRMgetnextfield(ctx, prev, code, name, type, number);
}

XPRM_EXPORT void XPRMni_getfieldval(void *ctx, int code, void *rec, int num, Val *v)
{
  XPRMgetfieldval(ctx, code, rec, num, v);
}

XPRM_EXPORT int XPRMni_setfieldval(void *ctx, int code, void *rec, int num, Val *v)
{
  Record *r = rec;
  (void)ctx;
  (void)code;
  if (r == NULL || v == NULL || num < 0 || num >= r->t->nfields)
    return 1;
  r->f[num] = *v;
  if (code_isbasic(r->t->fields[num].code) && TYP(r->t->fields[num].code) == T_STRING)
    r->f[num].s = str_intern(v->s ? v->s : "");
  return 0;
}

XPRM_EXPORT void XPRMni_fnlset(void *ctx, void *set)
{
  (void)ctx;
  set_finalize(set);
}

XPRM_EXPORT int XPRMni_beginarrinit(void *ctx, void *arr)
{
  (void)ctx;
  (void)arr;
  return 0;
}

XPRM_EXPORT int XPRMni_endarrinit(void *ctx, void *arr, int status)
{
  (void)ctx;
  (void)arr;
  (void)status;
  return 0;
}

/* ======================================================================== */
/* CbInit: token-fed filler of one labelled entity                           */
/* ======================================================================== */
enum { TK_VAL, TK_SKIP, TK_OPEN, TK_CLOSE, TK_OIDX, TK_CIDX };

typedef struct Tok
{
  int kind;
  int t;                        /* TK_VAL: T_INT, T_REAL or T_STRING */
  Val v;
} Tok;

typedef struct Frame
{
  int kind;                     /* K_* */
  int code;
  void *obj;                    /* Val* for K_SCALAR, else the object */
  int opened, done;
  int field;                    /* records: next field */
  int mode;                     /* arrays: 0 undecided, 1 with indices, 2 dense order */
  int inidx, nidx, haveidx, started;
  int *ndx;
} Frame;

#define CB_MAXDEPTH 32

struct CbInit
{
  Model *m;
  int err;
  int depth;
  int ended;                    /* the root entity was closed */
  const char *label;            /* for messages (di_readblock) */
  int line;
  Frame fr[CB_MAXDEPTH];
};

static int cb_error(CbInit *cb, const char *fmt, ...)
{
  char msg[512];
  va_list ap;
  va_start(ap, fmt);
  vsnprintf(msg, sizeof msg, fmt, ap);
  va_end(ap);
  if (!cb->err)
  {
    if (cb->label && cb->line > 0)
      err_printf(cb->m, "Error in initializations: '%s' (line %d): %s.\n", cb->label, cb->line, msg);
    else if (cb->label)
      err_printf(cb->m, "Error in initializations: '%s': %s.\n", cb->label, msg);
    else
      err_printf(cb->m, "Error in initializations: %s.\n", msg);
  }
  cb->err = 1;
  return -1;
}

static const char *tok_text(const Tok *t, char *buf, int size)
{
  if (t->t == T_STRING)
    return t->v.s ? t->v.s : "";
  if (t->t == T_INT)
    snprintf(buf, size, "%d", t->v.i);
  else
    snprintf(buf, size, "%.15g", t->v.r);
  return buf;
}

/* converts a token value to a value of the scalar code 'code'; *out keeps an existing text
   object (filled in place); 0 ok, -1 not convertible */
static int tok_conv(const Tok *t, int code, Val *out)
{
  Val v = val_zero();
  char buf[64], *e;
  const char *s;
  switch (TYP(code))
  {
  case T_INT:
    if (t->t == T_INT)
      v.i = t->v.i;
    else if (t->t == T_REAL)
    {
      if (t->v.r != floor(t->v.r) || t->v.r < INT_MIN || t->v.r > INT_MAX)
        return -1;
      v.i = (int)t->v.r;
    }
    else
    {
      long l;
      s = t->v.s ? t->v.s : "";
      errno = 0;
      l = strtol(s, &e, 10);
      if (*s == '\0' || *e != '\0' || errno != 0 || l < INT_MIN || l > INT_MAX)
        return -1;
      v.i = (int)l;
    }
    break;
  case T_REAL:
    if (t->t == T_INT)
      v.r = t->v.i;
    else if (t->t == T_REAL)
      v.r = t->v.r;
    else
    {
      s = t->v.s ? t->v.s : "";
      v.r = strtod(s, &e);
      if (*s == '\0' || *e != '\0')
        return -1;
    }
    break;
  case T_STRING:
    v.s = str_intern(tok_text(t, buf, sizeof buf));
    break;
  case T_BOOL:
    if (t->t == T_INT)
      v.b = t->v.i != 0;
    else if (t->t == T_REAL)
      v.b = t->v.r != 0.0;
    else
    {
      s = t->v.s ? t->v.s : "";
      if (strcasecmp(s, "true") == 0 || strcmp(s, "1") == 0)
        v.b = 1;
      else if (strcasecmp(s, "false") == 0 || strcmp(s, "0") == 0)
        v.b = 0;
      else
        return -1;
    }
    break;
  case T_TEXT:
    s = str_intern(tok_text(t, buf, sizeof buf));
    if (out->p != NULL)
    {
      ((Text *)out->p)->s = s;
      return 0;
    }
    v.p = text_new(s);
    break;
  default:
    return -1;
  }
  *out = v;
  return 0;
}

static const char *code_name(Model *m, int code)
{
  TypeDef *td;
  if (TYP(code) >= T_INT && TYP(code) <= T_LINCTR)
    return basic_names[TYP(code)];
  if (TYP(code) == T_TEXT)
    return "text";
  td = type_get(m, TYP(code));
  return td && td->name ? td->name : "?";
}

static int cb_conv(CbInit *cb, const Tok *t, int code, Val *out)
{
  char buf[64];
  if (tok_conv(t, code, out) == 0)
    return 0;
  return cb_error(cb, "cannot convert '%s' to %s", tok_text(t, buf, sizeof buf), code_name(cb->m, code));
}

static int cb_push(CbInit *cb, int code, void *obj)
{
  Frame *f;
  int kind = code_kind(cb->m, code);
  if (cb->depth >= CB_MAXDEPTH)
    return cb_error(cb, "data nested too deeply");
  if (kind != K_SCALAR && obj == NULL)
    return cb_error(cb, "object not created");
  f = &cb->fr[cb->depth++];
  memset(f, 0, sizeof *f);
  f->kind = kind;
  f->code = code;
  f->obj = obj;
  if (kind == K_ARRAY)
    f->ndx = xcalloc(((Array *)obj)->dim, sizeof(int));
  return 0;
}

/* a frame starts being filled ('[' seen, or implicitly for a value given to a set or list) */
static void cb_open(Frame *f)
{
  f->opened = 1;
  if (f->kind == K_LIST)
    list_clear(f->obj);
}

static void cb_pop(CbInit *cb)
{
  Frame *f = &cb->fr[--cb->depth];
  free(f->ndx);
  f->ndx = NULL;
  if (cb->depth == 0)
    cb->ended = 1;
}

/* the tuple the next value of an array goes to: the one given by (...) or the next one in
   dense order; 0 ok */
static int cb_arrtuple(CbInit *cb, Frame *f)
{
  Array *a = f->obj;
  if (f->haveidx)
  {
    f->haveidx = 0;
    return 0;
  }
  if (f->mode == 1)
    return cb_error(cb, "index tuple '(...)' expected");
  if (ARR_ISDYN(a))
    return cb_error(cb, "values of a dynamic array need their indices '(...)'");
  f->mode = 2;
  if (!f->started)
  {
    f->started = 1;
    if (dense_first(a, f->ndx) != 0)
      return cb_error(cb, "too many values for the array");
  }
  else if (dense_next(a, f->ndx) != 0)
    return cb_error(cb, "too many values for the array");
  return 0;
}

static int cb_feed(CbInit *cb, const Tok *t)
{
  Frame *f;
  if (cb == NULL)
    return -1;
  if (cb->err)
    return -1;
  if (cb->depth == 0)
    return cb_error(cb, "unexpected data after the end of the value");
  f = &cb->fr[cb->depth - 1];

  if (f->kind == K_SCALAR)
  {
    if (t->kind == TK_SKIP && !f->done)
    {
      f->done = 1;
      return 0;
    }
    if (t->kind != TK_VAL || f->done)
      return cb_error(cb, "a single value expected");
    f->done = 1;
    return cb_conv(cb, t, f->code, (Val *)f->obj);
  }

  if (!f->opened)
  {
    if (t->kind == TK_OPEN)
    {
      cb_open(f);
      return 0;
    }
    if ((t->kind == TK_VAL || t->kind == TK_SKIP) && (f->kind == K_SET || f->kind == K_LIST))
      cb_open(f);
    else
      return cb_error(cb, "'[' expected");
  }

  switch (f->kind)
  {
  case K_SET:
  {
    Set *s = f->obj;
    Val v = val_zero();
    switch (t->kind)
    {
    case TK_VAL:
      if (cb_conv(cb, t, TYP(s->type), &v))
        return -1;
      set_add(s, v);
      return 0;
    case TK_SKIP: return 0;
    case TK_CLOSE: cb_pop(cb); return 0;
    }
    return cb_error(cb, "set element expected");
  }
  case K_LIST:
  {
    List *l = f->obj;
    int ec = TYP(l->type);
    Val v = val_zero();
    switch (t->kind)
    {
    case TK_VAL:
      if (ec == 0)
        ec = t->t;
      if (code_kind(cb->m, ec) != K_SCALAR)
        return cb_error(cb, "'[' expected for a list element");
      if (cb_conv(cb, t, ec, &v))
        return -1;
      list_append(l, ec, v);
      return 0;
    case TK_SKIP: return 0;
    case TK_OPEN:
      if (ec == 0 || code_kind(cb->m, ec) == K_SCALAR)
        return cb_error(cb, "unexpected '['");
      v = val_new(cb->m, ec);
      list_append(l, ec, v);
      if (cb_push(cb, ec, v.p))
        return -1;
      cb_open(&cb->fr[cb->depth - 1]);
      return 0;
    case TK_CLOSE: cb_pop(cb); return 0;
    }
    return cb_error(cb, "list element expected");
  }
  case K_REC:
  {
    Record *r = f->obj;
    int fc;
    if (t->kind == TK_CLOSE)
    {
      cb_pop(cb);
      return 0;
    }
    if (t->kind != TK_VAL && t->kind != TK_SKIP && t->kind != TK_OPEN)
      return cb_error(cb, "record field expected");
    if (f->field >= r->t->nfields)
      return cb_error(cb, "too many values for record '%s'", r->t->name ? r->t->name : "");
    fc = r->t->fields[f->field].code;
    if (t->kind == TK_SKIP)
    {
      f->field++;
      return 0;
    }
    if (t->kind == TK_VAL)
    {
      if (code_kind(cb->m, fc) != K_SCALAR)
        return cb_error(cb, "'[' expected for field '%s'", r->t->fields[f->field].name);
      if (cb_conv(cb, t, fc, &r->f[f->field]))
        return -1;
      f->field++;
      return 0;
    }
    if (code_kind(cb->m, fc) == K_SCALAR)
      return cb_error(cb, "unexpected '[' for field '%s'", r->t->fields[f->field].name);
    if (r->f[f->field].p == NULL)
      r->f[f->field] = val_new(cb->m, fc);
    f->field++;
    if (cb_push(cb, fc, r->f[f->field - 1].p))
      return -1;
    cb_open(&cb->fr[cb->depth - 1]);
    return 0;
  }
  case K_ARRAY:
  {
    Array *a = f->obj;
    Val *c, v = val_zero();
    char buf[64];
    int k;
    if (f->inidx)
    {
      Set *s;
      if (t->kind == TK_CIDX)
      {
        if (f->nidx != a->dim)
          return cb_error(cb, "%d indices given for an array of %d dimensions", f->nidx, a->dim);
        f->inidx = 0;
        f->haveidx = 1;
        return 0;
      }
      if (t->kind != TK_VAL)
        return cb_error(cb, "index value expected");
      if (f->nidx >= a->dim)
        return cb_error(cb, "too many indices for an array of %d dimensions", a->dim);
      s = a->sets[f->nidx];
      if (cb_conv(cb, t, TYP(s->type), &v))
        return -1;
      if (!set_lookup(s, v, &k))
      {
        if (!(s->type & G_DYN))
          return cb_error(cb, "index value '%s' is not in the index set", tok_text(t, buf, sizeof buf));
        k = set_add(s, v);
      }
      f->ndx[f->nidx++] = k;
      return 0;
    }
    switch (t->kind)
    {
    case TK_OIDX:
      if (f->mode == 2 || f->haveidx)
        return cb_error(cb, "unexpected '('");
      f->mode = 1;
      f->inidx = 1;
      f->nidx = 0;
      return 0;
    case TK_CLOSE:
      if (f->haveidx)
        return cb_error(cb, "value missing after the indices");
      cb_pop(cb);
      return 0;
    case TK_SKIP:
      return cb_arrtuple(cb, f);
    case TK_VAL:
      if (cb_arrtuple(cb, f))
        return -1;
      if (code_kind(cb->m, a->elcode) != K_SCALAR)
        return cb_error(cb, "'[' expected for an array element");
      if (cb_conv(cb, t, a->elcode, &v))
        return -1;
      c = arr_cell(cb->m, a, f->ndx, 1);
      if (c == NULL)
        return cb_error(cb, "invalid index");
      if (TYP(a->elcode) == T_TEXT && c->p != NULL)
        ((Text *)c->p)->s = ((Text *)v.p)->s;
      else
        *c = v;
      return 0;
    case TK_OPEN:
      if (cb_arrtuple(cb, f))
        return -1;
      if (code_kind(cb->m, a->elcode) == K_SCALAR)
        return cb_error(cb, "unexpected '['");
      c = arr_cell(cb->m, a, f->ndx, 1);
      if (c == NULL)
        return cb_error(cb, "invalid index");
      if (c->p == NULL)
        *c = val_new(cb->m, a->elcode);
      if (cb_push(cb, a->elcode, c->p))
        return -1;
      cb_open(&cb->fr[cb->depth - 1]);
      return 0;
    }
    return cb_error(cb, "unexpected ')'");
  }
  }
  return cb_error(cb, "unexpected data");
}

CbInit *di_cbopen(Model *m, int code, void *addr)
{
  CbInit *cb;
  if (addr == NULL)
  {
    err_printf(m, "Error in initializations: entity not created.\n");
    return NULL;
  }
  cb = xcalloc(1, sizeof *cb);
  cb->m = m;
  if (cb_push(cb, code, addr))
  {
    free(cb);
    return NULL;
  }
  return cb;
}

int di_cbclose(CbInit *cb)
{
  int rc;
  if (cb == NULL)
    return -1;
  rc = cb->err ? -1 : 0;
  while (cb->depth > 0)
  {
    Frame *f = &cb->fr[cb->depth - 1];
    if (!cb->err && f->kind == K_ARRAY && (f->inidx || f->haveidx))
      rc = cb_error(cb, "incomplete array entry");
    cb_pop(cb);
  }
  free(cb);
  return rc;
}

XPRM_EXPORT void *XPRMni_cbopen(void *ctx, int code, void *addr) { return di_cbopen(ctx, code, addr); }
XPRM_EXPORT int XPRMni_cbclose(void *cb) { return di_cbclose(cb); }

XPRM_EXPORT int XPRMcb_sendint(CbInit *cb, int i, int flush)
{
  Tok t;
  (void)flush;
  t.kind = TK_VAL;
  t.t = T_INT;
  t.v = val_zero();
  t.v.i = i;
  return cb_feed(cb, &t);
}

XPRM_EXPORT int XPRMcb_sendreal(CbInit *cb, double d, int flush)
{
  Tok t;
  (void)flush;
  t.kind = TK_VAL;
  t.t = T_REAL;
  t.v.r = d;
  return cb_feed(cb, &t);
}

XPRM_EXPORT int XPRMcb_sendstring(CbInit *cb, const char *s, int len, int flush)
{
  Tok t;
  (void)flush;
  t.kind = TK_VAL;
  t.t = T_STRING;
  t.v = val_zero();
  if (s == NULL)
    s = "";
  t.v.s = len < 0 ? str_intern(s) : str_intern_n(s, strnlen(s, len));
  return cb_feed(cb, &t);
}

XPRM_EXPORT int XPRMcb_sendctrl(CbInit *cb, unsigned char ctrl, int flush)
{
  Tok t;
  (void)flush;
  memset(&t, 0, sizeof t);
  switch (ctrl)
  {
  case 0x7F: return (cb == NULL || cb->err) ? -1 : 0;   /* flush: values are taken at once */
  case 0: t.kind = TK_SKIP; break;
  case 1: t.kind = TK_OPEN; break;
  case 2: t.kind = TK_CLOSE; break;
  case 3: t.kind = TK_OIDX; break;
  case 4: t.kind = TK_CIDX; break;
  default:
    if (cb)
      return cb_error(cb, "unknown control code %d", ctrl);
    return -1;
  }
  return cb_feed(cb, &t);
}

/* ======================================================================== */
/* the text data format                                                      */
/* ======================================================================== */
enum { RT_WORD, RT_STR, RT_OPEN, RT_CLOSE, RT_OIDX, RT_CIDX, RT_COLON, RT_END };

typedef struct RTok
{
  int kind;
  char *p;                      /* RT_WORD, RT_STR: text (not NUL-terminated) */
  int len;
  int line;
} RTok;

/* splits buf (NUL-terminated, modified: quoted strings are unescaped in place) into tokens;
   0 ok, else -1 with *errline */
static int dt_tokenize(char *buf, RTok **toks, int *ntok, int *errline)
{
  int n = 0, cap = 0, line = 1;
  char *p = buf;
  RTok *t = NULL;
  for (;;)
  {
    RTok tk;
    char c = *p;
    if (c == '\n')
    {
      line++;
      p++;
      continue;
    }
    if (c == ' ' || c == '\t' || c == '\r' || c == ',' || c == '\f' || c == '\v')
    {
      p++;
      continue;
    }
    if (c == '!')
    {
      while (*p && *p != '\n')
        p++;
      continue;
    }
    if (c == '(' && p[1] == '!')
    {
      p += 2;
      while (*p && !(p[0] == '!' && p[1] == ')'))
      {
        if (*p == '\n')
          line++;
        p++;
      }
      if (*p == '\0')
      {
        *errline = line;
        free(t);
        return -1;
      }
      p += 2;
      continue;
    }
    memset(&tk, 0, sizeof tk);
    tk.line = line;
    switch (c)
    {
    case '\0': tk.kind = RT_END; break;
    case '[': tk.kind = RT_OPEN; p++; break;
    case ']': tk.kind = RT_CLOSE; p++; break;
    case '(': tk.kind = RT_OIDX; p++; break;
    case ')': tk.kind = RT_CIDX; p++; break;
    case ':': tk.kind = RT_COLON; p++; break;
    case '\'':
      tk.kind = RT_STR;
      tk.p = ++p;
      while (*p && *p != '\'')
      {
        if (*p == '\n')
          line++;
        p++;
      }
      if (*p == '\0')
      {
        *errline = tk.line;
        free(t);
        return -1;
      }
      tk.len = (int)(p - tk.p);
      p++;
      break;
    case '"':
    {
      char *o;
      tk.kind = RT_STR;
      tk.p = o = ++p;
      while (*p && *p != '"')
      {
        if (*p == '\\' && p[1])
        {
          p++;
          switch (*p)
          {
          case 'n': *o++ = '\n'; break;
          case 't': *o++ = '\t'; break;
          case 'r': *o++ = '\r'; break;
          default: *o++ = *p;
          }
          p++;
          continue;
        }
        if (*p == '\n')
          line++;
        *o++ = *p++;
      }
      if (*p == '\0')
      {
        *errline = tk.line;
        free(t);
        return -1;
      }
      tk.len = (int)(o - tk.p);
      p++;
      break;
    }
    default:
      tk.kind = RT_WORD;
      tk.p = p;
      while (*p && !strchr(" \t\r\n\f\v,[]():'\"!", *p))
        p++;
      tk.len = (int)(p - tk.p);
    }
    if (n >= cap)
    {
      cap = cap * 2 + 64;
      t = xrealloc(t, cap * sizeof(RTok));
    }
    t[n++] = tk;
    if (tk.kind == RT_END)
      break;
  }
  *toks = t;
  *ntok = n;
  return 0;
}

/* a bare word as a number: 1 and *t if it is one */
static int word_num(const RTok *r, Tok *t)
{
  char tmp[64], *e;
  int k;
  long l;
  double d;
  if (r->len == 0 || r->len >= (int)sizeof tmp)
    return 0;
  if (!strchr("0123456789+-.", r->p[0]))
    return 0;
  for (k = 0; k < r->len; k++)
    if (!strchr("0123456789+-.eE", r->p[k]))
      return 0;
  memcpy(tmp, r->p, r->len);
  tmp[r->len] = '\0';
  errno = 0;
  l = strtol(tmp, &e, 10);
  if (*e == '\0' && errno == 0 && l >= INT_MIN && l <= INT_MAX)
  {
    t->t = T_INT;
    t->v.i = (int)l;
    return 1;
  }
  d = strtod(tmp, &e);
  if (*e == '\0')
  {
    t->t = T_REAL;
    t->v.r = d;
    return 1;
  }
  return 0;
}

static int dt_feed(CbInit *cb, const RTok *r)
{
  Tok t;
  memset(&t, 0, sizeof t);
  cb->line = r->line;
  switch (r->kind)
  {
  case RT_OPEN: t.kind = TK_OPEN; break;
  case RT_CLOSE: t.kind = TK_CLOSE; break;
  case RT_OIDX: t.kind = TK_OIDX; break;
  case RT_CIDX: t.kind = TK_CIDX; break;
  case RT_STR:
    t.kind = TK_VAL;
    t.t = T_STRING;
    t.v.s = str_intern_n(r->p, r->len);
    break;
  case RT_WORD:
    if (r->len == 1 && r->p[0] == '*')
    {
      t.kind = TK_SKIP;
      break;
    }
    t.kind = TK_VAL;
    if (!word_num(r, &t))
    {
      t.t = T_STRING;
      t.v.s = str_intern_n(r->p, r->len);
    }
    break;
  default:
    return cb_error(cb, "unexpected ':'");
  }
  return cb_feed(cb, &t);
}

int di_readblock(Model *m, Stream *s, int nbrec, const char **labels, int *types, void **addrs, int *nbread)
{
  char *buf = NULL;
  int len = 0, cap = 0, n, ntok = 0, i, r, errline = 0, rc = 0;
  RTok *tk = NULL;

  for (r = 0; r < nbrec; r++)
    if (nbread)
      nbread[r] = 0;
  for (;;)
  {
    if (len + 4096 + 1 > cap)
    {
      cap = (len + 4096 + 1) * 2;
      buf = xrealloc(buf, cap);
    }
    n = io_read(s, buf + len, 4096);
    if (n < 0)
    {
      err_printf(m, "Error in initializations: cannot read the data file.\n");
      free(buf);
      return -1;
    }
    if (n == 0)
      break;
    len += n;
  }
  if (buf == NULL)
    buf = xcalloc(1, 1);
  buf[len] = '\0';
  if (len >= 3 && memcmp(buf, "\xEF\xBB\xBF", 3) == 0)
    memset(buf, ' ', 3);        /* UTF-8 byte order mark */
  if ((int)strlen(buf) != len)
  {
    err_printf(m, "Error in initializations: the data file is not a text file.\n");
    free(buf);
    return -1;
  }
  if (dt_tokenize(buf, &tk, &ntok, &errline))
  {
    err_printf(m, "Error in initializations: unterminated string or comment (line %d).\n", errline);
    free(buf);
    return -1;
  }

  i = 0;
  while (tk[i].kind != RT_END)
  {
    int start, end;
    if ((tk[i].kind != RT_WORD && tk[i].kind != RT_STR) || tk[i + 1].kind != RT_COLON)
    {
      err_printf(m, "Error in initializations: label expected (line %d).\n", tk[i].line);
      rc = -1;
      break;
    }
    start = i + 2;
    if (tk[start].kind == RT_OPEN)
    {
      int depth = 0;
      for (end = start; tk[end].kind != RT_END; end++)
      {
        if (tk[end].kind == RT_OPEN)
          depth++;
        else if (tk[end].kind == RT_CLOSE && --depth == 0)
          break;
      }
      if (tk[end].kind == RT_END)
      {
        err_printf(m, "Error in initializations: ']' missing for '%.*s' (line %d).\n", tk[i].len, tk[i].p, tk[i].line);
        rc = -1;
        break;
      }
      end++;
    }
    else if (tk[start].kind == RT_WORD || tk[start].kind == RT_STR)
      end = start + 1;
    else
    {
      err_printf(m, "Error in initializations: value expected for '%.*s' (line %d).\n", tk[i].len, tk[i].p, tk[i].line);
      rc = -1;
      break;
    }
    for (r = 0; r < nbrec && rc == 0; r++)
    {
      CbInit *cb;
      int k;
      if (labels[r] == NULL || (nbread && nbread[r]) || (int)strlen(labels[r]) != tk[i].len ||
          strncmp(labels[r], tk[i].p, tk[i].len) != 0)
        continue;
      cb = di_cbopen(m, types[r], addrs[r]);
      if (cb == NULL)
      {
        rc = -1;
        break;
      }
      cb->label = labels[r];
      for (k = start; k < end; k++)
        if (dt_feed(cb, &tk[k]))
          break;
      if (di_cbclose(cb))
        rc = -1;
      else if (nbread)
        nbread[r] = 1;
    }
    if (rc)
      break;
    i = end;
  }
  free(tk);
  free(buf);
  return rc;
}

int di_writeblock(Model *m, Stream *s, int nbrec, const char **labels, int *types, void **addrs)
{
  int r;
  for (r = 0; r < nbrec; r++)
  {
    SB sb = { NULL, 0, 0 };
    Val v;
    int rc;
    if (labels[r] == NULL)
      continue;
    if (code_kind(m, types[r]) == K_SCALAR)
      v = addrs[r] ? *(Val *)addrs[r] : val_zero();
    else
    {
      v = val_zero();
      v.p = addrs[r];
    }
    sb_quote(&sb, labels[r], 1);
    sb_puts(&sb, ": ");
    sb_val(&sb, m, types[r], v, 1);
    sb_puts(&sb, "\n");
    rc = io_write(s, sb.b, (int)sb.n);
    free(sb.b);
    if (rc != 0)
    {
      err_printf(m, "Error in initializations: cannot write '%s'.\n", labels[r]);
      return -1;
    }
  }
  return 0;
}
