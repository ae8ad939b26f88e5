/*
 * Engine stand-in (not the engine): the model language compiler.
 * Lexer (! comments, (! !) blocks, '..' and ".." strings, !@ annotations), parser to a
 * syntax tree, semantic checks (names, types, overloads), the symbol table of a model,
 * and XPRMstub_compile, which writes the .bim (a marker line, the compile date, the
 * comments and the source text, which the loader parses again).
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdarg.h>
#include <ctype.h>
#include <time.h>
#include <limits.h>
#include "lang.h"

#define BIM_MARKER "STANDIN-BIM 1\n"

/* ------------------------------------------------------------------------ */
/* memory pool of a Lang                                                     */
/* ------------------------------------------------------------------------ */
typedef struct PBlk { struct PBlk *next; size_t used, size, pad; } PBlk;

void *lang_alloc(Lang *L, size_t n)
{
  PBlk *b = L->pool;
  void *p;
  n = (n + 15) & ~(size_t)15;
  if (!b || b->used + n > b->size)
  {
    size_t sz = n > 65536 ? n : 65536;
    PBlk *nb = calloc(1, sizeof(PBlk) + sz);
    if (!nb) abort();
    nb->size = sz;
    nb->next = b;
    L->pool = b = nb;
  }
  p = (char *)(b + 1) + b->used;
  b->used += n;
  return p;
}

void lang_free(Lang *L)
{
  PBlk *b, *nb;
  if (!L) return;
  for (b = L->pool; b; b = nb) { nb = b->next; free(b); }
  free(L->gl);
  free(L->types);
  free(L->lnd);
  free((void *)L->brk);
  free(L->deps);
  free(L->depver);
  free(L->inb);
  free(L);
}

/* ------------------------------------------------------------------------ */
/* compile context                                                           */
/* ------------------------------------------------------------------------ */
enum { TK_EOF, TK_ID, TK_INT, TK_REAL, TK_STR, TK_VER, TK_OP };

typedef struct Tok { int k, line; const char *s; Val v; } Tok;
typedef struct RawAnn { int tok; const char *name, *val; } RawAnn;

typedef struct Cx
{
  Lang *L;
  const char *file;
  jmp_buf jb;
  int rc;
  Tok *t; int nt, capt, pos;
  RawAnn *an; int nan, capan, anused;
  int ndecl;
  Node *uses, *procs, **ptail;
  /* checks */
  Sym *loc[512]; int nloc;
  int nslots, maxslots;
  Proc *curproc;
  int usexprs;
  Sym *msym; int nmsym;
} Cx;

static void cerr(Cx *c, int rc, int line, const char *fmt, ...)
{
  char buf[512];
  va_list ap;
  va_start(ap, fmt);
  vsnprintf(buf, sizeof(buf), fmt, ap);
  va_end(ap);
  err_printf(&g_envctx, "%s(%d): error: %s\n", c->file, line, buf);
  c->rc = rc;
  longjmp(c->jb, 1);
}

#define SYNERR(c, line, ...) cerr(c, 1, line, __VA_ARGS__)
#define SEMERR(c, line, ...) cerr(c, 2, line, __VA_ARGS__)

/* ------------------------------------------------------------------------ */
/* lexer                                                                     */
/* ------------------------------------------------------------------------ */
static void tok_add(Cx *c, int k, int line, const char *s, Val v)
{
  if (c->nt == c->capt)
  {
    c->capt = c->capt ? 2 * c->capt : 256;
    c->t = realloc(c->t, c->capt * sizeof(Tok));
  }
  c->t[c->nt].k = k;
  c->t[c->nt].line = line;
  c->t[c->nt].s = s;
  c->t[c->nt].v = v;
  c->nt++;
}

static const char *intern_n(const char *p, size_t n)
{
  char sbuf[256], *b = n < sizeof(sbuf) ? sbuf : malloc(n + 1);
  const char *r;
  memcpy(b, p, n);
  b[n] = 0;
  r = str_intern(b);
  if (b != sbuf) free(b);
  return r;
}

static const char *ops2[] = { ":=", "+=", "-=", "<=", ">=", "<>", "..", NULL };
static const char *ops1 = "()[]{},:;.+-*/=<>|^";

static void lex(Cx *c, const char *src)
{
  const char *p = src;
  int line = 1, i;
  Val v;
  while (*p)
  {
    unsigned char ch = *p;
    v.sz = 0;
    if (ch == '\n') { line++; p++; continue; }
    if (isspace(ch)) { p++; continue; }
    if (ch == '!')
    {
      if (p[1] == '@')
      {
        const char *q = p + 2, *n0, *v0, *e;
        n0 = q;
        while (*q && !isspace((unsigned char)*q)) q++;
        if (q > n0)
        {
          RawAnn *a;
          if (c->nan == c->capan)
          {
            c->capan = c->capan ? 2 * c->capan : 16;
            c->an = realloc(c->an, c->capan * sizeof(RawAnn));
          }
          a = &c->an[c->nan++];
          a->tok = c->nt;
          a->name = intern_n(n0, q - n0);
          while (*q == ' ' || *q == '\t') q++;
          v0 = q;
          while (*q && *q != '\n') q++;
          e = q;
          while (e > v0 && isspace((unsigned char)e[-1])) e--;
          a->val = intern_n(v0, e - v0);
        }
        p = q;
      }
      while (*p && *p != '\n') p++;
      continue;
    }
    if (ch == '(' && p[1] == '!')
    {
      int l0 = line;
      p += 2;
      while (*p && !(p[0] == '!' && p[1] == ')'))
      {
        if (*p == '\n') line++;
        p++;
      }
      if (!*p) SYNERR(c, l0, "unterminated comment");
      p += 2;
      continue;
    }
    if (isdigit(ch))
    {
      const char *q = p;
      int isreal = 0;
      while (isdigit((unsigned char)*q)) q++;
      if (*q == '.' && isdigit((unsigned char)q[1]))
      {
        q++;
        while (isdigit((unsigned char)*q)) q++;
        isreal = 1;
        if (*q == '.' && isdigit((unsigned char)q[1]))
        {
          q++;
          while (isdigit((unsigned char)*q)) q++;
          tok_add(c, TK_VER, line, intern_n(p, q - p), v);
          p = q;
          continue;
        }
      }
      if ((*q == 'e' || *q == 'E') && (isdigit((unsigned char)q[1]) ||
          ((q[1] == '+' || q[1] == '-') && isdigit((unsigned char)q[2]))))
      {
        q += 2;
        while (isdigit((unsigned char)*q)) q++;
        isreal = 1;
      }
      if (!isreal)
      {
        double d = strtod(p, NULL);
        if (d > INT_MAX) isreal = 1;
        else v.i = (int)strtol(p, NULL, 10);
      }
      if (isreal) v.r = strtod(p, NULL);
      tok_add(c, isreal ? TK_REAL : TK_INT, line, intern_n(p, q - p), v);
      p = q;
      continue;
    }
    if (isalpha(ch) || ch == '_')
    {
      const char *q = p;
      while (isalnum((unsigned char)*q) || *q == '_') q++;
      if (q - p == 3 && !strncmp(p, "end", 3) && q[0] == '-' && isalpha((unsigned char)q[1]))
      {
        q++;
        while (isalnum((unsigned char)*q) || *q == '_') q++;
      }
      tok_add(c, TK_ID, line, intern_n(p, q - p), v);
      p = q;
      continue;
    }
    if (ch == '\'' || ch == '"')
    {
      size_t cap = 64, n = 0;
      char *b = malloc(cap);
      int l0 = line;
      p++;
      while (*p != (char)ch)
      {
        char x = *p;
        if (!x || x == '\n') { free(b); SYNERR(c, l0, "unterminated string"); }
        if (ch == '"' && x == '\\' && p[1])
        {
          p++;
          x = *p;
          if (x == 'n') x = '\n';
          else if (x == 't') x = '\t';
          else if (x == 'r') x = '\r';
          else if (x == '0') x = 0;
        }
        if (n + 2 > cap) b = realloc(b, cap *= 2);
        b[n++] = x;
        p++;
      }
      p++;
      b[n] = 0;
      tok_add(c, TK_STR, l0, str_intern(b), v);
      free(b);
      continue;
    }
    for (i = 0; ops2[i]; i++)
      if (p[0] == ops2[i][0] && p[1] == ops2[i][1]) break;
    if (ops2[i])
    {
      tok_add(c, TK_OP, line, ops2[i], v);
      p += 2;
      continue;
    }
    if (strchr(ops1, ch))
    {
      static const char *one[] = { "(", ")", "[", "]", "{", "}", ",", ":", ";", ".", "+", "-",
                                   "*", "/", "=", "<", ">", "|", "^" };
      tok_add(c, TK_OP, line, one[strchr(ops1, ch) - ops1], v);
      p++;
      continue;
    }
    SYNERR(c, line, "unexpected character '%c'", ch);
  }
  v.sz = 0;
  tok_add(c, TK_EOF, line, "end of file", v);
}

/* ------------------------------------------------------------------------ */
/* parser                                                                    */
/* ------------------------------------------------------------------------ */
static const char *reserved[] = {
  "model", "end-model", "version", "uses", "parameters", "end-parameters", "declarations",
  "end-declarations", "requirements", "end-requirements", "procedure", "end-procedure",
  "function", "end-function", "forall", "do", "end-do", "if", "then", "elif", "else", "end-if",
  "initializations", "from", "to", "as", "end-initializations", "and", "or", "not", "div", "mod",
  "in", "sum", "true", "false", "record", "end-record", "set", "of", "range", "array", "dynamic",
  "list", "integer", "real", "string", "boolean", "mpvar", "linctr", "writeln", "write",
  "readln", "exit", NULL };

static int is_reserved(const char *s)
{
  int i;
  for (i = 0; reserved[i]; i++)
    if (!strcmp(reserved[i], s)) return 1;
  return !strncmp(s, "end-", 4);
}

#define CUR(c) (&(c)->t[(c)->pos])

static int is_op(Cx *c, const char *op) { return CUR(c)->k == TK_OP && !strcmp(CUR(c)->s, op); }
static int is_kw(Cx *c, const char *kw) { return CUR(c)->k == TK_ID && !strcmp(CUR(c)->s, kw); }
static int accept_op(Cx *c, const char *op) { if (is_op(c, op)) { c->pos++; return 1; } return 0; }
static int accept_kw(Cx *c, const char *kw) { if (is_kw(c, kw)) { c->pos++; return 1; } return 0; }

static void expect_op(Cx *c, const char *op)
{
  if (!accept_op(c, op)) SYNERR(c, CUR(c)->line, "'%s' expected before '%s'", op, CUR(c)->s);
}

static void expect_kw(Cx *c, const char *kw)
{
  if (!accept_kw(c, kw)) SYNERR(c, CUR(c)->line, "'%s' expected before '%s'", kw, CUR(c)->s);
}

static const char *expect_name(Cx *c)
{
  Tok *t = CUR(c);
  if (t->k != TK_ID || is_reserved(t->s))
    SYNERR(c, t->line, "name expected before '%s'", t->s);
  c->pos++;
  return t->s;
}

static Node *mk(Cx *c, int k, int line)
{
  Node *n = lang_alloc(c->L, sizeof(Node));
  n->k = k;
  n->line = line;
  return n;
}

/* annotations ----------------------------------------------------------- */
static void ann_into(Cx *c, AnnList *dst, int tok)
{
  int i, n = 0;
  for (i = c->anused; i < c->nan && c->an[i].tok <= tok; i++) n++;
  if (!n) return;
  {
    Ann *a = lang_alloc(c->L, (dst->n + n) * sizeof(Ann));
    if (dst->n) memcpy(a, dst->a, dst->n * sizeof(Ann));
    for (i = 0; i < n; i++)
    {
      a[dst->n + i].name = c->an[c->anused + i].name;
      a[dst->n + i].val = c->an[c->anused + i].val;
    }
    dst->a = a;
    dst->n += n;
    c->anused += n;
  }
}

/* before any declared name, annotations met outside declaration blocks are model-level */
static void ann_global(Cx *c, int kwtok)
{
  if (!c->ndecl) ann_into(c, &c->L->gann, kwtok);
}

static void ann_decl(Cx *c, Node *d, int tok)
{
  ann_into(c, &d->ann, tok);
  c->ndecl++;
}

/* statements ------------------------------------------------------------- */
static Node *p_expr(Cx *c);
static Node *p_mul(Cx *c);
static Node *p_stmts(Cx *c);
static Node *p_stmt(Cx *c);

static Node *p_args(Cx *c, const char *close)
{
  Node *h = NULL, **t = &h;
  if (accept_op(c, close)) return NULL;
  do
  {
    *t = p_expr(c);
    t = &(*t)->next;
  } while (accept_op(c, ","));
  expect_op(c, close);
  return h;
}

static Node *p_iters(Cx *c)
{
  Node *h = NULL, **t = &h;
  do
  {
    Node *it = mk(c, K_ITER, CUR(c)->line);
    it->name = expect_name(c);
    expect_kw(c, "in");
    it->a = p_expr(c);
    *t = it;
    t = &it->next;
  } while (accept_op(c, ","));
  return h;
}

static Node *p_prim(Cx *c)
{
  Tok *t = CUR(c);
  Node *n;
  switch (t->k)
  {
  case TK_INT: case TK_REAL: case TK_STR:
    n = mk(c, K_LIT, t->line);
    n->ty = t->k == TK_INT ? T_INT : t->k == TK_REAL ? T_REAL : T_STRING;
    if (t->k == TK_STR) n->v.s = t->s; else n->v = t->v;
    c->pos++;
    return n;
  case TK_ID:
    if (!strcmp(t->s, "true") || !strcmp(t->s, "false"))
    {
      n = mk(c, K_LIT, t->line);
      n->ty = T_BOOL;
      n->v.b = t->s[0] == 't';
      c->pos++;
      return n;
    }
    if (!strcmp(t->s, "sum"))
    {
      c->pos++;
      n = mk(c, K_SUM, t->line);
      expect_op(c, "(");
      n->args = p_iters(c);
      expect_op(c, ")");
      n->a = p_mul(c);
      return n;
    }
    n = mk(c, K_NAME, t->line);
    n->name = expect_name(c);
    n->tok = c->pos - 1;
    if (accept_op(c, "("))
    {
      n->k = K_CALL;
      n->args = p_args(c, ")");
    }
    return n;
  case TK_OP:
    if (accept_op(c, "("))
    {
      n = p_expr(c);
      expect_op(c, ")");
      return n;
    }
    if (accept_op(c, "{"))
    {
      n = mk(c, K_SETLIT, t->line);
      n->args = p_args(c, "}");
      return n;
    }
    if (accept_op(c, "["))
    {
      n = mk(c, K_LISTLIT, t->line);
      n->args = p_args(c, "]");
      return n;
    }
    break;
  }
  SYNERR(c, t->line, "unexpected '%s'", t->s);
  return NULL;
}

static Node *p_post(Cx *c)
{
  Node *e = p_prim(c);
  while (is_op(c, ".") && c->t[c->pos + 1].k == TK_ID)
  {
    Node *f = mk(c, K_FIELD, CUR(c)->line);
    c->pos++;
    f->name = expect_name(c);
    f->a = e;
    e = f;
  }
  return e;
}

static Node *unop(Cx *c, int op, Node *a, int line)
{
  Node *n = mk(c, K_UNOP, line);
  n->op = op;
  n->a = a;
  return n;
}

static Node *binop(Cx *c, int op, Node *a, Node *b, int line)
{
  Node *n = mk(c, K_BINOP, line);
  n->op = op;
  n->a = a;
  n->b = b;
  return n;
}

static Node *p_un(Cx *c)
{
  int line = CUR(c)->line;
  if (accept_op(c, "-")) return unop(c, OP_NEG, p_un(c), line);
  if (accept_op(c, "+")) return p_un(c);
  return p_post(c);
}

static Node *p_mul(Cx *c)
{
  Node *l = p_un(c);
  for (;;)
  {
    int line = CUR(c)->line, op;
    if (accept_op(c, "*")) op = OP_MUL;
    else if (accept_op(c, "/")) op = OP_DIV;
    else if (accept_kw(c, "div")) op = OP_IDIV;
    else if (accept_kw(c, "mod")) op = OP_MOD;
    else return l;
    l = binop(c, op, l, p_un(c), line);
  }
}

static Node *p_add(Cx *c)
{
  Node *l = p_mul(c);
  for (;;)
  {
    int line = CUR(c)->line, op;
    if (accept_op(c, "+")) op = OP_ADD;
    else if (accept_op(c, "-")) op = OP_SUB;
    else return l;
    l = binop(c, op, l, p_mul(c), line);
  }
}

static Node *p_range(Cx *c)
{
  Node *l = p_add(c);
  int line = CUR(c)->line;
  if (accept_op(c, ".."))
  {
    Node *n = mk(c, K_RANGE, line);
    n->a = l;
    n->b = p_add(c);
    return n;
  }
  return l;
}

static Node *p_cmp(Cx *c)
{
  static const char *ops[] = { "=", "<>", "<", "<=", ">", ">=", NULL };
  static const int codes[] = { OP_EQ, OP_NE, OP_LT, OP_LE, OP_GT, OP_GE };
  Node *l = p_range(c);
  int line = CUR(c)->line, i;
  for (i = 0; ops[i]; i++)
    if (accept_op(c, ops[i])) return binop(c, codes[i], l, p_range(c), line);
  if (accept_kw(c, "in")) return binop(c, OP_IN, l, p_range(c), line);
  return l;
}

static Node *p_not(Cx *c)
{
  int line = CUR(c)->line;
  if (accept_kw(c, "not")) return unop(c, OP_NOT, p_not(c), line);
  return p_cmp(c);
}

static Node *p_and(Cx *c)
{
  Node *l = p_not(c);
  int line = CUR(c)->line;
  while (accept_kw(c, "and")) { l = binop(c, OP_AND, l, p_not(c), line); line = CUR(c)->line; }
  return l;
}

static Node *p_expr(Cx *c)
{
  Node *l = p_and(c);
  int line = CUR(c)->line;
  while (accept_kw(c, "or")) { l = binop(c, OP_OR, l, p_and(c), line); line = CUR(c)->line; }
  return l;
}

static int new_lindex(Cx *c)
{
  Lang *L = c->L;
  if (L->nlnd + 2 > L->caplnd)
  {
    L->caplnd = L->caplnd ? 2 * L->caplnd : 64;
    L->lnd = realloc(L->lnd, L->caplnd * sizeof(Node *));
  }
  L->nlnd++;
  L->lnd[L->nlnd] = NULL;
  return L->nlnd;
}

static int at_block_end(Cx *c)
{
  Tok *t = CUR(c);
  if (t->k == TK_EOF) return 1;
  return t->k == TK_ID && (!strncmp(t->s, "end-", 4) || !strcmp(t->s, "elif") || !strcmp(t->s, "else"));
}

static Node *p_stmts(Cx *c)
{
  Node *h = NULL, **t = &h;
  while (!at_block_end(c))
  {
    Node *s = p_stmt(c);
    if (s) { *t = s; t = &s->next; }
  }
  return h;
}

static Node *p_ifrest(Cx *c, int line, int li)
{
  Node *n = mk(c, K_IF, line);
  n->lndx = li;
  n->a = p_expr(c);
  expect_kw(c, "then");
  n->b = p_stmts(c);
  line = CUR(c)->line;
  if (accept_kw(c, "elif")) n->c = p_ifrest(c, line, 0);
  else
  {
    if (accept_kw(c, "else")) n->c = p_stmts(c);
    expect_kw(c, "end-if");
  }
  return n;
}

static Node *p_stmt(Cx *c)
{
  Tok *t = CUR(c);
  int line = t->line, li;
  Node *n;
  if (accept_op(c, ";")) return NULL;
  li = new_lindex(c);
  if (accept_kw(c, "forall"))
  {
    n = mk(c, K_FORALL, line);
    expect_op(c, "(");
    n->args = p_iters(c);
    expect_op(c, ")");
    if (accept_kw(c, "do"))
    {
      n->a = p_stmts(c);
      expect_kw(c, "end-do");
    }
    else
    {
      while (accept_op(c, ";")) ;
      if (at_block_end(c)) SYNERR(c, CUR(c)->line, "statement expected before '%s'", CUR(c)->s);
      n->a = p_stmt(c);
    }
  }
  else if (accept_kw(c, "if"))
    n = p_ifrest(c, line, li);
  else if (is_kw(c, "with") && c->t[c->pos + 1].k == TK_ID)
  {
    n = mk(c, K_WITH, line);
    c->pos++;
    n->name = expect_name(c);
    expect_kw(c, "do");
    n->a = p_stmts(c);
    expect_kw(c, "end-do");
  }
  else if (is_kw(c, "writeln") || is_kw(c, "write"))
  {
    n = mk(c, K_WRITE, line);
    n->op = is_kw(c, "writeln");
    c->pos++;
    if (accept_op(c, "(")) n->args = p_args(c, ")");
    else if (!n->op) SYNERR(c, line, "'(' expected after 'write'");
  }
  else if (accept_kw(c, "readln"))
  {
    n = mk(c, K_READLN, line);
    if (accept_op(c, "(")) n->args = p_args(c, ")");
  }
  else if (accept_kw(c, "exit"))
  {
    n = mk(c, K_EXIT, line);
    expect_op(c, "(");
    n->a = p_expr(c);
    expect_op(c, ")");
  }
  else if (accept_kw(c, "initializations"))
  {
    Node **it;
    n = mk(c, K_INIT, line);
    if (accept_kw(c, "to")) n->op = 1;
    else expect_kw(c, "from");
    n->a = p_expr(c);
    it = &n->args;
    while (!accept_kw(c, "end-initializations"))
    {
      Node *x;
      if (accept_op(c, ",") || accept_op(c, ";")) continue;
      x = mk(c, K_INITEM, CUR(c)->line);
      x->name = expect_name(c);
      if (accept_kw(c, "as")) x->a = p_expr(c);
      *it = x;
      it = &x->next;
    }
  }
  else
  {
    Node *e = p_expr(c);
    n = mk(c, K_CTR, line);
    n->a = e;
    if (accept_op(c, ":=")) n->op = ':';
    else if (accept_op(c, "+=")) n->op = '+';
    else if (accept_op(c, "-=")) n->op = '-';
    if (n->op)
    {
      n->k = K_ASSIGN;
      n->b = p_expr(c);
    }
  }
  n->lndx = li;
  c->L->lnd[li] = n;
  return n;
}

/* types and declarations -------------------------------------------------- */
static Node *p_type(Cx *c)
{
  Tok *t = CUR(c);
  Node *n = mk(c, K_TYPE, t->line);
  static const char *base[] = { "integer", "real", "string", "boolean", "mpvar", "linctr", "range", NULL };
  static const int bcode[] = { TB_INT, TB_REAL, TB_STRING, TB_BOOL, TB_MPVAR, TB_LINCTR, TB_RANGE };
  int i;
  for (i = 0; base[i]; i++)
    if (accept_kw(c, base[i])) { n->op = bcode[i]; return n; }
  if (accept_kw(c, "set") || accept_kw(c, "list"))
  {
    n->op = !strcmp(t->s, "set") ? TB_SET : TB_LIST;
    expect_kw(c, "of");
    n->a = p_type(c);
    return n;
  }
  if (accept_kw(c, "dynamic"))
  {
    n->v.i = 1;
    if (!is_kw(c, "array")) SYNERR(c, CUR(c)->line, "'array' expected after 'dynamic'");
  }
  if (accept_kw(c, "array"))
  {
    n->op = TB_ARRAY;
    expect_op(c, "(");
    n->args = p_args(c, ")");
    if (!n->args) SYNERR(c, n->line, "index set expected");
    expect_kw(c, "of");
    n->a = p_type(c);
    return n;
  }
  n->op = TB_NAMED;
  n->name = expect_name(c);
  return n;
}

/* names of one declaration line: a, b, c */
static int p_names(Cx *c, const char **names, int *toks, int max)
{
  int n = 0;
  do
  {
    if (n == max) SYNERR(c, CUR(c)->line, "too many names");
    toks[n] = c->pos;
    names[n++] = expect_name(c);
  } while (accept_op(c, ","));
  return n;
}

static void p_decls(Cx *c, Node ***tail, const char *endkw, int isreq)
{
  ann_global(c, c->pos - 1);
  while (!accept_kw(c, endkw))
  {
    const char *names[64];
    int toks[64], nn, i, line = CUR(c)->line;
    if (CUR(c)->k == TK_EOF) SYNERR(c, line, "'%s' expected", endkw);
    if (accept_op(c, ";")) continue;
    nn = p_names(c, names, toks, 64);
    if (nn == 1 && accept_op(c, "="))
    {
      Node *d = mk(c, K_DECL, line);
      d->name = names[0];
      d->v.i = isreq;
      ann_decl(c, d, toks[0]);
      if (accept_kw(c, "record"))
      {
        Node **ft = &d->args;
        d->op = DK_RECORD;
        while (!accept_kw(c, "end-record"))
        {
          const char *fn[64];
          int ft2[64], nf, j, fl = CUR(c)->line;
          Node *ty;
          if (CUR(c)->k == TK_EOF) SYNERR(c, fl, "'end-record' expected");
          if (accept_op(c, ";")) continue;
          nf = p_names(c, fn, ft2, 64);
          expect_op(c, ":");
          ty = p_type(c);
          for (j = 0; j < nf; j++)
          {
            Node *f = mk(c, K_DECL, fl);
            f->op = DK_VAR;
            f->name = fn[j];
            f->a = ty;
            *ft = f;
            ft = &f->next;
          }
        }
      }
      else
      {
        d->op = DK_CONST;
        d->b = p_expr(c);
      }
      **tail = d;
      *tail = &d->next;
      continue;
    }
    expect_op(c, ":");
    {
      Node *ty = p_type(c);
      for (i = 0; i < nn; i++)
      {
        Node *d = mk(c, K_DECL, line);
        d->op = DK_VAR;
        d->name = names[i];
        d->a = ty;
        d->v.i = isreq;
        ann_decl(c, d, toks[i]);
        **tail = d;
        *tail = &d->next;
      }
    }
  }
}

static void p_params(Cx *c, Node ***tail)
{
  ann_global(c, c->pos - 1);
  while (!accept_kw(c, "end-parameters"))
  {
    int line = CUR(c)->line;
    Node *d;
    if (CUR(c)->k == TK_EOF) SYNERR(c, line, "'end-parameters' expected");
    if (accept_op(c, ";")) continue;
    d = mk(c, K_DECL, line);
    d->op = DK_PARAM;
    ann_decl(c, d, c->pos);
    d->name = expect_name(c);
    expect_op(c, "=");
    d->b = p_un(c);
    **tail = d;
    *tail = &d->next;
  }
}

static void p_procdef(Cx *c, int isfunc)
{
  Node *d = mk(c, K_PROCDEF, CUR(c)->line);
  const char *endkw = isfunc ? "end-function" : "end-procedure";
  d->op = isfunc;
  ann_global(c, c->pos);
  c->pos++;
  ann_decl(c, d, c->pos);
  d->name = expect_name(c);
  if (accept_op(c, "("))
  {
    Node **pt = &d->args;
    if (!accept_op(c, ")"))
    {
      do
      {
        const char *names[64];
        int toks[64], nn, i, line = CUR(c)->line;
        Node *ty;
        nn = p_names(c, names, toks, 64);
        expect_op(c, ":");
        ty = p_type(c);
        for (i = 0; i < nn; i++)
        {
          Node *p = mk(c, K_DECL, line);
          p->op = DK_VAR;
          p->name = names[i];
          p->a = ty;
          *pt = p;
          pt = &p->next;
        }
      } while (accept_op(c, ","));
      expect_op(c, ")");
    }
  }
  if (isfunc)
  {
    expect_op(c, ":");
    d->a = p_type(c);
  }
  d->b = p_stmts(c);
  expect_kw(c, endkw);
  *c->ptail = d;
  c->ptail = &d->next;
}

static int parse_version(const char *s)
{
  int a = 0, b = 0, r = 0;
  sscanf(s, "%d.%d.%d", &a, &b, &r);
  return a * 1000000 + b * 1000 + r;
}

static void parse_model(Cx *c)
{
  Lang *L = c->L;
  Node **tail = &L->prog, **ut = &c->uses;
  Tok *t;
  c->ptail = &c->procs;
  expect_kw(c, "model");
  t = CUR(c);
  if (t->k == TK_STR || (t->k == TK_ID && !is_reserved(t->s))) { L->name = t->s; c->pos++; }
  else SYNERR(c, t->line, "model name expected");
  for (;;)
  {
    t = CUR(c);
    if (t->k == TK_EOF) SYNERR(c, t->line, "'end-model' expected");
    if (accept_kw(c, "end-model")) break;
    if (accept_op(c, ";")) continue;
    if (accept_kw(c, "version"))
    {
      t = CUR(c);
      if (t->k != TK_VER && t->k != TK_INT && t->k != TK_REAL)
        SYNERR(c, t->line, "version number expected");
      L->version = parse_version(t->s);
      c->pos++;
    }
    else if (accept_kw(c, "uses"))
    {
      do
      {
        Node *u;
        t = CUR(c);
        if (t->k != TK_STR) SYNERR(c, t->line, "module name expected");
        u = mk(c, K_USES, t->line);
        u->name = t->s;
        c->pos++;
        *ut = u;
        ut = &u->next;
      } while (accept_op(c, ","));
    }
    else if (accept_kw(c, "parameters")) p_params(c, &tail);
    else if (accept_kw(c, "declarations")) p_decls(c, &tail, "end-declarations", 0);
    else if (accept_kw(c, "requirements")) p_decls(c, &tail, "end-requirements", 1);
    else if (is_kw(c, "procedure")) p_procdef(c, 0);
    else if (is_kw(c, "function")) p_procdef(c, 1);
    else
    {
      Node *s = p_stmt(c);
      if (s) { *tail = s; tail = &s->next; }
    }
  }
  /* annotations after the last declared name are model-level */
  ann_into(c, &L->gann, c->nt);
}

/* ------------------------------------------------------------------------ */
/* symbols                                                                   */
/* ------------------------------------------------------------------------ */
Sym *lang_find(Lang *L, const char *name)
{
  int i;
  if (!L || !name) return NULL;
  for (i = 0; i < L->ngl; i++)
    if (!strcmp(L->gl[i]->name, name)) return L->gl[i];
  return NULL;
}

static struct { const char *name; int op, nargs, mod; } builtins[] = {
  { "getsize", B_GETSIZE, 1, 0 }, { "getsol", B_GETSOL, 1, 0 }, { "getobjval", B_GETOBJVAL, 0, 0 },
  { "strlen", B_STRLEN, 1, 0 }, { "getdual", B_GETDUAL, 1, 0 }, { "getslack", B_GETSLACK, 1, 0 },
  { "getact", B_GETACT, 1, 0 }, { "getrcost", B_GETRCOST, 1, 0 },
  { "getprobstat", B_GETPROBSTAT, 0, 1 }, { "minimize", B_MINIMIZE, 1, 1 },
  { "maximize", B_MAXIMIZE, 1, 1 }, { "finalize", B_FINALIZE, 1, 0 }, { NULL, 0, 0, 0 } };

static int find_builtin(Cx *c, const char *name)
{
  int i;
  for (i = 0; builtins[i].name; i++)
    if (!strcmp(builtins[i].name, name) && (!builtins[i].mod || c->usexprs)) return i;
  return -1;
}

static Sym *resolve(Cx *c, const char *name)
{
  int i;
  Sym *s;
  for (i = c->nloc - 1; i >= 0; i--)
    if (!strcmp(c->loc[i]->name, name)) return c->loc[i];
  if ((s = lang_find(c->L, name))) return s;
  for (i = 0; i < c->nmsym; i++)
    if (!strcmp(c->msym[i].name, name)) return &c->msym[i];
  return NULL;
}

static Sym *new_global(Cx *c, const char *name, int kind, int line)
{
  Lang *L = c->L;
  Sym *s;
  if (resolve(c, name) || find_builtin(c, name) >= 0 || !strcmp(name, "returned"))
    SEMERR(c, line, "'%s' is already defined", name);
  s = lang_alloc(L, sizeof(Sym));
  s->name = name;
  s->kind = kind;
  if (L->ngl == L->capgl)
  {
    L->capgl = L->capgl ? 2 * L->capgl : 32;
    L->gl = realloc(L->gl, L->capgl * sizeof(Sym *));
  }
  L->gl[L->ngl++] = s;
  return s;
}

static Sym *new_local(Cx *c, const char *name, int kind, int ty, int line)
{
  Sym *s;
  if (c->nloc >= (int)(sizeof(c->loc) / sizeof(c->loc[0]))) SEMERR(c, line, "too many local names");
  s = lang_alloc(c->L, sizeof(Sym));
  s->name = name;
  s->kind = kind;
  s->ty = ty;
  s->code = S_REF | ty;
  s->slot = c->nslots++;
  if (c->nslots > c->maxslots) c->maxslots = c->nslots;
  c->loc[c->nloc++] = s;
  return s;
}

static void add_msyms(Cx *c)
{
  int n = 0, code;
  Sym *m = lang_alloc(c->L, 4 * sizeof(Sym));
  m[n].name = "M_PI"; m[n].kind = SY_MCONST; m[n].ty = T_REAL; m[n].code = T_REAL;
  m[n].v.r = 3.141592653589793; n++;
  m[n].name = "realfmt"; m[n].kind = SY_MPAR; m[n].ty = T_STRING; m[n].code = S_REF | T_STRING;
  m[n].dsopar = dso_param_find("realfmt", &code);
  if (m[n].dsopar < 0) m[n].dsopar = DSOPAR_REALFMT;
  n++;
  if (c->usexprs)
  {
    m[n].name = "OPTIMAL"; m[n].kind = SY_MCONST; m[n].ty = T_INT; m[n].code = T_INT;
    m[n].v.i = 2; n++;
    m[n].name = "maxtime"; m[n].kind = SY_MPAR; m[n].ty = T_INT; m[n].code = S_REF | T_INT;
    m[n].dsopar = dso_param_find("maxtime", &code);
    if (m[n].dsopar < 0) m[n].dsopar = DSOPAR_MAXTIME;
    n++;
  }
  c->msym = m;
  c->nmsym = n;
}

/* ------------------------------------------------------------------------ */
/* types                                                                     */
/* ------------------------------------------------------------------------ */
static int find_rectype(Lang *L, const char *name)
{
  int i;
  for (i = 0; i < L->ntypes; i++)
    if (!strcmp(L->types[i].name, name)) return L->types[i].num;
  return -1;
}

static const char *tyname(Cx *c, int ty, char *buf)
{
  static const char *b[] = { "void", "integer", "real", "string", "boolean", "mpvar", "linctr" };
  if (ty == TY_CTR) return "constraint";
  if (ty >= 0 && ty <= T_LINCTR) return b[ty];
  if (ty == T_TEXT) return "text";
  if (ty == S_MEM) return "memblk";
  if (IS_REC(ty))
  {
    int k = TYP(ty) - T_USER0;
    return k < c->L->ntypes ? c->L->types[k].name : "record";
  }
  if (STR(ty) == S_SET)
  {
    if (!(ty & G_GEN) && TYP(ty) == T_INT) return "range";
    sprintf(buf, "set of %s", TYP(ty) <= T_BOOL ? b[TYP(ty)] : "?");
    return buf;
  }
  if (STR(ty) == S_LIST) { sprintf(buf, "list of %s", TYP(ty) <= T_LINCTR ? b[TYP(ty)] : "..."); return buf; }
  if (STR(ty) == S_ARRAY) return "array";
  return "?";
}

static int basic_elem(int ty) { return ty >= T_INT && ty <= T_BOOL; }

/* static type of a type node; arrays fill sym's dimensions */
static int ty_of(Cx *c, Node *t, Sym *s, int infield)
{
  int e;
  switch (t->op)
  {
  case TB_INT: return T_INT;
  case TB_REAL: return T_REAL;
  case TB_STRING: return T_STRING;
  case TB_BOOL: return T_BOOL;
  case TB_MPVAR: return T_MPVAR;
  case TB_LINCTR: return T_LINCTR;
  case TB_RANGE: return S_SET | T_INT | G_DYN;
  case TB_SET:
    e = ty_of(c, t->a, NULL, infield);
    if (!basic_elem(e)) SEMERR(c, t->line, "invalid set element type");
    return S_SET | e | G_DYN | G_GEN;
  case TB_LIST:
    e = ty_of(c, t->a, NULL, infield);
    if (!basic_elem(e) && e != T_TEXT) SEMERR(c, t->line, "invalid list element type");
    return S_LIST | e;
  case TB_NAMED:
    e = find_rectype(c->L, t->name);
    if (e >= 0) return e;
    if (!strcmp(t->name, "text")) return T_TEXT;
    if (!strcmp(t->name, "memblk"))
    {
      if (!s || infield) SEMERR(c, t->line, "memblk not allowed here");
      return S_MEM;
    }
    if (!strcmp(t->name, "mpproblem"))
    {
      if (!s || infield) SEMERR(c, t->line, "a problem is declared on its own: P: mpproblem");
      return T_PROB;
    }
    SEMERR(c, t->line, "unknown type '%s'", t->name);
    break;
  case TB_ARRAY:
  {
    Node *ix;
    int d = 0;
    if (!s || infield) SEMERR(c, t->line, "array type not allowed here");
    e = ty_of(c, t->a, NULL, infield);
    if (STR(e)) SEMERR(c, t->line, "invalid array element type");
    /* index sets: a set name, a range or a set literal (types checked by chk_decl) */
    for (ix = t->args; ix; ix = ix->next)
    {
      if (d == MAXDIM) SEMERR(c, t->line, "too many dimensions");
      if (ix->k != K_NAME && ix->k != K_RANGE && ix->k != K_SETLIT)
        SEMERR(c, ix->line, "index set expected");
      d++;
    }
    s->dim = d;
    return S_ARRAY | e | (t->v.i ? G_DYN : 0);
  }
  }
  SEMERR(c, t->line, "invalid type");
  return TY_ERR;
}

/* ------------------------------------------------------------------------ */
/* expression checks                                                         */
/* ------------------------------------------------------------------------ */
static int chk_expr(Cx *c, Node *e);

static int chk_val(Cx *c, Node *e)
{
  int t = chk_expr(c, e);
  if (t == TY_CTR) SEMERR(c, e->line, "a constraint is not allowed here");
  if (t == T_NOT) SEMERR(c, e->line, "a value is expected");
  return t;
}

/* can a value of type 'from' be stored in / passed as 'to' */
static int assignable(int to, int from)
{
  if (to == S_MEM) return from == T_STRING;
  if (to == from) return 1;
  if (to == T_REAL && from == T_INT) return 1;
  if ((to == T_STRING && from == T_TEXT) || (to == T_TEXT && from == T_STRING)) return 1;
  if (to == T_LINCTR && (IS_NUM(from) || IS_LIN(from))) return 1;
  if (STR(to) == S_SET && STR(from) == S_SET && (TYP(to) == TYP(from) || !TYP(from))) return 1;
  if (STR(to) == S_LIST && STR(from) == S_LIST && (TYP(to) == TYP(from) || !TYP(from))) return 1;
  return 0;
}

static void mismatch(Cx *c, int line, int to, int from)
{
  char b1[64], b2[64];
  SEMERR(c, line, "type mismatch: %s expected, %s found", tyname(c, to, b1), tyname(c, from, b2));
}

static int set_elem_check(Cx *c, Node *e)
{
  int t;
  if (e->k == K_RANGE) return chk_expr(c, e);
  t = chk_val(c, e);
  if (STR(t) != S_SET) SEMERR(c, e->line, "a set is expected");
  return t;
}

/* domain of an iterator or of 'in': a set, a range or a list */
static int domain_check(Cx *c, Node *e)
{
  int t;
  if (e->k == K_RANGE) return chk_expr(c, e);
  t = chk_val(c, e);
  if (STR(t) != S_SET && STR(t) != S_LIST) SEMERR(c, e->line, "a set or a list is expected");
  return t;
}

static void chk_iters(Cx *c, Node *it)
{
  for (; it; it = it->next)
  {
    int t = domain_check(c, it->a);
    int el = TYP(t) ? TYP(t) : T_INT;
    it->sym = new_local(c, it->name, SY_LOCAL, el, it->line);
  }
}

static Proc *pick_proc(Cx *c, Sym *s, Node *args, int line)
{
  int ta[64], n = 0, pass;
  Node *a;
  Proc *p;
  for (a = args; a; a = a->next)
  {
    if (n == 64) SEMERR(c, line, "too many arguments");
    ta[n++] = chk_val(c, a);
  }
  for (pass = 0; pass < 2; pass++)
    for (p = s->proc; p; p = p->next)
    {
      int k, ok = p->nbpar == n;
      for (k = 0; ok && k < n; k++)
        ok = pass ? assignable(p->par[k]->ty, ta[k]) : p->par[k]->ty == ta[k];
      if (ok) return p;
    }
  SEMERR(c, line, "no version of '%s' takes these arguments", s->name);
  return NULL;
}

static int chk_builtin(Cx *c, Node *e, int bi)
{
  Node *a = e->args;
  int n = 0, t = 0;
  for (; a; a = a->next) n++;
  if (n != builtins[bi].nargs) SEMERR(c, e->line, "'%s' takes %d argument(s)", e->name, builtins[bi].nargs);
  e->op = builtins[bi].op;
  if (n) t = chk_val(c, e->args);
  switch (e->op)
  {
  case B_GETSIZE:
    if (STR(t) != S_SET && STR(t) != S_LIST && STR(t) != S_ARRAY && t != T_STRING && t != T_TEXT)
      SEMERR(c, e->line, "getsize: set, list, array or string expected");
    return T_INT;
  case B_STRLEN:
    if (t != T_STRING && t != T_TEXT) mismatch(c, e->line, T_STRING, t);
    return T_INT;
  case B_GETSOL: case B_GETACT:
    if (!IS_LIN(t)) SEMERR(c, e->line, "%s: mpvar or linctr expected", e->name);
    return T_REAL;
  case B_GETRCOST:
    if (t != T_MPVAR) mismatch(c, e->line, T_MPVAR, t);
    return T_REAL;
  case B_GETDUAL: case B_GETSLACK:
    if (t != T_LINCTR) mismatch(c, e->line, T_LINCTR, t);
    return T_REAL;
  case B_GETOBJVAL: return T_REAL;
  case B_GETPROBSTAT: return T_INT;
  case B_MINIMIZE: case B_MAXIMIZE:
    if (!IS_LIN(t) && !IS_NUM(t)) mismatch(c, e->line, T_LINCTR, t);
    return T_NOT;
  case B_FINALIZE:
    if (STR(t) != S_SET) SEMERR(c, e->line, "finalize: set expected");
    return T_NOT;
  }
  return TY_ERR;
}

static int chk_name(Cx *c, Node *e, int stmt)
{
  Sym *s = resolve(c, e->name);
  int bi;
  if (!s)
  {
    if (!strcmp(e->name, "returned") && c->curproc && c->curproc->ret) s = c->curproc->ret;
    else if ((bi = find_builtin(c, e->name)) >= 0)
    {
      e->k = stmt ? K_PCALL : K_BUILTIN;
      return chk_builtin(c, e, bi);
    }
    else SEMERR(c, e->line, "unknown identifier '%s'", e->name);
  }
  if (s->kind == SY_TYPE) SEMERR(c, e->line, "'%s' is a type", e->name);
  if (s->ty == T_PROB) SEMERR(c, e->line, "problem '%s' can only be used in 'with %s do'", e->name, e->name);
  if (s->kind == SY_PROC)
  {
    Proc *p = pick_proc(c, s, e->args, e->line);
    e->proc = p;
    e->k = stmt ? K_PCALL : K_FCALL;
    if (!stmt && !p->type) SEMERR(c, e->line, "procedure '%s' used as a value", e->name);
    return p->type;
  }
  if (e->k == K_CALL)
  {
    Node *a;
    int k = 0;
    if (STR(s->ty) != S_ARRAY) SEMERR(c, e->line, "'%s' is not an array or a routine", e->name);
    for (a = e->args; a; a = a->next, k++)
    {
      int t = chk_val(c, a);
      if (k < s->dim && !assignable(s->ixty[k], t)) mismatch(c, a->line, s->ixty[k], t);
    }
    if (k != s->dim) SEMERR(c, e->line, "'%s' has %d dimension(s)", e->name, s->dim);
    e->k = K_INDEX;
    e->sym = s;
    return TYP(s->ty);
  }
  e->sym = s;
  return s->ty;
}

static int chk_binop(Cx *c, Node *e)
{
  int a = chk_val(c, e->a), b, op = e->op;
  if (op == OP_IN)
  {
    b = domain_check(c, e->b);
    if (TYP(b) && !assignable(TYP(b), a)) mismatch(c, e->line, TYP(b), a);
    return T_BOOL;
  }
  b = chk_val(c, e->b);
  switch (op)
  {
  case OP_AND: case OP_OR:
    if (a != T_BOOL) mismatch(c, e->a->line, T_BOOL, a);
    if (b != T_BOOL) mismatch(c, e->b->line, T_BOOL, b);
    return T_BOOL;
  case OP_ADD: case OP_SUB: case OP_MUL:
    if (IS_NUM(a) && IS_NUM(b)) return a == T_INT && b == T_INT ? T_INT : T_REAL;
    if ((IS_LIN(a) && (IS_NUM(b) || (op != OP_MUL && IS_LIN(b)))) || (IS_LIN(b) && IS_NUM(a)))
      return T_LINCTR;
    if (op == OP_ADD && (a == T_STRING || a == T_TEXT) && (b == T_STRING || b == T_TEXT)) return T_STRING;
    if (STR(a) == S_SET && STR(b) == S_SET && (TYP(a) == TYP(b) || !TYP(a) || !TYP(b)))
      return S_SET | G_GEN | (TYP(a) ? TYP(a) : TYP(b));
    if (op == OP_ADD && STR(a) == S_LIST && STR(b) == S_LIST && (TYP(a) == TYP(b) || !TYP(a) || !TYP(b)))
      return S_LIST | (TYP(a) ? TYP(a) : TYP(b));
    break;
  case OP_DIV:
    if (IS_NUM(a) && IS_NUM(b)) return T_REAL;
    if (IS_LIN(a) && IS_NUM(b)) return T_LINCTR;
    break;
  case OP_IDIV: case OP_MOD:
    if (a == T_INT && b == T_INT) return T_INT;
    break;
  default:  /* comparisons */
    if ((IS_LIN(a) && (IS_NUM(b) || IS_LIN(b))) || (IS_LIN(b) && IS_NUM(a)))
    {
      if (op != OP_LE && op != OP_GE && op != OP_EQ)
        SEMERR(c, e->line, "a linear constraint takes <=, >= or =");
      return TY_CTR;
    }
    if (IS_NUM(a) && IS_NUM(b)) return T_BOOL;
    if ((a == T_STRING || a == T_TEXT) && (b == T_STRING || b == T_TEXT)) return T_BOOL;
    if (a == T_BOOL && b == T_BOOL && (op == OP_EQ || op == OP_NE)) return T_BOOL;
    break;
  }
  {
    char b1[64], b2[64];
    SEMERR(c, e->line, "operator not defined on %s and %s", tyname(c, a, b1), tyname(c, b, b2));
  }
  return TY_ERR;
}

static int chk_expr(Cx *c, Node *e)
{
  int t = TY_ERR;
  switch (e->k)
  {
  case K_LIT: case K_INDEX: case K_FCALL: case K_BUILTIN: t = e->ty; break;   /* already checked */
  case K_NAME: case K_CALL: t = chk_name(c, e, 0); break;
  case K_FIELD:
  {
    int rt = chk_val(c, e->a), k;
    TypeDef *td;
    if (!IS_REC(rt)) SEMERR(c, e->line, "'.%s' applied to a value that is not a record", e->name);
    td = &c->L->types[TYP(rt) - T_USER0];
    for (k = 0; k < td->nfields; k++)
      if (!strcmp(td->fields[k].name, e->name)) break;
    if (k == td->nfields) SEMERR(c, e->line, "record '%s' has no field '%s'", td->name, e->name);
    e->fld = k;
    t = td->fields[k].code;
    break;
  }
  case K_UNOP:
    t = chk_val(c, e->a);
    if (e->op == OP_NOT) { if (t != T_BOOL) mismatch(c, e->line, T_BOOL, t); }
    else if (IS_LIN(t)) t = T_LINCTR;
    else if (!IS_NUM(t)) mismatch(c, e->line, T_REAL, t);
    break;
  case K_BINOP: t = chk_binop(c, e); break;
  case K_SETLIT: case K_LISTLIT:
  {
    Node *a;
    int el = 0;
    for (a = e->args; a; a = a->next)
    {
      int at = chk_val(c, a);
      if (!basic_elem(at) && !(e->k == K_LISTLIT && at == T_TEXT))
        SEMERR(c, a->line, "invalid element");
      if (!el || (el == T_INT && at == T_REAL)) el = at;
      else if (!assignable(el, at)) mismatch(c, a->line, el, at);
    }
    t = e->k == K_SETLIT ? S_SET | G_GEN | el : S_LIST | el;
    break;
  }
  case K_RANGE:
    if ((t = chk_val(c, e->a)) != T_INT) mismatch(c, e->a->line, T_INT, t);
    if ((t = chk_val(c, e->b)) != T_INT) mismatch(c, e->b->line, T_INT, t);
    t = S_SET | T_INT;
    break;
  case K_SUM:
  {
    int nl = c->nloc, ns = c->nslots;
    chk_iters(c, e->args);
    t = chk_val(c, e->a);
    if (IS_LIN(t)) t = T_LINCTR;
    else if (!IS_NUM(t)) mismatch(c, e->a->line, T_REAL, t);
    c->nloc = nl;
    c->nslots = ns;
    break;
  }
  default:
    SEMERR(c, e->line, "invalid expression");
  }
  return e->ty = t;
}

/* constant expression: literals, constants, parameters, module constants */
static void chk_const(Cx *c, Node *e)
{
  switch (e->k)
  {
  case K_LIT: return;
  case K_NAME:
    if (e->sym && (e->sym->kind == SY_CONST || e->sym->kind == SY_PARAM || e->sym->kind == SY_MCONST)) return;
    break;
  case K_UNOP: chk_const(c, e->a); return;
  case K_BINOP: chk_const(c, e->a); chk_const(c, e->b); return;
  }
  SEMERR(c, e->line, "constant expression expected");
}

/* lvalues: global variables, array cells, record fields, 'returned', module parameters */
static int chk_lval(Cx *c, Node *e)
{
  int t;
  if (e->k == K_NAME || e->k == K_CALL)
  {
    t = chk_name(c, e, 0);
    if (e->k == K_NAME)
    {
      Sym *s = e->sym;
      if (!s || (s->kind != SY_VAR && s->kind != SY_LOCAL && s->kind != SY_MPAR) ||
          (s->kind == SY_LOCAL && s != (c->curproc ? c->curproc->ret : NULL)))
        SEMERR(c, e->line, "'%s' cannot be assigned", e->name);
      if (STR(t) == S_ARRAY) SEMERR(c, e->line, "an array cannot be assigned as a whole");
    }
    else if (e->k != K_INDEX) SEMERR(c, e->line, "'%s' cannot be assigned", e->name);
  }
  else if (e->k == K_FIELD)
  {
    chk_lval(c, e->a);
    t = chk_expr(c, e);
  }
  else
  {
    SEMERR(c, e->line, "invalid assignment");
    return TY_ERR;
  }
  if (t == T_MPVAR) SEMERR(c, e->line, "a decision variable cannot be assigned");
  return e->ty = t;
}

/* ------------------------------------------------------------------------ */
/* declarations and statements                                               */
/* ------------------------------------------------------------------------ */
static void chk_decl(Cx *c, Node *d)
{
  Lang *L = c->L;
  Sym *s;
  int t;
  switch (d->op)
  {
  case DK_PARAM:
    s = new_global(c, d->name, SY_PARAM, d->line);
    t = chk_val(c, d->b);
    if (!basic_elem(t) || !(d->b->k == K_LIT || (d->b->k == K_UNOP && d->b->a->k == K_LIT && IS_NUM(t))))
      SEMERR(c, d->line, "parameter '%s': a literal value is expected", d->name);
    s->ty = t;
    s->code = S_CONST | t;
    break;
  case DK_CONST:
    t = chk_val(c, d->b);
    chk_const(c, d->b);
    if (!basic_elem(t)) SEMERR(c, d->line, "constant '%s': integer, real, string or boolean expected", d->name);
    s = new_global(c, d->name, SY_CONST, d->line);
    s->ty = t;
    s->code = S_CONST | t;
    break;
  case DK_RECORD:
  {
    TypeDef *td;
    Node *f;
    int nf = 0, k;
    s = new_global(c, d->name, SY_TYPE, d->line);
    L->types = realloc(L->types, (L->ntypes + 1) * sizeof(TypeDef));
    td = &L->types[L->ntypes];
    memset(td, 0, sizeof(*td));
    td->num = T_USER0 + L->ntypes;
    td->name = d->name;
    td->expn = S_REC;
    for (f = d->args; f; f = f->next) nf++;
    td->fields = lang_alloc(L, (nf ? nf : 1) * sizeof(Field));
    for (f = d->args; f; f = f->next)
    {
      for (k = 0; k < td->nfields; k++)
        if (!strcmp(td->fields[k].name, f->name)) SEMERR(c, f->line, "duplicate field '%s'", f->name);
      t = ty_of(c, f->a, NULL, 1);
      if (t == T_MPVAR || t == T_LINCTR) SEMERR(c, f->line, "invalid field type");
      td->fields[td->nfields].name = f->name;
      td->fields[td->nfields].code = t;
      td->nfields++;
    }
    s->ty = td->num;
    s->code = td->num;
    L->ntypes++;
    break;
  }
  default:
  {
    Node *ty = d->a;
    s = new_global(c, d->name, SY_VAR, d->line);
    t = ty_of(c, ty, s, 0);
    if (STR(t) == S_ARRAY)
    {
      Node *ix;
      int k = 0;
      for (ix = ty->args; ix; ix = ix->next)
      {
        int it = set_elem_check(c, ix);
        s->ixty[k++] = TYP(it) ? TYP(it) : T_INT;
      }
    }
    s->ty = t;
    s->code = STR(t) ? t : S_REF | t;
    break;
  }
  }
  s->decl = d;
  s->isreq = d->v.i;
  s->ann = d->ann;
  d->sym = s;
}

static void chk_stmts(Cx *c, Node *s);

static void chk_stmt(Cx *c, Node *s)
{
  Node *a;
  int t, u;
  switch (s->k)
  {
  case K_DECL:
    if (c->curproc) SEMERR(c, s->line, "declarations are not allowed in routines");
    chk_decl(c, s);
    break;
  case K_ASSIGN:
    t = chk_lval(c, s->a);
    u = chk_expr(c, s->b);
    if (s->op == ':')
    {
      if (u == TY_CTR ? t != T_LINCTR : !assignable(t, u)) mismatch(c, s->line, t, u);
    }
    else
    {
      int ok;
      if (u == TY_CTR) mismatch(c, s->line, t, u);
      if (t == T_LINCTR) ok = IS_NUM(u) || IS_LIN(u);
      else if (IS_NUM(t)) ok = IS_NUM(u) && !(t == T_INT && u == T_REAL);
      else if (s->op == '+' && (t == T_STRING || t == T_TEXT)) ok = u == T_STRING || u == T_TEXT;
      else if (s->op == '+' && (STR(t) == S_SET || STR(t) == S_LIST)) ok = assignable(t, u);
      else ok = 0;
      if (!ok) SEMERR(c, s->line, "'%c=' not defined on these types", s->op);
    }
    break;
  case K_CTR:
    a = s->a;
    if (a->k == K_NAME || a->k == K_CALL)
    {
      Sym *y = resolve(c, a->name);
      if ((y && y->kind == SY_PROC) || (!y && find_builtin(c, a->name) >= 0))
      {
        chk_name(c, a, 1);
        s->k = K_PCALL;
        s->op = a->op;
        s->proc = a->k == K_PCALL ? a->proc : NULL;
        s->args = a->args;
        s->name = a->name;
        if (a->k == K_BUILTIN || (a->k == K_PCALL && !a->proc && a->op != B_MINIMIZE && a->op != B_MAXIMIZE &&
                                   a->op != B_FINALIZE))
          SEMERR(c, s->line, "'%s' is not a procedure", a->name);
        break;
      }
    }
    if (chk_expr(c, a) != TY_CTR) SEMERR(c, s->line, "statement expected");
    break;
  case K_FORALL:
  {
    int nl = c->nloc, ns = c->nslots;
    chk_iters(c, s->args);
    chk_stmts(c, s->a);
    c->nloc = nl;
    c->nslots = ns;
    break;
  }
  case K_WITH:
  {
    Sym *y = resolve(c, s->name);
    if (!y || y->kind != SY_VAR || y->ty != T_PROB) SEMERR(c, s->line, "'%s' is not a problem", s->name);
    s->sym = y;
    chk_stmts(c, s->a);
    break;
  }
  case K_IF:
    if ((t = chk_val(c, s->a)) != T_BOOL) mismatch(c, s->a->line, T_BOOL, t);
    chk_stmts(c, s->b);
    chk_stmts(c, s->c);
    break;
  case K_WRITE:
    for (a = s->args; a; a = a->next) chk_val(c, a);
    break;
  case K_READLN:
    for (a = s->args; a; a = a->next)
    {
      t = chk_lval(c, a);
      if (!basic_elem(t) && t != T_TEXT) SEMERR(c, a->line, "readln: a scalar is expected");
    }
    break;
  case K_EXIT:
    if ((t = chk_val(c, s->a)) != T_INT) mismatch(c, s->line, T_INT, t);
    break;
  case K_INIT:
    t = chk_val(c, s->a);
    if (t != T_STRING && t != T_TEXT) mismatch(c, s->a->line, T_STRING, t);
    for (a = s->args; a; a = a->next)
    {
      Sym *y = lang_find(c->L, a->name);
      if (!y) SEMERR(c, a->line, "unknown identifier '%s'", a->name);
      if (y->kind != SY_VAR && !(s->op && (y->kind == SY_CONST || y->kind == SY_PARAM)))
        SEMERR(c, a->line, "'%s' cannot be initialized", a->name);
      if (IS_LIN(y->ty) || (STR(y->ty) == S_ARRAY && IS_LIN(TYP(y->ty))))
        SEMERR(c, a->line, "'%s': decision variables and constraints cannot be initialized", a->name);
      if (y->ty == T_PROB) SEMERR(c, a->line, "'%s': a problem cannot be initialized", a->name);
      a->sym = y;
      if (a->a && (t = chk_val(c, a->a)) != T_STRING) mismatch(c, a->a->line, T_STRING, t);
    }
    break;
  default:
    SEMERR(c, s->line, "invalid statement");
  }
}

static void chk_stmts(Cx *c, Node *s)
{
  for (; s; s = s->next) chk_stmt(c, s);
}

/* signatures of all routines (parameters and results are basic types) */
static void chk_procsig(Cx *c, Node *d)
{
  Sym *s = lang_find(c->L, d->name);
  Proc *p, **pp;
  Node *a;
  int n = 0, k;
  char *pt;
  if (s && s->kind != SY_PROC) SEMERR(c, d->line, "'%s' is already defined", d->name);
  if (!s)
  {
    s = new_global(c, d->name, SY_PROC, d->line);
    s->ann = d->ann;
  }
  else if (d->ann.n)
  {
    Ann *x = lang_alloc(c->L, (s->ann.n + d->ann.n) * sizeof(Ann));
    if (s->ann.n) memcpy(x, s->ann.a, s->ann.n * sizeof(Ann));
    memcpy(x + s->ann.n, d->ann.a, d->ann.n * sizeof(Ann));
    s->ann.a = x;
    s->ann.n += d->ann.n;
  }
  p = lang_alloc(c->L, sizeof(Proc));
  p->name = d->name;
  p->def = d;
  p->body = d->b;
  p->sym = s;
  for (a = d->args; a; a = a->next) n++;
  p->nbpar = n;
  p->par = lang_alloc(c->L, (n + 1) * sizeof(Sym *));
  pt = lang_alloc(c->L, n + 1);
  for (a = d->args, k = 0; a; a = a->next, k++)
  {
    Sym *y = lang_alloc(c->L, sizeof(Sym));
    int t = ty_of(c, a->a, NULL, 1);
    static const char letters[] = "?irsbvl";
    if (t < T_INT || t > T_LINCTR) SEMERR(c, a->line, "parameter '%s': basic type expected", a->name);
    y->name = a->name;
    y->kind = SY_LOCAL;
    y->ty = t;
    y->code = S_REF | t;
    y->slot = k;
    p->par[k] = y;
    pt[k] = letters[t];
  }
  p->partyp = str_intern(pt);
  p->nslots = n;
  if (d->op)
  {
    int t = ty_of(c, d->a, NULL, 1);
    if (!basic_elem(t)) SEMERR(c, d->line, "function '%s': integer, real, string or boolean result expected", d->name);
    p->type = t;
    p->ret = lang_alloc(c->L, sizeof(Sym));
    p->ret->name = "returned";
    p->ret->kind = SY_LOCAL;
    p->ret->ty = t;
    p->ret->code = S_REF | t;
    p->ret->slot = n;
    p->nslots = n + 1;
  }
  for (pp = &s->proc; *pp; pp = &(*pp)->next)
  {
    Proc *q = *pp;
    int same = q->nbpar == p->nbpar;
    for (k = 0; same && k < n; k++) same = q->par[k]->ty == p->par[k]->ty;
    if (same) SEMERR(c, d->line, "'%s' is already defined with these parameters", d->name);
  }
  *pp = p;
  if (!s->code) s->code = S_PROC | p->type;
}

static void chk_procbody(Cx *c, Proc *p)
{
  int k;
  c->curproc = p;
  c->nloc = 0;
  for (k = 0; k < p->nbpar; k++) c->loc[c->nloc++] = p->par[k];
  c->nslots = c->maxslots = p->nslots;
  chk_stmts(c, p->body);
  p->nslots = c->maxslots;
  c->curproc = NULL;
  c->nloc = 0;
}

static void check(Cx *c)
{
  Lang *L = c->L;
  Node *u, *d;
  int n = 0, i;
  for (u = c->uses; u; u = u->next) n++;
  L->deps = calloc(n + 1, sizeof(char *));
  L->depver = calloc(n + 1, sizeof(int));
  for (u = c->uses; u; u = u->next)
  {
    int dso = dso_load(u->name);
    if (dso < 0) SEMERR(c, u->line, "unknown module '%s'", u->name);
    for (i = 0; i < L->ndeps; i++)
      if (!strcmp(L->deps[i], u->name)) break;
    if (i < L->ndeps) continue;
    L->depver[L->ndeps] = dso_version(dso);
    L->deps[L->ndeps++] = u->name;
    if (!strcmp(u->name, "mmxprs")) c->usexprs = 1;
  }
  add_msyms(c);
  for (d = c->procs; d; d = d->next) chk_procsig(c, d);
  c->nslots = c->maxslots = 0;
  chk_stmts(c, L->prog);
  L->mainslots = c->maxslots;
  for (i = 0; i < L->ngl; i++)
    if (L->gl[i]->kind == SY_PROC)
    {
      Proc *p;
      for (p = L->gl[i]->proc; p; p = p->next) chk_procbody(c, p);
    }
}

Lang *lang_build(const char *file, const char *src, int *rc)
{
  Cx *c = calloc(1, sizeof(Cx));
  Lang *L = calloc(1, sizeof(Lang));
  Lang *res = NULL;
  c->L = L;
  c->file = L->file = str_intern(file ? file : "");
  if (setjmp(c->jb) == 0)
  {
    lex(c, src);
    parse_model(c);
    check(c);
    L->brk = calloc(L->nlnd + 2, 1);
    *rc = 0;
    res = L;
  }
  else
  {
    *rc = c->rc;
    lang_free(L);
  }
  free(c->t);
  free(c->an);
  free(c);
  return res;
}

/* ------------------------------------------------------------------------ */
/* .bim files                                                                */
/* ------------------------------------------------------------------------ */
static int put_field(Stream *s, const char *key, const char *val)
{
  char h[64];
  size_t n = val ? strlen(val) : 0;
  snprintf(h, sizeof(h), "%s %lu\n", key, (unsigned long)n);
  if (io_write(s, h, strlen(h)) < 0) return -1;
  if (n && io_write(s, val, n) < 0) return -1;
  return io_write(s, "\n", 1);
}

static const char *get_field(const char **p, const char *end, const char *key)
{
  size_t kl = strlen(key), n;
  char *e, *v;
  if ((size_t)(end - *p) < kl + 2 || strncmp(*p, key, kl) || (*p)[kl] != ' ') return NULL;
  n = strtoul(*p + kl + 1, &e, 10);
  if (*e != '\n' || (size_t)(end - e - 1) < n + 1 || e[1 + n] != '\n') return NULL;
  v = malloc(n + 1);
  memcpy(v, e + 1, n);
  v[n] = 0;
  *p = e + 2 + n;
  return v;
}

/* reads the fields of a .bim held in buf; 0 ok, -1 not a .bim (strings are malloc'd) */
int lang_readbim(const char *buf, int len, int *date, const char **syscom, const char **usrcom,
                 const char **srcname, const char **text)
{
  const char *p = buf, *end = buf + len;
  char *e;
  size_t ml = strlen(BIM_MARKER);
  if (len < (int)ml || memcmp(buf, BIM_MARKER, ml)) return -1;
  p += ml;
  if (strncmp(p, "date ", 5)) return -1;
  *date = (int)strtol(p + 5, &e, 10);
  if (*e != '\n') return -1;
  p = e + 1;
  if (!(*syscom = get_field(&p, end, "syscom"))) return -1;
  if (!(*usrcom = get_field(&p, end, "usrcom"))) return -1;
  if (!(*srcname = get_field(&p, end, "source"))) return -1;
  if (!(*text = get_field(&p, end, "text"))) return -1;
  return 0;
}

/* reads a whole stream; NULL on failure */
char *lang_readall(Stream *s, int *len)
{
  size_t cap = 4096, n = 0;
  char *b = malloc(cap + 1);
  for (;;)
  {
    int r;
    if (cap - n < 1024) b = realloc(b, (cap *= 2) + 1);
    r = io_read(s, b + n, (int)(cap - n));
    if (r < 0) { free(b); return NULL; }
    if (r == 0) break;
    n += r;
  }
  b[n] = 0;
  *len = (int)n;
  return b;
}

XPRM_EXPORT int XPRMstub_compile(const char *options, const char *src, const char *dest, const char *usrcom)
{
  Stream *s;
  char *text, *dflt = NULL, syscom[256], date[64];
  int len, rc;
  Lang *L;
  time_t now = time(NULL);
  (void)options;
  if (!src)
  {
    err_printf(&g_envctx, "error: no source file given\n");
    return 1;
  }
  if (!(s = io_open(&g_envctx, src, 0)))
  {
    err_printf(&g_envctx, "%s(0): error: cannot open the source file: %s\n", src, io_lasterr() ? io_lasterr() : "");
    return 1;
  }
  text = lang_readall(s, &len);
  io_close(s);
  if (!text)
  {
    err_printf(&g_envctx, "%s(0): error: cannot read the source file\n", src);
    return 1;
  }
  L = lang_build(src, text, &rc);
  if (!L)
  {
    free(text);
    return rc;
  }
  if (!dest)
  {
    const char *slash = strrchr(src, '/'), *bs = strrchr(src, '\\'), *dot;
    if (bs && (!slash || bs > slash)) slash = bs;
    dot = strrchr(slash ? slash : src, '.');
    if (!dot) dot = src + strlen(src);
    dflt = malloc(dot - src + 5);
    memcpy(dflt, src, dot - src);
    strcpy(dflt + (dot - src), ".bim");
    dest = dflt;
  }
  snprintf(syscom, sizeof(syscom), "model %s version %d.%d.%d compiled from %s", L->name,
           L->version / 1000000, L->version / 1000 % 1000, L->version % 1000, src);
  lang_free(L);
  rc = 0;
  if (!(s = io_open(&g_envctx, dest, F_WRITE | F_BINARY)))
  {
    err_printf(&g_envctx, "%s(0): error: cannot write '%s': %s\n", src, dest, io_lasterr() ? io_lasterr() : "");
    rc = 3;
  }
  else
  {
    snprintf(date, sizeof(date), "date %ld\n", (long)now);
    if (io_write(s, BIM_MARKER, strlen(BIM_MARKER)) < 0 || io_write(s, date, strlen(date)) < 0 ||
        put_field(s, "syscom", syscom) < 0 || put_field(s, "usrcom", usrcom) < 0 ||
        put_field(s, "source", src) < 0 || put_field(s, "text", text) < 0)
      rc = 3;
    if (io_close(s) != 0) rc = 3;
    if (rc) err_printf(&g_envctx, "%s(0): error: error writing '%s'\n", src, dest);
  }
  free(dflt);
  free(text);
  return rc;
}
