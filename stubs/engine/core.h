/*
 * Engine stand-in: internal header shared by the files of stubs/engine.
 *
 * This is NOT the modelling engine. It is a plain stand-in written for this
 * project so that the C# library can run: it compiles and runs the small model
 * language of stubs/engine/README.md and answers the XPRM* entry points the library
 * calls. Everything here is our own design.
 *
 * Files and who owns what:
 *   env.c     environment, licence (always refused), paths, versions, modules (DSOs),
 *             I/O driver registry, XPRMni_regmodule
 *   io.c      streams: files, null:, cb:, registered drivers; default streams; messages
 *   data.c    values, sets, arrays, lists, records, types; their XPRM* entry points;
 *             the text data format and the XPRMcb_send* protocol; the XPRMni_* that the
 *             helper forwards its XPRMnifct_* to
 *   lang.c    lexer, parser, checks, .bim writing/reading (XPRMstub_compile)
 *   interp.c  running, debugger, procedures, initializations blocks
 *   model.c   model entry points (load, props, identifiers, parameters, procedures,
 *             annotations, dependencies, requirements, XPRMdbg_* queries)
 *   solve.c   linear expressions, constraints, GLPK, solution entry points
 *   mc.c      xprm_mc: XPRMcompmodsec, forwarding to XPRMstub_compile
 */
#ifndef STANDIN_CORE_H
#define STANDIN_CORE_H

#include <stddef.h>

#ifdef __GNUC__
#define XPRM_EXPORT __attribute__((visibility("default")))
#else
#define XPRM_EXPORT
#endif

/* ---- values: the 8-byte union of the C# XPRMalltypes ---- */
typedef union Val
{
  int i;            /* integer */
  double r;         /* real */
  int b;            /* boolean 0/1 */
  const char *s;    /* string: always from str_intern, never freed */
  void *p;          /* set, array, list, record, mpvar, linctr, text ... */
  size_t sz;
} Val;

/* ---- type codes (src/DllImports.cs, src/XPRMVarStruct.cs) ---- */
#define T_NOT     0
#define T_INT     1
#define T_REAL    2
#define T_STRING  3
#define T_BOOL    4
#define T_MPVAR   5
#define T_LINCTR  6
#define T_TEXT    0x10      /* native type 'text' of mmsystem (number is global) */
#define T_PROB    0x11      /* the problem type 'mpproblem' (number is global) */
#define T_PBXPRS  0x12      /* problem component of mmxprs: native type 'mpproblem.mmxprs' */
#define T_USER0   0x20      /* first number of a model's own types (records) */

#define S_CONST   0x0000
#define S_REF     0x1000
#define S_ARRAY   0x2000
#define S_SET     0x3000
#define S_LIST    0x4000
#define S_PROC    0x5000
#define S_MEM     0x7000
#define S_NTYP    0x9000
#define S_REC     0xA000
#define S_PROB    0xB000

#define G_DYN     0x20000   /* dynamic set / dynamic array */
#define G_GEN     0x40000   /* general set (not a range) */
#define F_FIN     0x80000   /* finalised set */

#define TYP(c)    ((c) & 0xFFF)
#define STR(c)    ((c) & 0x1F000)
#define GRP(c)    ((c) & 0x60000)

/* run results (src/XPRMRunResult.cs) */
#define RT_OK      0
#define RT_MATHERR 3
#define RT_ERROR   11
#define RT_IOERR   13
#define RT_STOP    128

/* stream open modes (src/DllImports.cs) */
#define F_BINARY  0x1
#define F_WRITE   0x2
#define F_APPEND  0x4
#define F_ERROR   0x8
#define F_LINBUF  0x10
#define F_INIT    0x20
#define F_SILENT  0x40

/* ---- types of a model ---- */
typedef struct Field
{
  const char *name;
  int code;                 /* full code of the field (e.g. T_INT, S_SET|T_STRING|G_DYN|G_GEN) */
} Field;

typedef struct TypeDef
{
  int num;                  /* >= T_USER0 */
  const char *name;
  int expn;                 /* S_REC (0xA000) for a record */
  int nfields;
  Field *fields;
} TypeDef;

/* ---- objects (never freed: the stand-in keeps memory until the process ends) ---- */
typedef struct Set
{
  int type;                 /* element TYP | G_DYN | G_GEN | F_FIN, STR 0 */
  int n, cap;
  Val *el;                  /* general sets: elements, index k stored at el[k-1] */
  int first;                /* general sets: 1; ranges: lowest value (index == value) */
} Set;

typedef struct Cell
{
  int *ndx;                 /* dim set indices */
  Val v;
} Cell;

typedef struct Array
{
  int type;                 /* S_ARRAY | element TYP | (G_DYN for dynamic arrays) */
  int elcode;               /* full code of an element (record type number, T_MPVAR, ...) */
  int dim;
  Set **sets;
  int n, cap;
  Cell *cells;              /* existing cells, sorted by index tuple */
} Array;

typedef struct List
{
  int type;                 /* S_LIST | element TYP (0: untyped) */
  int n, cap;
  int *codes;               /* each element's own full code */
  Val *v;
} List;

typedef struct Record
{
  TypeDef *t;
  Val *f;                   /* one value per field; collections/records as handles */
} Record;

typedef struct MPVar
{
  int num;                  /* column number, -1 before a solve */
  double sol, rcost;
} MPVar;

typedef struct LinCtr       /* a linear expression; a constraint when sense != 0 */
{
  int n, cap;
  MPVar **v;
  double *c;
  double cst;               /* expression is sum c[k]*v[k] + cst  (sense 0) */
  int sense;                /* 0 expression, 'L' <=, 'G' >=, 'E' = */
  int num;                  /* row number in the problem, -1 if none */
  double act, dual, slack;
} LinCtr;

typedef struct Text
{
  const char *s;
} Text;

typedef struct MemBlk       /* a memory block: this descriptor stays at one address */
{
  void *blkptr;             /* the bytes (NULL when empty) */
  unsigned int size;        /* 32 bits, as src/DllImports.cs XPRMmemblk */
} MemBlk;

/* ---- streams ---- */
typedef struct Stream Stream;

/* ---- modules (DSOs) ---- */
#define NDSOPAR 8           /* room for module parameter values in each model */

/* ---- models ---- */
typedef struct Model
{
  int number;               /* 1, 2, ... (0: the environment's own context) */
  const char *name;
  int version;              /* major*1000000+minor*1000+release */
  const char *syscom;       /* system comment written by the compiler */
  const char *usrcom;       /* user comment given to Compile */
  int size;                 /* size of the .bim in bytes */
  int date;                 /* compile date, seconds since 1970 */
  const char *srcname;      /* source file name as given to the compiler */
  const char *source;       /* model source text (kept in the .bim) */

  int ntypes;
  TypeDef *types;           /* record types, numbered T_USER0 + k */

  Val dsopar[NDSOPAR];      /* this model's values of the module parameters (env.c numbering) */

  Stream *defin, *defout, *deferr;  /* model-level default streams (NULL: environment's) */

  volatile int running;     /* 1 while a run is in progress */
  volatile int stopreq;     /* set by XPRMstoprunmod */
  void *dbgctx;             /* value passed to XPRMdbg_runmod for the current run */

  void *prob;               /* solve.c: problem state */
  void *lang;               /* lang.c/interp.c/model.c: symbols, code, run state */
} Model;

/* the context of I/O and messages outside any model (compiler, environment streams) */
extern Model g_envctx;

/* ======================================================================== */
/* env.c                                                                     */
/* ======================================================================== */
int env_active(void);                          /* XPRMinit done and not finished */
const char *env_workdir(void);                  /* "" = process cwd */
/* modules: the loaded-module table; built in: mmsystem, mmxprs; mmdotnet from the helper */
int dso_find(const char *name);                 /* index >= 0, or -1 */
int dso_load(const char *name);                 /* loads a built-in; index or -1 */
void dso_ref(const char *name, int delta);      /* a loaded model's reference: +1 or -1 */
const char *dso_name(int dso);
int dso_version(int dso);
int dso_param_find(const char *name, int *code); /* module parameter -> index in Model.dsopar, -1 */
void dso_param_defaults(Model *m);              /* fills m->dsopar with the defaults */
/* I/O driver registry (drivers of modules registered by XPRMni_regmodule) */
typedef struct IODrv
{
  const char *name;
  const char *module;
  const char *info;
  void *(*open)(void *ctx, int *mode, const char *fname, int *enc);
  int (*close)(void *ctx, void *h, int mode);
  int (*read)(void *ctx, void *h, char *buf, unsigned size);   /* bytes, 0 end, <0 error */
  int (*write)(void *ctx, void *h, char *buf, unsigned size);  /* nonzero ok, <0 error */
  int (*initfrom)(void *ctx, void *h, int nbrec, const char **labels, int *types, void **addrs, int *nbread);
  int (*initto)(void *ctx, void *h, int nbrec, const char **labels, int *types, void **addrs);
} IODrv;
const IODrv *iodrv_find(const char *name);      /* registered driver or NULL */
XPRM_EXPORT int XPRMni_regmodule(const char *name, int version, const IODrv *drvs, int ndrv);

/* ======================================================================== */
/* io.c                                                                      */
/* ======================================================================== */
/* name: "driver:rest" or a file; mode: F_* bits. NULL on failure (io_lasterr tells why).
   ctx is the model doing the I/O (&g_envctx outside models). */
Stream *io_open(Model *ctx, const char *name, int mode);
int io_close(Stream *s);                        /* 0 ok */
int io_read(Stream *s, char *buf, int n);       /* bytes read, 0 end, -1 error */
int io_write(Stream *s, const char *buf, int n);/* 0 ok, -1 error */
int io_printf(Stream *s, const char *fmt, ...);
int io_mode(Stream *s);                         /* mode after the driver's open */
/* initializations taken over by a driver (its open cleared F_INIT) */
int io_initfrom(Stream *s, int nbrec, const char **labels, int *types, void **addrs, int *nbread);
int io_initto(Stream *s, int nbrec, const char **labels, int *types, void **addrs);
const char *io_lasterr(void);
void io_seterr(const char *msg);                /* XPRMni_setioerrmsg */
/* default streams: which 0 input, 1 output, 2 error; model's own, else environment's,
   else the process's stdin/stdout/stderr */
Stream *io_def(Model *m, int which);
void io_model_close(Model *m);                  /* closes the model's own default streams */
void io_env_reset(void);                        /* XPRMfinish: closes the environment's streams */
/* messages on the error stream of m (or of the environment for &g_envctx / NULL) */
void err_printf(Model *m, const char *fmt, ...);

/* ======================================================================== */
/* data.c                                                                    */
/* ======================================================================== */
const char *str_intern(const char *s);          /* persistent copy (NULL -> NULL) */
TypeDef *type_get(Model *m, int num);           /* record type of m, or NULL */
Set *set_new(int type);
int set_add(Set *s, Val v);                     /* index of the new or existing element */
int set_find(Set *s, Val v);                    /* index, -1 if absent */
int set_get(Set *s, int ndx, Val *v);           /* 1 found, 0 not */
int set_size(Set *s);
int set_first(Set *s);
int set_last(Set *s);
void set_clear(Set *s);
void set_finalize(Set *s);                      /* fixed (F_FIN), no longer dynamic */
Array *arr_new(Model *m, int type, int elcode, int dim, Set **sets);
Val *arr_cell(Model *m, Array *a, const int *ndx, int create); /* NULL if absent and !create;
                                     dense arrays read absent cells as created defaults */
int arr_first(Array *a, int *ndx, int trueonly);   /* 0 = a first entry written */
int arr_next(Array *a, int *ndx, int trueonly);    /* 0 = advanced */
int arr_size(Array *a);                            /* true entries */
List *list_new(int type);
void list_append(List *l, int code, Val v);
void list_clear(List *l);
Record *rec_new(Model *m, TypeDef *t);
Text *text_new(const char *s);
Val val_new(Model *m, int code);     /* default value: 0, 0.0, "", false, or a new object */
Val val_copy(Model *m, int code, Val v);  /* deep copy of collections/records, same for scalars */
/* text of a value as writeln prints it (reals with realfmt of m); returns buf */
char *val_tostr(Model *m, int code, Val v, char *buf, int size);
/* initializations: the labelled entity of code 'code' at addr. addr convention (also for the
   addrs[] handed to drivers' initfrom/initto): a Val* when STR(code) is S_CONST or S_REF and
   TYP(code) is not a record type (so integer, real, string, boolean, mpvar, linctr, text);
   otherwise (sets, arrays, lists, records) the object handle itself. */
typedef struct CbInit CbInit;
CbInit *di_cbopen(Model *m, int code, void *addr);
int di_cbclose(CbInit *cb);                     /* 0 ok */
/* text data format through a stream: read labels / write labels; 0 ok, -1 error (message
   already on the error stream of m) */
int di_readblock(Model *m, Stream *s, int nbrec, const char **labels, int *types, void **addrs, int *nbread);
int di_writeblock(Model *m, Stream *s, int nbrec, const char **labels, int *types, void **addrs);

/* ======================================================================== */
/* solve.c                                                                   */
/* ======================================================================== */
MPVar *sv_newvar(Model *m);
LinCtr *le_new(void);
void le_addterm(LinCtr *e, MPVar *v, double c);
void le_addle(LinCtr *dst, const LinCtr *src, double f);   /* dst += f*src (terms and cst) */
void sv_setctr(Model *m, LinCtr *c, int sense);  /* c becomes a constraint of m's problem */
int sv_optimize(Model *m, LinCtr *obj, int maximize);     /* problem status bits */
double sv_objval(Model *m);
void sv_reset(Model *m);                         /* drops the problem (reset/unload) */
void *sv_newprob(Model *m);                      /* a problem of m besides the main problem */
void *sv_setcur(Model *m, void *pb);             /* makes pb (NULL: main) current; the old one */
int sv_probstat(Model *m);                       /* status bits of the current problem */

/* ======================================================================== */
/* lang.c / interp.c / model.c                                              */
/* ======================================================================== */
/* compile src (a stream name) to dest (NULL: beside the source, extension .bim);
   0 ok, 1 syntax error, 2 semantic error, 3 output not written */
int XPRMstub_compile(const char *options, const char *src, const char *dest, const char *usrcom);

/* ======================================================================== */
/* Built-in modules (env.c holds the tables, lang.c/interp.c the behaviour)  */
/* ======================================================================== */
/* mmsystem  version 1.0.0 (1000000), number 1
 *   constant  M_PI : real = 3.141592653589793
 *   type      text  (number T_TEXT, flags 0xDF = CREAT|DELET|TOSTR|FRSTR|PRTBL|COPY|APPND);
 *             a string assigned to a text converts; writeln prints its text
 *   function  strlen(s: string): integer          (partyp "s", nbpar 1, type T_INT)
 *   parameter realfmt : string = "%g"  (Model.dsopar[DSOPAR_REALFMT]; the format writeln
 *             and the data format use for reals; a model reads and assigns it by name)
 * mmxprs    version 1.0.0, number 2
 *   constant  OPTIMAL : integer = 2
 *   procedure minimize(l: linctr), maximize(l: linctr)  (partyp "l", nbpar 1, type 0)
 *   type      mpproblem.mmxprs  (number T_PBXPRS, flags 0x200 = PROB): its problem component
 *   parameter maxtime : integer = 0    (Model.dsopar[DSOPAR_MAXTIME]; GLPK time limit in
 *             seconds, 0 = none)
 * mmdotnet  registered by the helper through XPRMni_regmodule, number 3: drivers dotnet,
 *           dotnetraw; no constants, types, procedures or parameters.
 * Parameter type letters in partyp strings: i integer, r real, s string, b boolean,
 * v mpvar, l linctr.
 */
#define DSOPAR_REALFMT 0
#define DSOPAR_MAXTIME 1

/* ======================================================================== */
/* Native interface exported by xprm_rt for the helper (src/native): each    */
/* XPRMnifct_X of the helper calls XPRMni_X with the same arguments. ctx is  */
/* the Model* of the I/O (or &g_envctx).                                     */
/* ======================================================================== */
XPRM_EXPORT int XPRMni_getparam(void *ctx, int parnum, Val *val);          /* data.c */
XPRM_EXPORT int XPRMni_getsetsize(void *set);
XPRM_EXPORT int XPRMni_getsettype(void *set);
XPRM_EXPORT int XPRMni_getfirstsetndx(void *set);
XPRM_EXPORT int XPRMni_getlastsetndx(void *set);
XPRM_EXPORT int XPRMni_addelset(void *ctx, void *set, Val *v, int *ndx);
XPRM_EXPORT int XPRMni_getarrval(void *arr, int *ndx, Val *v);
XPRM_EXPORT void XPRMni_getarrsets(void *arr, void **sets);
XPRM_EXPORT int XPRMni_getarrdim(void *arr);
XPRM_EXPORT int XPRMni_getarrtype(void *arr);
XPRM_EXPORT int XPRMni_getarrsize(void *arr);
XPRM_EXPORT int XPRMni_getfirstarrentry(void *arr, int *ndx);
XPRM_EXPORT int XPRMni_getfirstarrtruentry(void *arr, int *ndx);
XPRM_EXPORT int XPRMni_getnextarrentry(void *arr, int *ndx);
XPRM_EXPORT int XPRMni_getnextarrtruentry(void *arr, int *ndx);
XPRM_EXPORT int XPRMni_cmpindices(int nbdim, int *a, int *b);
XPRM_EXPORT int XPRMni_setarrval(void *ctx, void *arr, int *ndx, Val *v);
XPRM_EXPORT int XPRMni_gettypeprop(void *ctx, int code, int what, Val *res);
XPRM_EXPORT const char *XPRMni_regstring(void *ctx, const char *s);
XPRM_EXPORT void *XPRMni_getelsetval(void *ctx, void *set, int ndx, Val *v);
XPRM_EXPORT void *XPRMni_newref(void *ctx, int code, void *arg);
XPRM_EXPORT void XPRMni_delref(void *ctx, int code, void *ref);
XPRM_EXPORT int XPRMni_getlistsize(void *list);
XPRM_EXPORT void *XPRMni_getnextlistelt(void *list, void *prev, int *type, Val *v);
XPRM_EXPORT int XPRMni_addellist(void *ctx, void *list, int code, Val *v);
XPRM_EXPORT void *XPRMni_getnextfield(void *ctx, void *prev, int code, const char **name, int *type, int *number);
XPRM_EXPORT void XPRMni_getfieldval(void *ctx, int code, void *rec, int num, Val *v);
XPRM_EXPORT int XPRMni_setfieldval(void *ctx, int code, void *rec, int num, Val *v);
XPRM_EXPORT void XPRMni_fnlset(void *ctx, void *set);
XPRM_EXPORT int XPRMni_beginarrinit(void *ctx, void *arr);
XPRM_EXPORT int XPRMni_endarrinit(void *ctx, void *arr, int status);
XPRM_EXPORT void *XPRMni_cbopen(void *ctx, int code, void *addr);  /* data.c: di_cbopen */
XPRM_EXPORT int XPRMni_cbclose(void *cb);                          /* data.c: di_cbclose */
XPRM_EXPORT void XPRMni_setioerrmsg(void *ctx, const char *msg, int code);  /* io.c */
XPRM_EXPORT void XPRMni_dispmsg(void *ctx, const char *text);               /* io.c */
XPRM_EXPORT void *XPRMni_getdbgctx(void *ctx);  /* io.c: dbgctx of the run owning ctx, or NULL */

#endif
