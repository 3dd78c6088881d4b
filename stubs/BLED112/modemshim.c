/* Stand-in helper: plays the modem lines of the BLED112's serial port. A pty refuses the
 * modem-line ioctls that Mono's SerialPort sends, so this preloaded shim answers
 * TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC from one remembered line state when the real call fails,
 * and passes every other ioctl on.
 * Build: gcc -shared -fPIC -o modemshim.so modemshim.c -ldl ; use: LD_PRELOAD=.../modemshim.so */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <errno.h>
#include <sys/ioctl.h>

static int lines = TIOCM_DSR | TIOCM_CTS | TIOCM_CD;

int ioctl(int fd, unsigned long req, ...)
{
	static int (*real)(int, unsigned long, void *);
	va_list ap;
	va_start(ap, req);
	void *arg = va_arg(ap, void *);
	va_end(ap);
	if (!real)
		real = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
	int rc = real(fd, req, arg);
	if (rc == 0 || (req != TIOCMGET && req != TIOCMSET && req != TIOCMBIS && req != TIOCMBIC))
		return rc;
	int *v = arg;
	if (req == TIOCMGET) *v = lines;
	else if (req == TIOCMSET) lines = *v;
	else if (req == TIOCMBIS) lines |= *v;
	else lines &= ~*v;
	errno = 0;
	return 0;
}
