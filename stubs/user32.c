/* Stand-in for Windows' user32.dll (built as libuser32.so): only the two calls that
   the installer makes. A top-level window is a Unix datagram socket in the folder
   $USER32_WINDOWS (else /tmp/user32); a broadcast message goes to each of them. */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

struct window_message { unsigned int msg; intptr_t wParam, lParam; };

static const char *user32_windows(void)
{
	const char *dir = getenv("USER32_WINDOWS");
	return dir && *dir ? dir : "/tmp/user32";
}

/* The same name gives the same number in every process, in 0xC000-0xFFFF. */
unsigned int RegisterWindowMessage(const char *name)
{
	unsigned int h = 2166136261u;
	while (*name)
		h = (h ^ (unsigned char)*name++) * 16777619u;
	return 0xC000 + h % 0x4000;
}

/* Only HWND_BROADCAST (0xffff) is known: there is no other window handle here. */
intptr_t SendMessageTimeout(intptr_t hWnd, unsigned int msg, intptr_t wParam, intptr_t lParam,
	unsigned int flags, unsigned int timeout, intptr_t *result)
{
	struct window_message m = { msg, wParam, lParam };
	struct sockaddr_un to = { AF_UNIX };
	const char *dir = user32_windows();
	struct dirent *e;
	int sent = 0, s;
	DIR *d;
	if (hWnd != 0xffff || !(d = opendir(dir)))
		return 0;
	s = socket(AF_UNIX, SOCK_DGRAM, 0);
	while ((e = readdir(d)))
	{
		if (e->d_name[0] == '.')
			continue;
		snprintf(to.sun_path, sizeof to.sun_path, "%s/%s", dir, e->d_name);
		if (sendto(s, &m, sizeof m, MSG_DONTWAIT, (struct sockaddr *)&to, sizeof to) == sizeof m)
			sent++;
	}
	close(s);
	closedir(d);
	if (result)
		*result = 0;
	return sent > 0;
}
