/* Stand-in for ActivePrint's client aps.exe: it opens its window (a socket named after
   its pid in $USER32_WINDOWS, else /tmp/user32), says that it runs, and waits until
   the installer asks it to close. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/un.h>
#include <unistd.h>

struct window_message { unsigned int msg; intptr_t wParam, lParam; };
unsigned int RegisterWindowMessage(const char *name);

int main(void)
{
	unsigned int close_msg = RegisterWindowMessage("450ADECE-63A1-4266-89F2-798B510A0294");
	struct sockaddr_un window = { AF_UNIX };
	struct window_message m;
	const char *dir = getenv("USER32_WINDOWS");
	int s = socket(AF_UNIX, SOCK_DGRAM, 0);
	dir = dir && *dir ? dir : "/tmp/user32";
	mkdir(dir, 0777);
	snprintf(window.sun_path, sizeof window.sun_path, "%s/%d", dir, (int)getpid());
	if (bind(s, (struct sockaddr *)&window, sizeof window) != 0)
	{
		perror(window.sun_path);
		return 1;
	}
	printf("aps: running, window %s\n", window.sun_path);
	fflush(stdout);
	while (recv(s, &m, sizeof m, 0) >= 0)
	{
		if (m.msg == close_msg && m.wParam == 1)
			break;
	}
	unlink(window.sun_path);
	printf("aps: closing\n");
	return 0;
}
