/*
 * io.c - part of the engine stand-in (stubs/engine). This is NOT the modelling
 * engine: it is a plain replacement written for this project from what the C#
 * library expects (see stubs/engine/README.md and core.h).
 *
 * Streams: files of the file system (relative to the default working directory
 * when one is set; also "file:NAME"), "null:" (discards output, reads nothing),
 * "cb:0xADDR/REF" (a function of the host program called for each transfer) and
 * "DRIVER:NAME" for the drivers of registered modules (mmdotnet's dotnet:,
 * dotnetraw:). Nothing is buffered here: each io_write reaches its target at once.
 * Default streams of the environment and of each model; messages.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#include "core.h"

enum { SK_FD, SK_NULL, SK_CB, SK_DRV };

/* the host function behind "cb:0xADDR/REF" */
typedef int (*iocb_fn)(void *modref, void *ref, char *buf, unsigned int size);

struct Stream
{
  Model *ctx;                   /* model doing the I/O (&g_envctx outside models) */
  int kind;
  int mode;                     /* F_* bits, after the driver's open */
  int fd;                       /* SK_FD */
  int isstd;                    /* one of the process's stdin/stdout/stderr: never closed */
  iocb_fn cb;                   /* SK_CB */
  void *cbref;
  const IODrv *drv;             /* SK_DRV */
  void *h;
};

static Stream std_streams[3] = {
  {&g_envctx, SK_FD, 0, 0, 1, NULL, NULL, NULL, NULL},
  {&g_envctx, SK_FD, F_WRITE, 1, 1, NULL, NULL, NULL, NULL},
  {&g_envctx, SK_FD, F_WRITE | F_ERROR, 2, 1, NULL, NULL, NULL, NULL},
};

/* ---- last error (per thread) ---- */
static __thread char lasterr[1024];

const char *io_lasterr(void)
{
  return lasterr;
}

void io_seterr(const char *msg)
{
  snprintf(lasterr, sizeof(lasterr), "%s", msg != NULL ? msg : "");
}

static void seterrf(const char *fmt, ...)
{
  va_list a;

  va_start(a, fmt);
  vsnprintf(lasterr, sizeof(lasterr), fmt, a);
  va_end(a);
}

XPRM_EXPORT void XPRMni_setioerrmsg(void *ctx, const char *msg, int code)
{
  (void)ctx;
  (void)code;
  io_seterr(msg);
}

/* ---- opening ---- */
static Stream *open_file(Model *ctx, const char *path, int mode)
{
  char full[4096];
  const char *wd = env_workdir();
  int fd, flags;
  struct stat st;
  Stream *s;

  if(path[0] == '\0')
  {
    io_seterr("empty file name");
    return NULL;
  }
  if(path[0] != '/' && wd[0] != '\0')
  {
    size_t n = strlen(wd);

    if(snprintf(full, sizeof(full), "%s%s%s", wd, wd[n - 1] == '/' ? "" : "/", path) >=
       (int)sizeof(full))
    {
      seterrf("file name too long: '%s'", path);
      return NULL;
    }
    path = full;
  }
  if(mode & F_WRITE)
    flags = O_WRONLY | O_CREAT | ((mode & F_APPEND) ? O_APPEND : O_TRUNC);
  else
    flags = O_RDONLY;
  fd = open(path, flags | O_CLOEXEC, 0666);
  if(fd < 0)
  {
    seterrf("cannot open file '%s' for %s: %s", path, (mode & F_WRITE) ? "writing" : "reading",
            strerror(errno));
    return NULL;
  }
  if(fstat(fd, &st) == 0 && S_ISDIR(st.st_mode))
  {
    close(fd);
    seterrf("cannot open '%s': it is a directory", path);
    return NULL;
  }
  s = calloc(1, sizeof(Stream));
  if(s == NULL)
  {
    close(fd);
    io_seterr("out of memory");
    return NULL;
  }
  s->ctx = ctx;
  s->kind = SK_FD;
  s->mode = mode;
  s->fd = fd;
  return s;
}

Stream *io_open(Model *ctx, const char *name, int mode)
{
  char prefix[64];
  const char *rest;
  size_t k;
  Stream *s;

  if(ctx == NULL) ctx = &g_envctx;
  if(name == NULL)
  {
    io_seterr("no file name");
    return NULL;
  }
  for(k = 0; name[k] == '_' || (name[k] >= 'A' && name[k] <= 'Z') ||
             (name[k] >= 'a' && name[k] <= 'z') || (name[k] >= '0' && name[k] <= '9'); k++) {}
  if(name[k] != ':' || k < 2) return open_file(ctx, name, mode);
  if(k >= sizeof(prefix))
  {
    seterrf("unknown I/O driver in '%s'", name);
    return NULL;
  }
  memcpy(prefix, name, k);
  prefix[k] = '\0';
  rest = name + k + 1;

  if(strcmp(prefix, "file") == 0) return open_file(ctx, rest, mode);

  if(strcmp(prefix, "null") == 0)
  {
    s = calloc(1, sizeof(Stream));
    if(s == NULL)
    {
      io_seterr("out of memory");
      return NULL;
    }
    s->ctx = ctx;
    s->kind = SK_NULL;
    s->mode = mode;
    return s;
  }

  if(strcmp(prefix, "cb") == 0)
  {
    char *end;
    unsigned long long addr, ref = 0;

    errno = 0;
    addr = strtoull(rest, &end, 16);
    if(errno != 0 || end == rest || addr == 0 || (*end != '/' && *end != '\0'))
    {
      seterrf("invalid callback file name '%s'", name);
      return NULL;
    }
    if(*end == '/') ref = strtoull(end + 1, NULL, 0);
    s = calloc(1, sizeof(Stream));
    if(s == NULL)
    {
      io_seterr("out of memory");
      return NULL;
    }
    s->ctx = ctx;
    s->kind = SK_CB;
    s->mode = mode;
    s->cb = (iocb_fn)(uintptr_t)addr;
    s->cbref = (void *)(uintptr_t)ref;
    return s;
  }

  {
    const IODrv *d = iodrv_find(prefix);
    int m = mode, enc = 0;
    void *h;

    if(d == NULL || d->open == NULL)
    {
      seterrf("unknown I/O driver '%s' (file '%s')", prefix, name);
      return NULL;
    }
    lasterr[0] = '\0';
    h = d->open(ctx, &m, rest, &enc);
    if(h == NULL)
    {
      if(lasterr[0] == '\0') seterrf("driver '%s' could not open '%s'", prefix, rest);
      return NULL;
    }
    s = calloc(1, sizeof(Stream));
    if(s == NULL)
    {
      if(d->close != NULL) d->close(ctx, h, m);
      io_seterr("out of memory");
      return NULL;
    }
    s->ctx = ctx;
    s->kind = SK_DRV;
    s->mode = m;
    s->drv = d;
    s->h = h;
    return s;
  }
}

int io_mode(Stream *s)
{
  return s != NULL ? s->mode : 0;
}

static void *modref_of(Stream *s)
{
  return (s->ctx == NULL || s->ctx == &g_envctx) ? NULL : (void *)s->ctx;
}

/* ---- transfers ---- */
int io_read(Stream *s, char *buf, int n)
{
  int r;

  if(s == NULL)
  {
    io_seterr("no stream");
    return -1;
  }
  if(n <= 0) return 0;
  switch(s->kind)
  {
    case SK_FD:
      do
        r = (int)read(s->fd, buf, (size_t)n);
      while(r < 0 && errno == EINTR);
      if(r < 0)
      {
        seterrf("read error: %s", strerror(errno));
        return -1;
      }
      return r;
    case SK_NULL:
      return 0;
    case SK_CB:
      r = s->cb(modref_of(s), s->cbref, buf, (unsigned int)n);
      if(r < 0)
      {
        io_seterr("read error in the callback function");
        return -1;
      }
      return r > n ? n : r;
    case SK_DRV:
      if(s->drv->read == NULL)
      {
        seterrf("driver '%s' cannot read", s->drv->name);
        return -1;
      }
      lasterr[0] = '\0';
      r = s->drv->read(s->ctx, s->h, buf, (unsigned int)n);
      if(r < 0)
      {
        if(lasterr[0] == '\0') seterrf("read error on a '%s' stream", s->drv->name);
        return -1;
      }
      return r > n ? n : r;
  }
  return -1;
}

int io_write(Stream *s, const char *buf, int n)
{
  int r;

  if(s == NULL)
  {
    io_seterr("no stream");
    return -1;
  }
  if(n <= 0) return 0;
  switch(s->kind)
  {
    case SK_FD:
      while(n > 0)
      {
        r = (int)write(s->fd, buf, (size_t)n);
        if(r < 0)
        {
          if(errno == EINTR) continue;
          seterrf("write error: %s", strerror(errno));
          return -1;
        }
        buf += r;
        n -= r;
      }
      return 0;
    case SK_NULL:
      return 0;
    case SK_CB:
      s->cb(modref_of(s), s->cbref, (char *)buf, (unsigned int)n);
      return 0;
    case SK_DRV:
    {
      /* the driver may write into its buffer (the C# marshaller copies back): use a copy */
      char small[1024], *copy;

      if(s->drv->write == NULL)
      {
        seterrf("driver '%s' cannot write", s->drv->name);
        return -1;
      }
      copy = n <= (int)sizeof(small) ? small : malloc((size_t)n);
      if(copy == NULL)
      {
        io_seterr("out of memory");
        return -1;
      }
      memcpy(copy, buf, (size_t)n);
      lasterr[0] = '\0';
      r = s->drv->write(s->ctx, s->h, copy, (unsigned int)n);
      if(copy != small) free(copy);
      if(r < 0)
      {
        if(lasterr[0] == '\0') seterrf("write error on a '%s' stream", s->drv->name);
        return -1;
      }
      return 0;
    }
  }
  return -1;
}

/* 0 ok, -1 error */
static int io_vprintf(Stream *s, const char *fmt, va_list a)
{
  char small[1024], *big;
  va_list b;
  int n, r;

  va_copy(b, a);
  n = vsnprintf(small, sizeof(small), fmt, a);
  if(n < 0)
  {
    va_end(b);
    return -1;
  }
  if(n < (int)sizeof(small))
  {
    va_end(b);
    return io_write(s, small, n);
  }
  big = malloc((size_t)n + 1);
  if(big == NULL)
  {
    va_end(b);
    io_seterr("out of memory");
    return -1;
  }
  vsnprintf(big, (size_t)n + 1, fmt, b);
  va_end(b);
  r = io_write(s, big, n);
  free(big);
  return r;
}

int io_printf(Stream *s, const char *fmt, ...)
{
  va_list a;
  int r;

  va_start(a, fmt);
  r = io_vprintf(s, fmt, a);
  va_end(a);
  return r;
}

int io_close(Stream *s)
{
  int r = 0;

  if(s == NULL || s->isstd) return 0;
  switch(s->kind)
  {
    case SK_FD:
      if(close(s->fd) != 0)
      {
        seterrf("close error: %s", strerror(errno));
        r = -1;
      }
      break;
    case SK_DRV:
      if(s->drv->close != NULL)
      {
        lasterr[0] = '\0';
        if(s->drv->close(s->ctx, s->h, s->mode) != 0)
        {
          if(lasterr[0] == '\0') seterrf("error closing a '%s' stream", s->drv->name);
          r = -1;
        }
      }
      break;
  }
  free(s);
  return r;
}

int io_initfrom(Stream *s, int nbrec, const char **labels, int *types, void **addrs, int *nbread)
{
  if(s == NULL || s->kind != SK_DRV || s->drv->initfrom == NULL)
  {
    io_seterr("this stream cannot take over an initializations block");
    return -1;
  }
  return s->drv->initfrom(s->ctx, s->h, nbrec, labels, types, addrs, nbread) == 0 ? 0 : -1;
}

int io_initto(Stream *s, int nbrec, const char **labels, int *types, void **addrs)
{
  if(s == NULL || s->kind != SK_DRV || s->drv->initto == NULL)
  {
    io_seterr("this stream cannot take over an initializations block");
    return -1;
  }
  return s->drv->initto(s->ctx, s->h, nbrec, labels, types, addrs) == 0 ? 0 : -1;
}

/* ---- default streams ---- */
static Stream **def_slot(Model *m, int which)
{
  switch(which)
  {
    case 0: return &m->defin;
    case 1: return &m->defout;
    default: return &m->deferr;
  }
}

Stream *io_def(Model *m, int which)
{
  Stream *s = NULL;

  if(which < 0 || which > 2) which = 2;
  if(m != NULL && m != &g_envctx) s = *def_slot(m, which);
  if(s == NULL) s = *def_slot(&g_envctx, which);
  if(s == NULL) s = &std_streams[which];
  return s;
}

/*
 * wmd: 0 input, 2 output, 0x12 line-buffered output, 8 error. name NULL, "", "-"
 * or "+": back to the default. The new stream is opened at once and replaces the
 * previous one. 0 ok.
 */
XPRM_EXPORT int XPRMsetdefstream(void *m, int wmd, const char *name)
{
  Model *mm = m != NULL ? (Model *)m : &g_envctx;
  Stream **slot, *s, *old;
  int which, mode;

  switch(wmd)
  {
    case 0: which = 0; mode = 0; break;
    case F_WRITE: which = 1; mode = F_WRITE; break;
    case F_WRITE | F_LINBUF: which = 1; mode = F_WRITE | F_LINBUF; break;
    case F_ERROR: which = 2; mode = F_WRITE | F_ERROR; break;
    default:
      seterrf("invalid stream kind %d", wmd);
      return 1;
  }
  slot = def_slot(mm, which);
  if(name == NULL || name[0] == '\0' || strcmp(name, "-") == 0 || strcmp(name, "+") == 0)
    s = NULL;
  else
  {
    s = io_open(mm, name, mode);
    if(s == NULL) return 2;
  }
  old = *slot;
  *slot = s;
  if(old != NULL) io_close(old);
  return 0;
}

void io_model_close(Model *m)
{
  int k;
  Stream *s;

  if(m == NULL) return;
  for(k = 0; k < 3; k++)
  {
    s = *def_slot(m, k);
    *def_slot(m, k) = NULL;
    if(s != NULL) io_close(s);
  }
}

void io_env_reset(void)
{
  io_model_close(&g_envctx);
}

/* ---- messages ---- */
void err_printf(Model *m, const char *fmt, ...)
{
  va_list a;

  va_start(a, fmt);
  io_vprintf(io_def(m != NULL ? m : &g_envctx, 2), fmt, a);
  va_end(a);
}

/* writes text as it is on the error stream of ctx */
XPRM_EXPORT void XPRMni_dispmsg(void *ctx, const char *text)
{
  if(text == NULL) return;
  io_write(io_def(ctx != NULL ? (Model *)ctx : &g_envctx, 2), text, (int)strlen(text));
}

XPRM_EXPORT void *XPRMni_getdbgctx(void *ctx)
{
  Model *m = (Model *)ctx;

  if(m == NULL || m == &g_envctx) return NULL;
  return m->running ? m->dbgctx : NULL;
}
