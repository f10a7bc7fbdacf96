/*
 * Stand-in, for running the drivers under Mono on Linux, for what Windows and a serial port's
 * modem lines give them. Built by stubs/run into build/libtorvovanstubs.so (loaded with LD_PRELOAD)
 * and linked there as libuser32.so and libcomdlg32.so.
 *   kernel32 OutputDebugString  -> the text on standard error (standard output is the UCI channel)
 *   user32 SetWindowPos         -> reports success (the dialogs are TopMost already)
 *   comdlg32 GetSaveFileName    -> zenity --file-selection --save
 *   ioctl                       -> TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC succeed on a pseudo-terminal
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/wait.h>
#include <unistd.h>

void OutputDebugString(const char *s)
{
	fputs(s, stderr);
	fflush(stderr);
}

int SetWindowPos(void *hWnd, void *hWndInsertAfter, int x, int y, int cx, int cy, int uFlags)
{
	return 1;
}

/* UTF-16 (zero-terminated) to UTF-8, at most n bytes with the final zero. */
static void utf16_to_utf8(const uint16_t *src, char *dst, size_t n)
{
	size_t k = 0;
	for (; src && *src && k + 4 < n; src++) {
		unsigned c = *src;
		if (c < 0x80) dst[k++] = (char)c;
		else if (c < 0x800) { dst[k++] = (char)(0xC0 | c >> 6); dst[k++] = (char)(0x80 | (c & 0x3F)); }
		else { dst[k++] = (char)(0xE0 | c >> 12); dst[k++] = (char)(0x80 | ((c >> 6) & 0x3F)); dst[k++] = (char)(0x80 | (c & 0x3F)); }
	}
	dst[k] = 0;
}

/* UTF-8 to UTF-16 with its final zero, at most max characters in all. */
static void utf8_to_utf16(const unsigned char *src, uint16_t *dst, int max)
{
	int k = 0;
	while (*src && k + 1 < max) {
		unsigned c = *src++;
		if (c >= 0xE0 && src[0] && src[1]) { c = (c & 0x0F) << 12 | (src[0] & 0x3F) << 6 | (src[1] & 0x3F); src += 2; }
		else if (c >= 0xC0 && src[0]) { c = (c & 0x1F) << 6 | (src[0] & 0x3F); src++; }
		dst[k++] = (uint16_t)c;
	}
	dst[k] = 0;
}

/* The block is read as OpenFileName.cs lays it out: 32-bit offsets, filter 12, file 28,
 * nMaxFile 32, title 48. In a 64-bit process nMaxFile has overwritten the upper half of the
 * file-buffer pointer, so that half is taken from the block's own address. */
int GetSaveFileName(unsigned char *ofn)
{
	uint32_t low;
	int32_t nMaxFile;
	uintptr_t filterPtr, titlePtr, filePtr;
	char title[512], filter[1024], path[4096];
	char *argv[24];
	int argc = 0, fd[2], status;
	ssize_t r, got = 0;
	pid_t pid;

	memcpy(&filterPtr, ofn + 12, sizeof filterPtr);
	memcpy(&low, ofn + 28, sizeof low);
	memcpy(&nMaxFile, ofn + 32, sizeof nMaxFile);
	memcpy(&titlePtr, ofn + 48, sizeof titlePtr);
	filePtr = sizeof(void *) > 4 ? (((uintptr_t)ofn >> 16 >> 16) << 16 << 16) | low : low;

	argv[argc++] = "zenity";
	argv[argc++] = "--file-selection";
	argv[argc++] = "--save";
	utf16_to_utf8((const uint16_t *)titlePtr, title + 8, sizeof title - 8);
	if (title[8]) { memcpy(title, "--title=", 8); argv[argc++] = title; }
	/* Filter "Name\0*.a;*.b\0...\0\0": each pair becomes --file-filter=Name | *.a *.b */
	const uint16_t *f = (const uint16_t *)filterPtr;
	size_t used = 0;
	while (f && *f && argc < 20) {
		char name[256], pattern[256];
		utf16_to_utf8(f, name, sizeof name);
		while (*f) f++;
		f++;
		utf16_to_utf8(f, pattern, sizeof pattern);
		while (*f) f++;
		f++;
		for (char *p = pattern; *p; p++) if (*p == ';') *p = ' ';
		int n = snprintf(filter + used, sizeof filter - used, "--file-filter=%s | %s", name, pattern);
		if (n < 0 || used + n + 1 >= sizeof filter) break;
		argv[argc++] = filter + used;
		used += n + 1;
	}
	argv[argc] = NULL;

	if (pipe(fd) != 0) return 0;
	pid = fork();
	if (pid == 0) {
		dup2(fd[1], 1);
		close(fd[0]);
		close(fd[1]);
		execvp("zenity", argv);
		_exit(127);
	}
	close(fd[1]);
	while (pid > 0 && (r = read(fd[0], path + got, sizeof path - 1 - got)) > 0) got += r;
	close(fd[0]);
	path[got] = 0;
	if (pid < 0 || waitpid(pid, &status, 0) < 0 || !WIFEXITED(status) || WEXITSTATUS(status) != 0) return 0;
	while (got > 0 && (path[got - 1] == '\n' || path[got - 1] == '\r')) path[--got] = 0;
	if (got == 0) return 0;
	utf8_to_utf16((const unsigned char *)path, (uint16_t *)filePtr, nMaxFile);
	return 1;
}

/* On a pseudo-terminal the modem-line requests answer ENOTTY and Mono's SerialPort.Open fails;
 * for those four only, success is answered (TIOCMGET: no line up). */
int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, ...);
	va_list ap;
	void *arg;
	int r;

	va_start(ap, request);
	arg = va_arg(ap, void *);
	va_end(ap);
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	r = real_ioctl(fd, request, arg);
	if (r == -1 && errno == ENOTTY &&
	    (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
		if (request == TIOCMGET && arg)
			*(int *)arg = 0;
		return 0;
	}
	return r;
}
