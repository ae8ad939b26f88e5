/*
 * Engine stand-in (not the engine): the compiler library xprm_mc.
 * XPRMcompmodsec and XPRMcompmod forward to XPRMstub_compile of xprm_rt (lang.c);
 * the stand-in has no encryption or signing, so the key arguments are ignored.
 */
#include "core.h"

XPRM_EXPORT int XPRMcompmodsec(const char *options, const char *src, const char *dest, const char *userc,
                               const char *passkey, const char *privkey, const char *kfile)
{
  (void)passkey; (void)privkey; (void)kfile;
  return XPRMstub_compile(options, src, dest, userc);
}

XPRM_EXPORT int XPRMcompmod(const char *options, const char *src, const char *dest, const char *userc)
{
  return XPRMstub_compile(options, src, dest, userc);
}
