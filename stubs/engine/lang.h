/*
 * Engine stand-in (not the engine): private header of lang.c, interp.c and model.c.
 * The syntax tree, symbols, procedures and run state of a model of the small model
 * language described in stubs/engine/README.md.
 */
#ifndef STANDIN_LANG_H
#define STANDIN_LANG_H

#include "core.h"
#include <setjmp.h>

#define MAXDIM    8
#define MAXDEPTH  256

/* static types: the value part of an identifier code (scalars: TYP only; collections:
   S_SET/S_LIST/S_ARRAY with element TYP and GRP bits) plus these */
#define TY_CTR    0x100000          /* linear constraint (lhs - rhs with a sense) */
#define TY_ERR    (-1)
#define IS_LIN(t) ((t) == T_MPVAR || (t) == T_LINCTR)
#define IS_NUM(t) ((t) == T_INT || (t) == T_REAL)
#define IS_REC(t) (STR(t) == 0 && TYP(t) >= T_USER0)

typedef struct Node Node;
typedef struct Sym Sym;
typedef struct Proc Proc;

typedef struct Ann { const char *name, *val; } Ann;
typedef struct AnnList { int n; Ann *a; } AnnList;

/* node kinds */
enum
{
  /* expressions */
  K_LIT = 1,    /* literal v of type ty */
  K_NAME,       /* name: sym after the checks (or a builtin without arguments) */
  K_CALL,       /* name(args) before the checks; becomes K_INDEX, K_FCALL or K_BUILTIN */
  K_INDEX,      /* array cell sym(args) */
  K_FCALL,      /* call of proc with args */
  K_BUILTIN,    /* builtin op(args) */
  K_FIELD,      /* a.name -> field number fld */
  K_UNOP,       /* op a */
  K_BINOP,      /* a op b */
  K_SETLIT,     /* {args} */
  K_LISTLIT,    /* [args] */
  K_RANGE,      /* a..b */
  K_SUM,        /* sum(args: K_ITER) a */
  /* statements */
  K_ASSIGN,     /* a op b, op ':' '+' '-' */
  K_CTR,        /* a (TY_CTR) as a statement */
  K_PCALL,      /* procedure call: proc or builtin op, args */
  K_FORALL,     /* forall(args: K_ITER) body a */
  K_IF,         /* if a then b else c */
  K_WRITE,      /* write (op 0) / writeln (op 1) args */
  K_READLN,     /* readln args */
  K_INIT,       /* initializations from (op 0) / to (op 1) file a, items args (K_INITEM) */
  K_EXIT,       /* exit(a) */
  K_DECL,       /* declaration of name (op DK_*), type a, value b, fields args */
  K_WITH,       /* with name (sym: a problem) do a end-do */
  /* others */
  K_ITER,       /* name in a (sym: the index) */
  K_TYPE,       /* op TB_*, a element type, args index specs, name, v.i dynamic */
  K_INITEM,     /* name [as a] */
  K_PROCDEF,    /* procedure (op 0) / function (op 1) name, args params (K_DECL), a return type, b body */
  K_VERSION, K_USES
};

enum { DK_VAR = 1, DK_CONST, DK_RECORD, DK_PARAM };
enum { TB_INT = 1, TB_REAL, TB_STRING, TB_BOOL, TB_TEXT, TB_MPVAR, TB_LINCTR, TB_SET, TB_RANGE,
       TB_LIST, TB_ARRAY, TB_NAMED };

/* binary/unary operators (Node.op) */
enum { OP_ADD = 1, OP_SUB, OP_MUL, OP_DIV, OP_IDIV, OP_MOD, OP_EQ, OP_NE, OP_LT, OP_LE, OP_GT, OP_GE,
       OP_AND, OP_OR, OP_NOT, OP_NEG, OP_IN };

/* builtins (Node.op of K_BUILTIN / K_PCALL without proc) */
enum { B_GETSIZE = 1, B_GETSOL, B_GETOBJVAL, B_STRLEN, B_GETDUAL, B_GETSLACK, B_GETACT, B_GETRCOST,
       B_GETPROBSTAT, B_MINIMIZE, B_MAXIMIZE, B_FINALIZE };

struct Node
{
  int k, op, line, ty, lndx, tok, fld;
  const char *name;
  Val v;
  Node *a, *b, *c;
  Node *args;
  Node *next;
  Sym *sym;
  Proc *proc;
  AnnList ann;
};

/* symbol kinds */
enum { SY_VAR = 1, SY_CONST, SY_PARAM, SY_PROC, SY_TYPE, SY_LOCAL, SY_MCONST, SY_MPAR };

struct Sym
{
  const char *name;
  int kind;
  int ty;           /* static type */
  int code;         /* identifier code (XPRMfindident) */
  int isreq;        /* declared in a requirements block */
  AnnList ann;
  Node *decl;
  int slot;         /* locals: frame slot */
  Val v;            /* globals: current value */
  Proc *proc;       /* procedures: first overload */
  int dim;          /* arrays */
  int ixty[MAXDIM]; /* arrays: element type of each index set */
  int dsopar;       /* module parameters: index in Model.dsopar */
};

struct Proc
{
  const char *name;
  const char *partyp;
  int nbpar;
  int type;         /* return type (static), 0 for a procedure */
  Sym **par;
  Sym *ret;         /* 'returned' */
  int nslots;
  Node *def;
  Node *body;
  Proc *next;       /* next overload */
  Sym *sym;
  int checked;
};

typedef struct Frame { Val *slots; int lndx; Proc *proc; } Frame;

typedef int (*DbgCb)(void *dbgctx, int vmstat, int lindex);

typedef struct Run
{
  Model *m;
  struct Lang *L;
  jmp_buf jb;
  int status, result;
  Frame fr[MAXDEPTH];
  int depth;
  DbgCb cb;
  void *dbgctx;
  int dmode, ddepth, dtarget;
  int probstat;
} Run;

typedef struct Lang
{
  void *pool;
  const char *file;       /* source name */
  const char *name;
  int version;
  Node *prog;             /* top-level statements and declarations, in order */
  Sym **gl; int ngl, capgl;   /* global symbols in declaration order */
  TypeDef *types; int ntypes;
  AnnList gann;           /* model-level annotations */
  const char **deps; int ndeps;
  int *depver;
  Node **lnd; int nlnd, caplnd;   /* line index -> statement, lnd[1..nlnd] */
  volatile unsigned char *brk;
  int mainslots;
  Run *run;               /* the run in progress */
  /* readln buffer */
  Stream *ins; char *inb; int inlen, inpos, incap;
} Lang;

/* lang.c */
void *lang_alloc(Lang *L, size_t n);
Lang *lang_build(const char *file, const char *src, int *rc);   /* parse and check; NULL + rc */
void lang_free(Lang *L);
Sym *lang_find(Lang *L, const char *name);                       /* global symbol or NULL */
char *lang_readall(Stream *s, int *len);                         /* whole stream, malloc'd */
int lang_readbim(const char *buf, int len, int *date, const char **syscom, const char **usrcom,
                 const char **srcname, const char **text);       /* 0 ok, -1 not a .bim */

/* interp.c */
int run_model(Model *m, int *result, const char *parlist, DbgCb cb, void *dbgctx);
void run_resetvals(Model *m);   /* objects dropped, scalars and parameters to their defaults */

#endif
