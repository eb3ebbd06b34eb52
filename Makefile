vpath %.cs 001_windows/src/windows 002_XiaomiMusicRekordbox/src/XiaomiMusicRekordbox

all: build/CellMasterUpdateGuard.exe build/MtpMetadata.exe build/stubs/libole32.so

build/%.exe: %.cs
	mkdir -p build
	mcs -out:$@ -r:System.Web.Extensions $<

build/stubs/libole32.so: stubs/ole32.c
	mkdir -p build/stubs
	cc -shared -fPIC -Wall -o $@ $<

test: all
	bash tests/run.sh

.PHONY: all test
