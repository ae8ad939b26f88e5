# Native side: the engine stand-in (stubs/engine), the text-conversion replacement
# (stubs/xprnls) and the library's own C helper (src/native), built under the names
# .NET probes for on Linux. src/Mosel.csproj runs "make native" before every build.
CC ?= gcc
CFLAGS ?= -O1 -g -Wall -fPIC -fvisibility=hidden
OUT := build/native
RPATH := -Wl,-rpath,'$$ORIGIN'

RT := $(OUT)/libxprm_rt.dll.so
MC := $(OUT)/libxprm_mc.dll.so
NLS := $(OUT)/libxprnls.so
HELPER := $(OUT)/libxprmdn-c-helper.dll.so

ENGINE_SRC := $(filter-out stubs/engine/mc.c,$(wildcard stubs/engine/*.c))

native: $(RT) $(MC) $(NLS) $(HELPER)

$(OUT):
	mkdir -p $@

$(RT): $(ENGINE_SRC) stubs/engine/core.h | $(OUT)
	$(CC) $(CFLAGS) -shared -Wl,-soname,libxprm_rt.dll.so -o $@ $(ENGINE_SRC) -lglpk -lpthread -lm

$(MC): stubs/engine/mc.c stubs/engine/core.h $(RT)
	$(CC) $(CFLAGS) -shared -Wl,-soname,libxprm_mc.dll.so -o $@ stubs/engine/mc.c -L$(OUT) -l:libxprm_rt.dll.so $(RPATH)

$(NLS): stubs/xprnls/xprnls.c | $(OUT)
	$(CC) $(CFLAGS) -shared -Wl,-soname,libxprnls.so -o $@ $<

$(HELPER): $(wildcard src/native/*.c) stubs/engine/core.h $(RT)
	$(CC) $(CFLAGS) -Istubs/engine -shared -Wl,-soname,libxprmdn-c-helper.dll.so -o $@ $(wildcard src/native/*.c) -L$(OUT) -l:libxprm_rt.dll.so $(RPATH)

clean:
	rm -rf $(OUT)

.PHONY: native clean
