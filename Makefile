STUBS = bin/libuser32.so bin/aps.exe bin/libwinspool.drv.so

all: bin/APSDotNet.dll $(STUBS)

bin/APSDotNet.dll: src/Installer.cs src/APSDotNet.csproj
	dotnet build src -o bin

$(STUBS): | bin
bin:
	mkdir -p bin

bin/libuser32.so: stubs/user32.c
	gcc -shared -fPIC -o $@ $<

bin/aps.exe: stubs/aps.c bin/libuser32.so
	gcc -o $@ $< -Lbin -luser32 -Wl,-rpath,'$$ORIGIN'

bin/libwinspool.drv.so: stubs/winspool.c
	gcc -shared -fPIC -o $@ $< -lcups

test: all
	dotnet test tests

.PHONY: all test
