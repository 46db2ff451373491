# make test: builds the plug-in, its host stand-in, the example host and the tests, and runs the
# tests under Mono in an empty registry of their own (HOME and MONO_REGISTRY_PATH in a scratch folder).
SHELL := /bin/bash
.SHELLFLAGS := -o pipefail -c
SCRATCH := $(CURDIR)/.scratch
TESTBIN := tests/bin/Debug/net48
EXAMPLEBIN := example/bin/Debug/net48

.PHONY: build test start

build:
	dotnet build -nologo -v q tests/VerticalAdMigrator.Tests.csproj
	dotnet build -nologo -v q example/ExampleHost.csproj

test: build
	rm -rf $(SCRATCH)/test && mkdir -p $(SCRATCH)/test/registry
	HOME=$(SCRATCH)/test MONO_REGISTRY_PATH=$(SCRATCH)/test/registry \
	  mono $(TESTBIN)/xunit.console.exe $(TESTBIN)/VerticalAdMigrator.Tests.dll -parallel none -noappdomain | tee $(SCRATCH)/test/out.txt
	@awk '/Total:/ { gsub(",", ""); print "tests: " $$3-$$5-$$7-$$9 " passed, " $$5+$$7 " failed" }' $(SCRATCH)/test/out.txt

# make start: lays out the stand-in source and target installations in .scratch/start (with a
# registry of their own) and runs the example host on them.
start: build
	rm -rf $(SCRATCH)/start && mkdir -p $(SCRATCH)/start/registry
	export HOME=$(SCRATCH)/start MONO_REGISTRY_PATH=$(SCRATCH)/start/registry \
	  ADMIGRATOR_PRODUCT_FOLDER=$(SCRATCH)/start/products/target/install; \
	  source_key=$$(mono $(EXAMPLEBIN)/AcmInstallation.exe $(SCRATCH)/start/products) && \
	  mono $(EXAMPLEBIN)/ExampleHost.exe "$$source_key"
