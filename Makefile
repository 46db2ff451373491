# make test: builds the plug-in, its host stand-in and the tests, and runs the tests under Mono,
# each run in an empty registry of its own (HOME and MONO_REGISTRY_PATH in a scratch folder).
SHELL := /bin/bash
.SHELLFLAGS := -o pipefail -c
SCRATCH := $(CURDIR)/.scratch
TESTBIN := tests/bin/Debug/net48

.PHONY: build test

build:
	dotnet build -nologo -v q tests/VerticalAdMigrator.Tests.csproj

test: build
	rm -rf $(SCRATCH)/test && mkdir -p $(SCRATCH)/test/registry
	HOME=$(SCRATCH)/test MONO_REGISTRY_PATH=$(SCRATCH)/test/registry \
	  mono $(TESTBIN)/xunit.console.exe $(TESTBIN)/VerticalAdMigrator.Tests.dll -parallel none -noshadow | tee $(SCRATCH)/test/out.txt
	@awk '/Total:/ { gsub(",", ""); print "tests: " $$3-$$5-$$7-$$9 " passed, " $$5+$$7 " failed" }' $(SCRATCH)/test/out.txt
