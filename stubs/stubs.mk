# Stands in for Windows on Linux: builds the stand-ins that let PC Health Check's own code run
# under Mono on this machine (see stubs/win32, stubs/launcher, stubs/bin).
#
# Included by the root Makefile, which defines STUB_DIRS (the output folders holding
# PCHealthCheck.Core.dll) before including this file and makes its build, test and run
# targets depend on `stubs`. Into each folder go libwin32stub.so (kernel32, ntdll, psapi,
# iphlpapi and user32, the last linked with Xlib and X-Resource) and PCHealthCheck.Core.dll.config (the Mono dllmap pointing those DLLs at it);
# stubs/bin/dev-launcher is built beside the git.exe and explorer.exe scripts.

STUBS_DIR     := $(patsubst %/,%,$(dir $(lastword $(MAKEFILE_LIST))))
STUB_CC       ?= gcc
STUB_CFLAGS   := -std=c11 -O2 -Wall -Wextra -pthread
STUB_LIB_NAME := libwin32stub.so
STUB_SRC      := $(wildcard $(STUBS_DIR)/win32/*.c)
STUB_LDLIBS   := -lX11 -lXRes
STUB_HDR      := $(STUBS_DIR)/win32/win32stub.h
STUB_CONFIG   := $(STUBS_DIR)/win32/PCHealthCheck.Core.dll.config
STUB_LIBS     := $(addsuffix /$(STUB_LIB_NAME),$(STUB_DIRS))
STUB_CONFIGS  := $(addsuffix /PCHealthCheck.Core.dll.config,$(STUB_DIRS))
STUB_LAUNCHER := $(STUBS_DIR)/bin/dev-launcher

.PHONY: stubs
stubs: $(STUB_LIBS) $(STUB_CONFIGS) $(STUB_LAUNCHER)

$(STUB_LIBS): %/$(STUB_LIB_NAME): $(STUB_SRC) $(STUB_HDR)
	mkdir -p $(@D)
	$(STUB_CC) $(STUB_CFLAGS) -fPIC -shared -fvisibility=hidden -o $@ $(STUB_SRC) $(STUB_LDLIBS)

$(STUB_CONFIGS): %/PCHealthCheck.Core.dll.config: $(STUB_CONFIG)
	mkdir -p $(@D)
	cp $< $@

$(STUB_LAUNCHER): $(STUBS_DIR)/launcher/dev-launcher.c $(STUB_SRC) $(STUB_HDR)
	$(STUB_CC) $(STUB_CFLAGS) -I$(STUBS_DIR)/win32 -o $@ $(STUBS_DIR)/launcher/dev-launcher.c $(filter-out %/user32.c,$(STUB_SRC))
