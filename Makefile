# Builds, tests and starts PC Health Check under Mono on Linux (see README.md).
CONFIG := Release
APP_OUT := src/App/bin/$(CONFIG)/net48
TEST_OUT := tests/PCHealthCheck.Tests/bin/$(CONFIG)/net48
NUGET_PACKAGES ?= $(HOME)/.nuget/packages
XUNIT := $(NUGET_PACKAGES)/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe

# The stand-ins for Windows (stubs/): the output folders that get the Windows DLL stand-in, and
# git.exe and explorer.exe found on PATH, also in the ';'-separated form the program reads.
STUB_DIRS := $(APP_OUT) $(TEST_OUT)
export PATH := $(CURDIR)/stubs/bin:$(PATH):;$(CURDIR)/stubs/bin
export MONO_IOMAP := all

.PHONY: all build test run stubs
all: build

include stubs/stubs.mk

build:
	dotnet build PCHealthCheck.sln -c $(CONFIG) -nologo -v q
	$(MAKE) --no-print-directory stubs

test: build
	mono $(XUNIT) $(TEST_OUT)/PCHealthCheck.Tests.dll -noshadow

run: build
	mono $(APP_OUT)/PCHealthCheck.exe
