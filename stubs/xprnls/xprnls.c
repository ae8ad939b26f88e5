/*
 * xprnls.c - a small working replacement of the text-conversion library the C#
 * library loads as "xprnls". It is NOT the original library: written for this
 * project from what the C# callers expect (src/XPRMObjects.cs AsUtf8, src/XPRMxnls.cs).
 *
 * A conversion stream links the engine side (always UTF-8) to a callback side:
 * UTF-16 in native byte order for enc -2 (wide characters), UTF-8 otherwise.
 *   XNLSopenconv(enc, flags, cb, fd)   flags: 2 write, 4 no byte order mark
 *   XNLSconvwrite(vctx, h, buf, size)  UTF-8 in; converted text delivered to
 *                                      cb(vctx, fd, data, bytes) before returning;
 *                                      0 on error (cb returned 0 or less), else nonzero
 *   XNLSconvread(vctx, h, buf, size)   pulls from cb (bytes read, 0 end, <0 error);
 *                                      returns at most size UTF-8 bytes, keeps the rest
 *                                      for the next call; 0 end, -1 error
 *   XNLScloseconv(vctx, h)             delivers what is pending, frees the stream
 * Incomplete UTF-8 sequences and surrogate pairs split across calls are kept
 * until the next call; invalid input becomes U+FFFD.
 */
#include <stdlib.h>
#include <string.h>

#define XNLS_EXPORT __attribute__((visibility("default")))

#define XNLS_WCHAR  (-2)
#define XNLSO_WRITE 2
#define XNLSO_NOBOM 4

typedef int (*xnls_cb)(void *vctx, void *fd, void *buf, unsigned int size);

typedef struct XNLSconv
{
  int wide;                     /* UTF-16 on the callback side */
  int write;
  int nobom;
  xnls_cb cb;
  void *fd;
  /* write: UTF-8 decoder state */
  unsigned int cp, cpmin;
  int need;
  int started;
  /* read */
  int hasodd;
  unsigned char odd;
  unsigned int hisurr;          /* pending high surrogate, 0 none */
  unsigned char *pend;          /* converted bytes not yet returned */
  size_t npend, pendpos, pendcap;
  int eof;
} XNLSconv;

XNLS_EXPORT void *XNLSopenconv(int enc, int flags, xnls_cb cb, void *fd)
{
  XNLSconv *c;

  if(cb == NULL) return NULL;
  c = calloc(1, sizeof(XNLSconv));
  if(c == NULL) return NULL;
  c->wide = enc == XNLS_WCHAR;
  c->write = (flags & XNLSO_WRITE) != 0;
  c->nobom = (flags & XNLSO_NOBOM) != 0;
  c->cb = cb;
  c->fd = fd;
  return c;
}

/* ---- engine -> callback ---- */
static size_t put16(unsigned short *out, size_t n, unsigned int cp)
{
  if(cp >= 0x10000)
  {
    cp -= 0x10000;
    out[n++] = (unsigned short)(0xD800 + (cp >> 10));
    out[n++] = (unsigned short)(0xDC00 + (cp & 0x3FF));
  }
  else
    out[n++] = (unsigned short)cp;
  return n;
}

/* decodes size UTF-8 bytes into out (room for 2*size+4 units); returns units */
static size_t decode8(XNLSconv *c, const unsigned char *in, size_t size, unsigned short *out)
{
  size_t i = 0, n = 0;
  unsigned int b;

  if(!c->started)
  {
    c->started = 1;
    if(!c->nobom) n = put16(out, n, 0xFEFF);
  }
  while(i < size)
  {
    b = in[i];
    if(c->need > 0)
    {
      if((b & 0xC0) == 0x80)
      {
        c->cp = (c->cp << 6) | (b & 0x3F);
        i++;
        if(--c->need == 0)
        {
          if(c->cp < c->cpmin || c->cp > 0x10FFFF || (c->cp >= 0xD800 && c->cp <= 0xDFFF))
            n = put16(out, n, 0xFFFD);
          else
            n = put16(out, n, c->cp);
        }
        continue;
      }
      c->need = 0;              /* truncated sequence; b is looked at again */
      n = put16(out, n, 0xFFFD);
      continue;
    }
    i++;
    if(b < 0x80) n = put16(out, n, b);
    else if(b >= 0xC2 && b <= 0xDF)
    {
      c->cp = b & 0x1F;
      c->cpmin = 0x80;
      c->need = 1;
    }
    else if(b >= 0xE0 && b <= 0xEF)
    {
      c->cp = b & 0x0F;
      c->cpmin = 0x800;
      c->need = 2;
    }
    else if(b >= 0xF0 && b <= 0xF4)
    {
      c->cp = b & 0x07;
      c->cpmin = 0x10000;
      c->need = 3;
    }
    else
      n = put16(out, n, 0xFFFD);
  }
  return n;
}

XNLS_EXPORT int XNLSconvwrite(void *vctx, void *h, const char *buf, unsigned int size)
{
  XNLSconv *c = (XNLSconv *)h;
  unsigned short small[1024], *out;
  size_t n;
  int r;

  if(c == NULL || !c->write) return 0;
  if(size == 0) return 1;
  if(!c->wide)
    return c->cb(vctx, c->fd, (void *)buf, size) > 0 ? (int)size : 0;
  if(2 * (size_t)size + 4 <= sizeof(small) / sizeof(small[0])) out = small;
  else if((out = malloc((2 * (size_t)size + 4) * sizeof(unsigned short))) == NULL) return 0;
  n = decode8(c, (const unsigned char *)buf, size, out);
  r = n == 0 ? 1 : c->cb(vctx, c->fd, out, (unsigned int)(n * 2));
  if(out != small) free(out);
  if(r <= 0) return 0;
  return size > 0x7FFFFFFF ? 0x7FFFFFFF : (int)size;
}

/* ---- callback -> engine ---- */
static int pend_room(XNLSconv *c, size_t extra)
{
  unsigned char *p;
  size_t cap;

  if(c->pendpos == c->npend) c->pendpos = c->npend = 0;
  if(c->npend + extra <= c->pendcap) return 0;
  cap = c->pendcap * 2 + extra + 64;
  p = realloc(c->pend, cap);
  if(p == NULL) return -1;
  c->pend = p;
  c->pendcap = cap;
  return 0;
}

static void put8(XNLSconv *c, unsigned int cp)
{
  unsigned char *o = c->pend + c->npend;

  if(cp < 0x80) o[0] = (unsigned char)cp, c->npend += 1;
  else if(cp < 0x800)
  {
    o[0] = (unsigned char)(0xC0 | (cp >> 6));
    o[1] = (unsigned char)(0x80 | (cp & 0x3F));
    c->npend += 2;
  }
  else if(cp < 0x10000)
  {
    o[0] = (unsigned char)(0xE0 | (cp >> 12));
    o[1] = (unsigned char)(0x80 | ((cp >> 6) & 0x3F));
    o[2] = (unsigned char)(0x80 | (cp & 0x3F));
    c->npend += 3;
  }
  else
  {
    o[0] = (unsigned char)(0xF0 | (cp >> 18));
    o[1] = (unsigned char)(0x80 | ((cp >> 12) & 0x3F));
    o[2] = (unsigned char)(0x80 | ((cp >> 6) & 0x3F));
    o[3] = (unsigned char)(0x80 | (cp & 0x3F));
    c->npend += 4;
  }
}

/* converts nu UTF-16 units to pending UTF-8 */
static int encode16(XNLSconv *c, const unsigned short *u, size_t nu)
{
  size_t i;
  unsigned int x;

  if(pend_room(c, nu * 3 + 4) != 0) return -1;
  for(i = 0; i < nu; i++)
  {
    x = u[i];
    if(!c->started)
    {
      c->started = 1;
      if(x == 0xFEFF && !c->nobom) continue;
    }
    if(c->hisurr != 0)
    {
      if(x >= 0xDC00 && x <= 0xDFFF)
      {
        put8(c, 0x10000 + ((c->hisurr - 0xD800) << 10) + (x - 0xDC00));
        c->hisurr = 0;
        continue;
      }
      put8(c, 0xFFFD);
      c->hisurr = 0;
    }
    if(x >= 0xD800 && x <= 0xDBFF) c->hisurr = x;
    else if(x >= 0xDC00 && x <= 0xDFFF) put8(c, 0xFFFD);
    else put8(c, x);
  }
  return 0;
}

XNLS_EXPORT int XNLSconvread(void *vctx, void *h, char *buf, unsigned int size)
{
  XNLSconv *c = (XNLSconv *)h;
  unsigned char in[4096 + 2];
  unsigned short units[(4096 + 2) / 2];
  size_t off, total, n;
  int r;

  if(c == NULL || c->write) return -1;
  if(size == 0) return 0;
  if(!c->wide)
  {
    r = c->cb(vctx, c->fd, buf, size);
    if(r < 0) return -1;
    return (unsigned int)r > size ? (int)size : r;
  }
  while(c->pendpos == c->npend)
  {
    if(c->eof)
    {
      if(c->hisurr == 0 && !c->hasodd) return 0;
      if(pend_room(c, 8) != 0) return -1;
      c->hisurr = 0;
      c->hasodd = 0;
      put8(c, 0xFFFD);
      break;
    }
    off = 0;
    if(c->hasodd)
    {
      in[0] = c->odd;
      off = 1;
    }
    r = c->cb(vctx, c->fd, in + off, 4096);
    if(r < 0) return -1;
    if(r == 0)
    {
      c->eof = 1;
      continue;
    }
    if(r > 4096) r = 4096;
    total = off + (size_t)r;
    c->hasodd = (int)(total & 1);
    if(c->hasodd) c->odd = in[total - 1];
    memcpy(units, in, total & ~(size_t)1);
    if(encode16(c, units, total / 2) != 0) return -1;
  }
  n = c->npend - c->pendpos;
  if(n > size) n = size;
  if(n > 0x7FFFFFFF) n = 0x7FFFFFFF;
  memcpy(buf, c->pend + c->pendpos, n);
  c->pendpos += n;
  return (int)n;
}

XNLS_EXPORT int XNLScloseconv(void *vctx, void *h)
{
  XNLSconv *c = (XNLSconv *)h;
  int rc = 0;

  if(c == NULL) return -1;
  if(c->write && c->wide && c->need > 0)
  {
    unsigned short fffd = 0xFFFD;

    c->need = 0;
    if(c->cb(vctx, c->fd, &fffd, 2) <= 0) rc = -1;
  }
  free(c->pend);
  free(c);
  return rc;
}
