/*
 * Engine stand-in: solve.c -- linear expressions, constraints, the LP solve with GLPK and
 * the solution entry points.
 *
 * This file is part of the plain stand-in written for this project (see core.h and
 * stubs/engine/README.md); it is NOT the modelling engine. Everything here is our own design,
 * written from the C# callers in src/ and the project's docs.
 *
 * What it does:
 *   - MPVar / LinCtr objects: sv_newvar registers a decision variable in the problem state of
 *     its model (Model.prob, a Prob below); le_new / le_addterm / le_addle build linear
 *     expressions  sum c_k v_k + cst  (duplicate variables are merged).
 *   - sv_setctr turns an expression into the constraint  sum c_k v_k + cst  <=|>=|=  0  of the
 *     model's problem, in order of first registration; calling it again updates it. After a
 *     solve, any such change sets the "modified" bit (0x10) of the problem status.
 *   - sv_optimize builds a GLPK problem from every variable (bounds >= 0, one column each, in
 *     creation order) and every registered constraint (one row each, in registration order),
 *     runs the primal simplex and stores the solution in the objects:
 *       MPVar.num  column number (0-based) in the last solved problem, -1 if not part of it
 *       MPVar.sol, MPVar.rcost  primal value and reduced cost
 *       LinCtr.num  row number (0-based) in the last solved problem, -1 if not part of it
 *       LinCtr.act  value of the linear part  sum c_k v_k
 *       LinCtr.slack  rhs - act, with rhs = -cst
 *       LinCtr.dual  dual value of the row
 *     Status bits (src/XPRMProblemStatus.cs): 0x03 optimal with solution, 0x06 infeasible,
 *     0x08 unbounded, 0x04 unfinished (time limit of module parameter maxtime; | 0x01 when a
 *     feasible point is available), 0x0a other. When no solution is available all values are
 *     0 (slack then is rhs).
 *   - Entry points XPRMgetprobstat, XPRMgetobjval, XPRMgetvsol, XPRMgetrcost, XPRMgetvarnum,
 *     XPRMgetact, XPRMgetcsol, XPRMgetdual, XPRMgetslack, XPRMgetctrnum, XPRMexportprob
 *     (GLPK's LP writer), XPRMselectprob, XPRMgetnextpbcomp.
 *
 * Meaning chosen for the constraint values (LinCtr c = sum c_k v_k + cst):
 *   XPRMgetact   = sum c_k sol_k            (the linear part, constant excluded)
 *   XPRMgetcsol  = act + cst                (the value of the whole expression)
 *   XPRMgetslack = rhs - act = -cst - act   (>= 0 on a satisfied <= constraint)
 *   XPRMgetdual  = the row's dual value
 *   XPRMgetctrnum = row number in the last solve, -1 if none.
 *   For a LinCtr that was no row of the last solve (a plain expression such as an objective,
 *   or a constraint added after the solve) act is evaluated from the variables' current
 *   solution values, dual is 0, slack is rhs - act for a constraint and 0 for an expression.
 *   A NULL ctr gives 0 (and -1 for the number).
 *
 * XPRMexportprob writes the current problem (all registered constraints, also those added
 * after the last solve; with obj == 1 the objective and direction of the last solve, else a
 * zero objective) with GLPK's LP writer to a temporary file, then copies it to fname: a plain
 * file name (relative names are taken from env_workdir() when that is not empty), a
 * "driver:name" stream opened through io_open, or the model's output stream when fname is
 * NULL or empty. Columns are named x_1, x_2 ... (column number + 1) and rows r_1, r_2 ...
 * (row number + 1); the objective's constant appears as a comment (GLPK's writer). Options
 * are not interpreted. Returns 0, 11 (no constraint and no objective yet) or 13 (writing
 * failed).
 *
 * Problem instances: Model.prob is the main problem; the problems declared `P: mpproblem`
 * (sv_newprob, the handle is the Prob) are listed in it, with the current one. Constraints
 * are registered in the current problem (a constraint already in a problem stays there),
 * and a solve solves the current problem. Each problem keeps a copy of its last solution
 * (values of its columns and rows); the MPVar/LinCtr objects hold those of the current
 * problem only: sv_setcur (with P do ... end-do, XPRMselectprob) resets the objects of the
 * old current problem and loads the copy of the new one. XPRMgetprobstat, XPRMgetobjval,
 * the solution entry points and XPRMexportprob thus read the current problem.
 * XPRMgetnextpbcomp lists the base problem (0), then the native types flagged 0x200 of the
 * modules the model uses (mmxprs: mpproblem.mmxprs).
 *
 * Not done: the "objective modified" bit 0x20 is never set (objectives are not tracked);
 * a run cannot be stopped during the simplex (only maxtime limits it).
 *
 * Objects are never freed (core.h convention); sv_reset only drops the problem state.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <math.h>
#include <setjmp.h>
#include <unistd.h>
#include <glpk.h>

#include "core.h"

/* problem status bits (src/DllImports.cs XPRM_PB*) */
#define PB_SOL  0x01
#define PB_OPT  0x02
#define PB_UNF  0x04
#define PB_INF  0x06
#define PB_UNB  0x08
#define PB_OTH  0x0a
#define PB_CHG  0x10
#define PB_OBJ  0x20

/* return codes of XPRMexportprob (src/XPRMModel.cs ExportProblem) */
#define EXP_NOPROB 11
#define EXP_IOERR  13

/* ------------------------------------------------------------------------ */
/* small helpers                                                             */
/* ------------------------------------------------------------------------ */
static void *sv_realloc(void *p, size_t n)
{
  void *q = realloc(p, n ? n : 1);
  if (q == NULL)
  {
    fprintf(stderr, "engine stand-in: out of memory\n");
    abort();
  }
  return q;
}

static double nz(double v)       /* no negative zero in results */
{
  return v == 0.0 ? 0.0 : v;
}

/* pointer -> index map (open addressing, no removal) */
typedef struct PMap
{
  int cap, n;
  const void **k;
  int *v;
} PMap;

static unsigned pm_hash(const void *p, int cap)
{
  uintptr_t x = (uintptr_t)p;
  x ^= x >> 17;
  x *= (uintptr_t)0x9E3779B97F4A7C15ull;
  x ^= x >> 29;
  return (unsigned)(x & (uintptr_t)(cap - 1));
}

static int pm_find(const PMap *pm, const void *p)
{
  unsigned h;
  if (pm->cap == 0 || p == NULL)
    return -1;
  for (h = pm_hash(p, pm->cap); pm->k[h] != NULL; h = (h + 1) & (pm->cap - 1))
    if (pm->k[h] == p)
      return pm->v[h];
  return -1;
}

static void pm_put(PMap *pm, const void *p, int v);

static void pm_grow(PMap *pm)
{
  PMap old = *pm;
  int i;
  pm->cap = old.cap ? old.cap * 2 : 64;
  pm->n = 0;
  pm->k = calloc((size_t)pm->cap, sizeof *pm->k);
  pm->v = calloc((size_t)pm->cap, sizeof *pm->v);
  if (pm->k == NULL || pm->v == NULL)
  {
    fprintf(stderr, "engine stand-in: out of memory\n");
    abort();
  }
  for (i = 0; i < old.cap; i++)
    if (old.k[i] != NULL)
      pm_put(pm, old.k[i], old.v[i]);
  free(old.k);
  free(old.v);
}

static void pm_put(PMap *pm, const void *p, int v)
{
  unsigned h;
  if ((pm->n + 1) * 2 > pm->cap)
    pm_grow(pm);
  for (h = pm_hash(p, pm->cap); pm->k[h] != NULL; h = (h + 1) & (pm->cap - 1))
    if (pm->k[h] == p)
    {
      pm->v[h] = v;
      return;
    }
  pm->k[h] = p;
  pm->v[h] = v;
  pm->n++;
}

static void pm_free(PMap *pm)
{
  free(pm->k);
  free(pm->v);
  memset(pm, 0, sizeof *pm);
}

/* ------------------------------------------------------------------------ */
/* problem state of a model                                                  */
/* ------------------------------------------------------------------------ */
typedef struct Prob
{
  int nvars, capv;
  MPVar **vars;             /* all decision variables, creation order = column order */
  PMap vmap;                /* MPVar* -> index in vars */
  int nctrs, capc;
  LinCtr **ctrs;            /* registered constraints, registration order */
  PMap cmap;                /* LinCtr* -> index in ctrs */
  int status;               /* PB_* bits; 0 before any solve */
  int solved;               /* a solve happened */
  double objval;            /* objective value of the last solve (constant included) */
  int hasobj;               /* an objective was given to a solve */
  int maximize;             /* direction of the last solve */
  LinCtr obj;               /* copy of the objective of the last solve */
  int nsv, nsc;             /* copy of the last solution: vars[0..nsv-1], ctrs[0..nsc-1] */
  double *vsol, *vrc;
  int *cnum;
  double *cact, *cdual, *cslack;
  struct Prob **pbs;        /* main problem only: the model's other problems */
  int npbs, cappbs;
  struct Prob *cur;         /* main problem only: the current problem (NULL: main) */
} Prob;

static Prob *__attribute__((noinline)) prob_get(Model *m)
{
  Prob *p;
  if (m == NULL)
    return NULL;
  if (m->prob != NULL)
    return (Prob *)m->prob;
  p = calloc(1, sizeof *p);
  if (p == NULL)
  {
    fprintf(stderr, "engine stand-in: out of memory\n");
    abort();
  }
  p->obj.num = -1;
  m->prob = p;
  return p;
}

/* the current problem of m (allocated on demand), or NULL */
static Prob *cur_get(Model *m)
{
  Prob *p = prob_get(m);
  return (p != NULL && p->cur != NULL) ? p->cur : p;
}

/* the current problem of m if m has a problem state, else NULL */
static Prob *cur_peek(Model *m)
{
  Prob *p = m != NULL ? (Prob *)m->prob : NULL;
  return (p != NULL && p->cur != NULL) ? p->cur : p;
}

static int prob_addvar(Prob *p, MPVar *v)
{
  int k = pm_find(&p->vmap, v);
  if (k >= 0)
    return k;
  if (p->nvars == p->capv)
  {
    p->capv = p->capv ? p->capv * 2 : 16;
    p->vars = sv_realloc(p->vars, (size_t)p->capv * sizeof *p->vars);
  }
  k = p->nvars++;
  p->vars[k] = v;
  pm_put(&p->vmap, v, k);
  return k;
}

static void mark_changed(Prob *p)
{
  if (p->solved)
    p->status |= PB_CHG;
}

/* ------------------------------------------------------------------------ */
/* linear expressions                                                        */
/* ------------------------------------------------------------------------ */
MPVar *sv_newvar(Model *m)
{
  MPVar *v = calloc(1, sizeof *v);
  Prob *p;
  if (v == NULL)
  {
    fprintf(stderr, "engine stand-in: out of memory\n");
    abort();
  }
  v->num = -1;
  p = prob_get(m);
  if (p != NULL)
    prob_addvar(p, v);
  return v;
}

LinCtr *le_new(void)
{
  LinCtr *e = calloc(1, sizeof *e);
  if (e == NULL)
  {
    fprintf(stderr, "engine stand-in: out of memory\n");
    abort();
  }
  e->num = -1;
  return e;
}

void le_addterm(LinCtr *e, MPVar *v, double c)
{
  int k;
  if (e == NULL || v == NULL || c == 0.0)
    return;
  /* merge with an existing term of v (the last term first: the usual case in sums) */
  for (k = e->n - 1; k >= 0; k--)
    if (e->v[k] == v)
    {
      e->c[k] += c;
      if (e->c[k] == 0.0)
      {
        /* the term cancelled out: drop it */
        memmove(e->v + k, e->v + k + 1, (size_t)(e->n - k - 1) * sizeof *e->v);
        memmove(e->c + k, e->c + k + 1, (size_t)(e->n - k - 1) * sizeof *e->c);
        e->n--;
      }
      return;
    }
  if (e->n == e->cap)
  {
    e->cap = e->cap ? e->cap * 2 : 4;
    e->v = sv_realloc(e->v, (size_t)e->cap * sizeof *e->v);
    e->c = sv_realloc(e->c, (size_t)e->cap * sizeof *e->c);
  }
  e->v[e->n] = v;
  e->c[e->n] = c;
  e->n++;
}

void le_addle(LinCtr *dst, const LinCtr *src, double f)
{
  int k, n;
  if (dst == NULL || src == NULL || f == 0.0)
    return;
  if (dst == src)
  {
    /* dst += f*dst: scale */
    double g = 1.0 + f;
    if (g == 0.0)
    {
      dst->n = 0;
      dst->cst = 0.0;
      return;
    }
    for (k = 0; k < dst->n; k++)
      dst->c[k] *= g;
    dst->cst *= g;
    return;
  }
  n = src->n;
  for (k = 0; k < n; k++)
    le_addterm(dst, src->v[k], f * src->c[k]);
  dst->cst += f * src->cst;
}

void sv_setctr(Model *m, LinCtr *c, int sense)
{
  Prob *p = cur_get(m), *mp = prob_get(m);
  int k, i;
  if (p == NULL || c == NULL)
    return;
  c->sense = sense;
  k = pm_find(&p->cmap, c);
  /* a constraint of another problem of m stays in that problem */
  for (i = -1; k < 0 && i < mp->npbs; i++)
  {
    Prob *o = i < 0 ? mp : mp->pbs[i];
    if (o != p && (k = pm_find(&o->cmap, c)) >= 0)
      p = o;
  }
  if (k < 0)
  {
    if (sense == 0)
      return;               /* a plain expression: not part of the problem */
    if (p->nctrs == p->capc)
    {
      p->capc = p->capc ? p->capc * 2 : 16;
      p->ctrs = sv_realloc(p->ctrs, (size_t)p->capc * sizeof *p->ctrs);
    }
    k = p->nctrs++;
    p->ctrs[k] = c;
    pm_put(&p->cmap, c, k);
  }
  /* a registered constraint turned back into an expression (sense 0) stays in the list
     but gives no row */
  mark_changed(p);
}

/* ------------------------------------------------------------------------ */
/* GLPK                                                                      */
/* ------------------------------------------------------------------------ */
/* GLPK ends the process on a usage error unless a hook leaves through longjmp */
static __thread jmp_buf *sv_glpk_jb;

static void sv_glpk_hook(void *info)
{
  (void)info;
  if (sv_glpk_jb != NULL)
    longjmp(*sv_glpk_jb, 1);
}

static int finite_le(const LinCtr *e)
{
  int k;
  if (!isfinite(e->cst))
    return 0;
  for (k = 0; k < e->n; k++)
    if (!isfinite(e->c[k]))
      return 0;
  return 1;
}

/* Work space of build(): acc[j] accumulates the coefficient of column j (1-based), pos[j] is
   the place of j in ind[] (0: not listed yet). */
typedef struct Work
{
  double *acc;
  int *pos;
  int *ind;                 /* ind[1..n] */
  double *val;              /* val[1..n] */
} Work;

/* merged nonzero coefficients of e in w->ind/w->val[1..]; returns their number */
static int gather(Prob *p, const LinCtr *e, Work *w)
{
  int k, n = 0, j, t, r = 0;
  for (k = 0; k < e->n; k++)
  {
    j = pm_find(&p->vmap, e->v[k]);
    if (j < 0)
      continue;             /* cannot happen: prepare() registered every variable */
    j++;
    if (w->pos[j] == 0)
    {
      w->ind[++n] = j;
      w->pos[j] = n;
      w->acc[j] = 0.0;
    }
    w->acc[j] += e->c[k];
  }
  for (t = 1; t <= n; t++)
  {
    j = w->ind[t];
    w->pos[j] = 0;
    if (w->acc[j] != 0.0)
    {
      r++;
      w->ind[r] = j;
      w->val[r] = w->acc[j];
    }
  }
  return r;
}

/* Builds the GLPK problem of p (must be called under the error hook). rows[i] receives the
   index in p->ctrs of row i+1. obj may be NULL (zero objective). */
static glp_prob *build(Model *m, Prob *p, const LinCtr *obj, int maximize, int *rows, int *nrows)
{
  glp_prob *lp = glp_create_prob();
  int ncols = p->nvars, i, j, nr = 0, n;
  Work w;
  w.acc = sv_realloc(NULL, ((size_t)ncols + 1) * sizeof *w.acc);
  w.pos = calloc((size_t)ncols + 1, sizeof *w.pos);
  w.ind = sv_realloc(NULL, ((size_t)ncols + 1) * sizeof *w.ind);
  w.val = sv_realloc(NULL, ((size_t)ncols + 1) * sizeof *w.val);
  if (w.pos == NULL)
  {
    fprintf(stderr, "engine stand-in: out of memory\n");
    abort();
  }
  if (m != NULL && m->name != NULL && m->name[0] != '\0' && strchr(m->name, '*') == NULL
      && strlen(m->name) < 200)
    glp_set_prob_name(lp, m->name);
  glp_set_obj_dir(lp, maximize ? GLP_MAX : GLP_MIN);
  if (ncols > 0)
    glp_add_cols(lp, ncols);
  for (j = 1; j <= ncols; j++)
    glp_set_col_bnds(lp, j, GLP_LO, 0.0, 0.0);
  if (obj != NULL)
  {
    n = gather(p, obj, &w);
    for (i = 1; i <= n; i++)
      glp_set_obj_coef(lp, w.ind[i], w.val[i]);
    glp_set_obj_coef(lp, 0, obj->cst);   /* constant term */
  }
  for (i = 0; i < p->nctrs; i++)
    if (p->ctrs[i]->sense != 0)
      rows[nr++] = i;
  if (nr > 0)
    glp_add_rows(lp, nr);
  for (i = 0; i < nr; i++)
  {
    const LinCtr *c = p->ctrs[rows[i]];
    double rhs = nz(-c->cst);
    switch (c->sense)
    {
      case 'L': glp_set_row_bnds(lp, i + 1, GLP_UP, 0.0, rhs); break;
      case 'G': glp_set_row_bnds(lp, i + 1, GLP_LO, rhs, 0.0); break;
      case 'E': glp_set_row_bnds(lp, i + 1, GLP_FX, rhs, rhs); break;
      default:  glp_set_row_bnds(lp, i + 1, GLP_FR, 0.0, 0.0); break;
    }
    n = gather(p, c, &w);
    if (n > 0)
    {
      /* GLPK lists a row's elements in reverse order of insertion: reverse them so that
         the LP file shows the terms in the order of the expression */
      int a, b;
      for (a = 1, b = n; a < b; a++, b--)
      {
        int ti = w.ind[a];
        double tv = w.val[a];
        w.ind[a] = w.ind[b], w.val[a] = w.val[b];
        w.ind[b] = ti, w.val[b] = tv;
      }
      glp_set_mat_row(lp, i + 1, n, w.ind, w.val);
    }
  }
  free(w.acc);
  free(w.pos);
  free(w.ind);
  free(w.val);
  *nrows = nr;
  return lp;
}

/* registers the variables used in constraints or in obj that are not in the problem yet
   (objects made without sv_newvar) and checks that all numbers are finite */
static int prepare(Prob *p, const LinCtr *obj)
{
  int i, k, ok = 1;
  for (i = 0; i < p->nctrs; i++)
  {
    const LinCtr *c = p->ctrs[i];
    if (c->sense == 0)
      continue;
    for (k = 0; k < c->n; k++)
      prob_addvar(p, c->v[k]);
    if (!finite_le(c))
      ok = 0;
  }
  if (obj != NULL)
  {
    for (k = 0; k < obj->n; k++)
      prob_addvar(p, obj->v[k]);
    if (!finite_le(obj))
      ok = 0;
  }
  return ok;
}

static double eval_lin(const LinCtr *c)
{
  double s = 0.0;
  int k;
  for (k = 0; k < c->n; k++)
    s += c->c[k] * c->v[k]->sol;
  return s;
}

static void copy_obj(Prob *p, const LinCtr *obj)
{
  LinCtr *o = &p->obj;
  o->n = 0;
  o->cst = 0.0;
  o->sense = 0;
  o->num = -1;
  if (obj == NULL || obj == o)
    return;
  if (obj->n > o->cap)
  {
    o->cap = obj->n;
    o->v = sv_realloc(o->v, (size_t)o->cap * sizeof *o->v);
    o->c = sv_realloc(o->c, (size_t)o->cap * sizeof *o->c);
  }
  if (obj->n > 0)
  {
    memcpy(o->v, obj->v, (size_t)obj->n * sizeof *o->v);
    memcpy(o->c, obj->c, (size_t)obj->n * sizeof *o->c);
  }
  o->n = obj->n;
  o->cst = obj->cst;
}

/* keeps the solution held by the objects of p as p's copy */
static void save_sol(Prob *p)
{
  int j, i;
  p->nsv = p->nvars;
  p->nsc = p->nctrs;
  p->vsol = sv_realloc(p->vsol, ((size_t)p->nsv + 1) * sizeof *p->vsol);
  p->vrc = sv_realloc(p->vrc, ((size_t)p->nsv + 1) * sizeof *p->vrc);
  p->cnum = sv_realloc(p->cnum, ((size_t)p->nsc + 1) * sizeof *p->cnum);
  p->cact = sv_realloc(p->cact, ((size_t)p->nsc + 1) * sizeof *p->cact);
  p->cdual = sv_realloc(p->cdual, ((size_t)p->nsc + 1) * sizeof *p->cdual);
  p->cslack = sv_realloc(p->cslack, ((size_t)p->nsc + 1) * sizeof *p->cslack);
  for (j = 0; j < p->nsv; j++)
  {
    p->vsol[j] = p->vars[j]->sol;
    p->vrc[j] = p->vars[j]->rcost;
  }
  for (i = 0; i < p->nsc; i++)
  {
    LinCtr *c = p->ctrs[i];
    p->cnum[i] = c->num;
    p->cact[i] = c->act;
    p->cdual[i] = c->dual;
    p->cslack[i] = c->slack;
  }
}

/* the objects of p get p's copy of its solution (load), or no solution (!load) */
static void load_sol(Prob *p, int load)
{
  int j, i;
  for (j = 0; j < p->nvars; j++)
  {
    MPVar *v = p->vars[j];
    int has = load && j < p->nsv;
    v->num = has ? j : -1;
    v->sol = has ? p->vsol[j] : 0.0;
    v->rcost = has ? p->vrc[j] : 0.0;
  }
  for (i = 0; i < p->nctrs; i++)
  {
    LinCtr *c = p->ctrs[i];
    int has = load && i < p->nsc;
    c->num = has ? p->cnum[i] : -1;
    c->act = has ? p->cact[i] : 0.0;
    c->dual = has ? p->cdual[i] : 0.0;
    c->slack = has ? p->cslack[i] : 0.0;
  }
}

int sv_optimize(Model *m, LinCtr *obj, int maximize)
{
  Prob *p = cur_get(m);
  jmp_buf jb;
  glp_prob *volatile lp = NULL;
  int *volatile rows = NULL;
  volatile int status = PB_OTH;
  volatile int havesol = 0;
  volatile int oldterm = GLP_ON;
  int nr = 0, i, j;

  if (p == NULL)
    return 0;
  copy_obj(p, obj);
  p->hasobj = 1;
  p->maximize = maximize ? 1 : 0;
  p->solved = 1;
  p->objval = 0.0;

  if (!prepare(p, &p->obj))
    goto results;           /* NaN or infinite coefficient: "other" */

  rows = sv_realloc(NULL, ((size_t)p->nctrs + 1) * sizeof *rows);
  sv_glpk_jb = &jb;
  if (setjmp(jb) != 0)
  {
    /* GLPK reported a usage error: its environment is unusable, free it */
    sv_glpk_jb = NULL;
    glp_free_env();
    lp = NULL;
    nr = 0;
    status = PB_OTH;
    havesol = 0;
    goto results;
  }
  glp_error_hook(sv_glpk_hook, NULL);
  oldterm = glp_term_out(GLP_OFF);
  {
    glp_smcp parm;
    int ret, maxtime = m->dsopar[DSOPAR_MAXTIME].i;
    lp = build(m, p, &p->obj, maximize, rows, &nr);
    glp_init_smcp(&parm);
    parm.msg_lev = GLP_MSG_OFF;
    parm.presolve = GLP_OFF;
    if (maxtime > 0)
      parm.tm_lim = maxtime > 2000000 ? 2000000000 : maxtime * 1000;
    ret = glp_simplex(lp, &parm);
    if (ret == 0)
    {
      int st = glp_get_status(lp);
      int ps = glp_get_prim_stat(lp), ds = glp_get_dual_stat(lp);
      if (st == GLP_OPT)
        status = PB_OPT | PB_SOL, havesol = 1;
      else if (st == GLP_NOFEAS || ps == GLP_NOFEAS)
        status = PB_INF;
      else if (st == GLP_UNBND || (ps == GLP_FEAS && ds == GLP_NOFEAS))
        status = PB_UNB;
      else
        status = PB_OTH;
    }
    else if (ret == GLP_ETMLIM || ret == GLP_EITLIM)
    {
      status = PB_UNF;
      if (glp_get_prim_stat(lp) == GLP_FEAS)
        status |= PB_SOL, havesol = 1;
    }
    else
      status = PB_OTH;
  }

results:
  /* columns: every variable of the problem, in order */
  for (j = 0; j < p->nvars; j++)
  {
    MPVar *v = p->vars[j];
    v->num = j;
    if (havesol && lp != NULL)
    {
      v->sol = nz(glp_get_col_prim(lp, j + 1));
      v->rcost = nz(glp_get_col_dual(lp, j + 1));
    }
    else
      v->sol = v->rcost = 0.0;
  }
  /* rows */
  for (i = 0; i < p->nctrs; i++)
    p->ctrs[i]->num = -1;
  for (i = 0; i < nr; i++)
  {
    LinCtr *c = p->ctrs[rows[i]];
    c->num = i;
    if (havesol && lp != NULL)
    {
      c->act = nz(glp_get_row_prim(lp, i + 1));
      c->dual = nz(glp_get_row_dual(lp, i + 1));
    }
    else
      c->act = c->dual = 0.0;
    c->slack = nz(-c->cst - c->act);
  }
  /* constraints without a row (sense 0) */
  for (i = 0; i < p->nctrs; i++)
  {
    LinCtr *c = p->ctrs[i];
    if (c->num < 0)
    {
      c->act = nz(eval_lin(c));
      c->dual = 0.0;
      c->slack = 0.0;
    }
  }
  if (havesol && lp != NULL)
    p->objval = nz(glp_get_obj_val(lp));
  if (lp != NULL)
  {
    glp_delete_prob(lp);
    glp_term_out(oldterm);
    glp_error_hook(NULL, NULL);
  }
  sv_glpk_jb = NULL;
  free(rows);
  p->status = status;       /* clears PB_CHG / PB_OBJ */
  save_sol(p);
  return status;
}

double sv_objval(Model *m)
{
  Prob *p = cur_peek(m);
  return p != NULL ? p->objval : 0.0;
}

int sv_probstat(Model *m)
{
  Prob *p = cur_peek(m);
  return p != NULL ? p->status : 0;
}

/* drops the problem state of p; the list of problems of a main problem stays */
static void prob_clear(Prob *p)
{
  Prob keep = *p;
  int i;
  for (i = 0; i < p->nvars; i++)
    p->vars[i]->num = -1;
  for (i = 0; i < p->nctrs; i++)
    p->ctrs[i]->num = -1;
  free(p->vars);
  free(p->ctrs);
  pm_free(&p->vmap);
  pm_free(&p->cmap);
  free(p->obj.v);
  free(p->obj.c);
  free(p->vsol);
  free(p->vrc);
  free(p->cnum);
  free(p->cact);
  free(p->cdual);
  free(p->cslack);
  memset(p, 0, sizeof *p);
  p->obj.num = -1;
  p->pbs = keep.pbs;
  p->npbs = keep.npbs;
  p->cappbs = keep.cappbs;
}

/* every problem of m is emptied; the main problem becomes current; problem handles stay */
void sv_reset(Model *m)
{
  Prob *p;
  int i;
  if (m == NULL || m->prob == NULL)
    return;
  p = (Prob *)m->prob;
  for (i = 0; i < p->npbs; i++)
    prob_clear(p->pbs[i]);
  prob_clear(p);
}

void *sv_newprob(Model *m)
{
  Prob *mp = prob_get(m), *q;
  if (mp == NULL)
    return NULL;
  q = calloc(1, sizeof *q);
  if (q == NULL)
  {
    fprintf(stderr, "engine stand-in: out of memory\n");
    abort();
  }
  q->obj.num = -1;
  if (mp->npbs == mp->cappbs)
  {
    mp->cappbs = mp->cappbs ? mp->cappbs * 2 : 4;
    mp->pbs = sv_realloc(mp->pbs, (size_t)mp->cappbs * sizeof *mp->pbs);
  }
  mp->pbs[mp->npbs++] = q;
  return q;
}

void *sv_setcur(Model *m, void *pb)
{
  Prob *mp, *old, *q;
  if (m == NULL || (m->prob == NULL && pb == NULL))
    return NULL;
  mp = prob_get(m);
  old = mp->cur != NULL ? mp->cur : mp;
  q = pb != NULL ? (Prob *)pb : mp;
  if (q != old)
  {
    load_sol(old, 0);
    load_sol(q, 1);
    mp->cur = q == mp ? NULL : q;
  }
  return old == mp ? NULL : old;
}

/* ------------------------------------------------------------------------ */
/* solution entry points                                                     */
/* ------------------------------------------------------------------------ */
XPRM_EXPORT int XPRMgetprobstat(Model *m)
{
  return sv_probstat(m);
}

XPRM_EXPORT double XPRMgetobjval(Model *m)
{
  return sv_objval(m);
}

XPRM_EXPORT double XPRMgetvsol(Model *m, MPVar *v)
{
  (void)m;
  return v != NULL ? v->sol : 0.0;
}

XPRM_EXPORT double XPRMgetrcost(Model *m, MPVar *v)
{
  (void)m;
  return v != NULL ? v->rcost : 0.0;
}

XPRM_EXPORT int XPRMgetvarnum(Model *m, MPVar *v)
{
  (void)m;
  return v != NULL ? v->num : -1;
}

/* activity of c: the row's value for a row of the last solve, else evaluated */
static double ctr_act(const LinCtr *c)
{
  return c->num >= 0 ? c->act : nz(eval_lin(c));
}

XPRM_EXPORT double XPRMgetact(Model *m, LinCtr *c)
{
  (void)m;
  return c != NULL ? ctr_act(c) : 0.0;
}

XPRM_EXPORT double XPRMgetcsol(Model *m, LinCtr *c)
{
  (void)m;
  return c != NULL ? nz(ctr_act(c) + c->cst) : 0.0;
}

XPRM_EXPORT double XPRMgetdual(Model *m, LinCtr *c)
{
  (void)m;
  return (c != NULL && c->num >= 0) ? c->dual : 0.0;
}

XPRM_EXPORT double XPRMgetslack(Model *m, LinCtr *c)
{
  (void)m;
  if (c == NULL)
    return 0.0;
  if (c->num >= 0)
    return c->slack;
  return c->sense != 0 ? nz(-c->cst - ctr_act(c)) : 0.0;
}

XPRM_EXPORT int XPRMgetctrnum(Model *m, LinCtr *c)
{
  (void)m;
  return c != NULL ? c->num : -1;
}

/* ------------------------------------------------------------------------ */
/* export                                                                    */
/* ------------------------------------------------------------------------ */
/* "driver:rest" (a word of letters, digits and '_' before the colon) */
static int has_driver(const char *f)
{
  const char *s = f;
  if (!((*s >= 'a' && *s <= 'z') || (*s >= 'A' && *s <= 'Z')))
    return 0;
  while ((*s >= 'a' && *s <= 'z') || (*s >= 'A' && *s <= 'Z') || (*s >= '0' && *s <= '9')
         || *s == '_')
    s++;
  return *s == ':';
}

/* copies the file tmp to its destination: fname as a file (relative to the work dir), a
   "driver:" stream, or the model's output stream for an empty name; 0 ok, -1 error */
static int copy_out(Model *m, const char *tmp, const char *fname)
{
  FILE *in = fopen(tmp, "rb");
  char buf[8192];
  size_t n;
  int rc = 0;
  if (in == NULL)
    return -1;
  if (fname == NULL || fname[0] == '\0' || has_driver(fname))
  {
    Stream *s;
    int own = 0;
    if (fname == NULL || fname[0] == '\0')
      s = io_def(m, 1);
    else
    {
      s = io_open(m, fname, F_WRITE);
      own = 1;
    }
    if (s == NULL)
    {
      fclose(in);
      return -1;
    }
    while ((n = fread(buf, 1, sizeof buf, in)) > 0)
      if (io_write(s, buf, (int)n) != 0)
      {
        rc = -1;
        break;
      }
    if (ferror(in))
      rc = -1;
    if (own && io_close(s) != 0)
      rc = -1;
  }
  else
  {
    const char *wd = env_workdir();
    char *path;
    FILE *out;
    if (fname[0] != '/' && wd != NULL && wd[0] != '\0')
    {
      size_t lw = strlen(wd);
      path = sv_realloc(NULL, lw + strlen(fname) + 2);
      strcpy(path, wd);
      if (wd[lw - 1] != '/')
        strcat(path, "/");
      strcat(path, fname);
    }
    else
    {
      path = sv_realloc(NULL, strlen(fname) + 1);
      strcpy(path, fname);
    }
    out = fopen(path, "w");
    free(path);
    if (out == NULL)
    {
      fclose(in);
      return -1;
    }
    while ((n = fread(buf, 1, sizeof buf, in)) > 0)
      if (fwrite(buf, 1, n, out) != n)
      {
        rc = -1;
        break;
      }
    if (ferror(in))
      rc = -1;
    if (fclose(out) != 0)
      rc = -1;
  }
  fclose(in);
  return rc;
}

/* options are not interpreted: the format is always LP */
XPRM_EXPORT int XPRMexportprob(Model *m, const char *options, const char *fname, void *obj)
{
  Prob *p = cur_peek(m);
  int keepobj = ((intptr_t)obj == 1);
  char tmp[4096];
  const char *td;
  jmp_buf jb;
  glp_prob *volatile lp = NULL;
  int *volatile rows = NULL;
  volatile int oldterm = GLP_ON;
  volatile int wrc = -1;
  int fd, nr, rc;
  (void)options;

  if (p == NULL || (p->nctrs == 0 && !p->hasobj))
    return EXP_NOPROB;

  td = getenv("TMPDIR");
  if (td == NULL || td[0] == '\0' || strlen(td) > sizeof tmp - 32)
    td = "/tmp";
  snprintf(tmp, sizeof tmp, "%s/standin-lp-XXXXXX", td);
  fd = mkstemp(tmp);
  if (fd < 0)
    return EXP_IOERR;
  close(fd);

  prepare(p, keepobj && p->hasobj ? &p->obj : NULL);
  rows = sv_realloc(NULL, ((size_t)p->nctrs + 1) * sizeof *rows);
  sv_glpk_jb = &jb;
  if (setjmp(jb) != 0)
  {
    sv_glpk_jb = NULL;
    glp_free_env();
    free(rows);
    unlink(tmp);
    return EXP_IOERR;
  }
  glp_error_hook(sv_glpk_hook, NULL);
  oldterm = glp_term_out(GLP_OFF);
  lp = build(m, p, keepobj && p->hasobj ? &p->obj : NULL, p->maximize, rows, &nr);
  wrc = glp_write_lp(lp, NULL, tmp);
  glp_delete_prob(lp);
  glp_term_out(oldterm);
  glp_error_hook(NULL, NULL);
  sv_glpk_jb = NULL;
  free(rows);

  rc = (wrc == 0 && copy_out(m, tmp, fname) == 0) ? 0 : EXP_IOERR;
  unlink(tmp);
  return rc;
}

/* ------------------------------------------------------------------------ */
/* problem selection and components                                          */
/* ------------------------------------------------------------------------ */
/* (m, 0, NULL) selects the main problem, (m, problem type, handle) a problem of m */
XPRM_EXPORT int XPRMselectprob(Model *m, int code, void *pb)
{
  Prob *mp;
  int i;
  if (m == NULL)
    return 1;
  if (code == 0 && pb == NULL)
  {
    sv_setcur(m, NULL);
    return 0;
  }
  mp = (Prob *)m->prob;
  if (TYP(code) != T_PROB || pb == NULL || mp == NULL)
    return 1;
  for (i = 0; i < mp->npbs; i++)
    if (mp->pbs[i] == pb)
    {
      sv_setcur(m, pb);
      return 0;
    }
  return 1;
}

/* env.c, model.c, data.c */
XPRM_EXPORT void *XPRMfinddso(const char *name);
XPRM_EXPORT void *XPRMgetnextdsotype(void *dso, void *prev, const char **name, unsigned int *props);
XPRM_EXPORT void *XPRMgetnextdep(Model *m, void *prev, const char **name, int *version, int *what);
XPRM_EXPORT int XPRMfindtypecode(Model *m, const char *name);

/* type number of the k-th (k >= 1) problem component of the modules m uses, 0 if none */
static int pbcomp(Model *m, int k)
{
  void *d = NULL, *dso, *t;
  const char *name, *tn;
  unsigned int fl;
  while ((d = XPRMgetnextdep(m, d, &name, NULL, NULL)) != NULL)
    if ((dso = XPRMfinddso(name)) != NULL)
      for (t = NULL; (t = XPRMgetnextdsotype(dso, t, &tn, &fl)) != NULL;)
        if ((fl & 0x200) && --k == 0)
        {
          int c = XPRMfindtypecode(m, tn);
          return c > 0 ? c : 0;
        }
  return 0;
}

/* components of the problem type: the base problem (comp 0), then those of the modules */
XPRM_EXPORT void *XPRMgetnextpbcomp(Model *m, void *prev, int code, int *comp)
{
  intptr_t n = (intptr_t)prev;
  int c = 0;
  if (m == NULL || TYP(code) != T_PROB || n < 0 || (n > 0 && (c = pbcomp(m, (int)n)) == 0))
    return NULL;
  if (comp != NULL)
    *comp = c;
  return (void *)(n + 1);
}
