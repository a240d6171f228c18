# Builds the package into bin/ and runs the tests (they need an X display: see README.md).
XBUILD = xbuild /nologo /verbosity:minimal

all:
	$(XBUILD) src/AIMTrayApplication/AIMTrayApplication.csproj
	$(XBUILD) src/AIMOutput/AIMOutput.csproj
	$(XBUILD) stubs/CaptureHost/CaptureHost.csproj
	gcc -shared -fPIC -o bin/libhhctrl.ocx.so stubs/win32/win32.c
	gcc -shared -fPIC -o bin/libuser32.so stubs/win32/win32.c

test: all
	$(XBUILD) tests/Tests.csproj
	@cd tests/bin && MONO_IOMAP=all LD_LIBRARY_PATH=../../bin timeout 900 nunit-console -nologo Tests.dll > nunit.log; rc=$$?; cat nunit.log; \
	sed -n 's/^Tests run: \([0-9]*\), Errors: \([0-9]*\), Failures: \([0-9]*\).*/\1 \2 \3/p' nunit.log | \
	awk '{ print $$1 - $$2 - $$3 " passed, " $$2 + $$3 " failed" }'; exit $$rc

clean:
	rm -rf bin tests/bin
	find . -name obj -type d -prune -exec rm -rf {} +

.PHONY: all test clean
