/* STAND-IN for two Windows DLLs that the code calls through DllImport, which can't be had here.
 * Built twice by gcc into the output folder, under the names that Mono probes:
 *   libhhctrl.ocx.so  HtmlHelp, standing in for the HTML Help viewer: it prints what it would
 *                     show and returns a made-up window handle, or 0 when the file is missing.
 *   libuser32.so      DestroyWindow: prints the handle it is asked to close. */
#include <stdio.h>
#include <string.h>
#include <unistd.h>

static long next_window = 0x1000;

void *HtmlHelp(void *caller, const char *file, unsigned int command, int data)
{
	char path[4096];
	char *c;
	(void)caller;
	snprintf(path, sizeof path, "%s", file ? file : "");
	for (c = path; *c; c++)	/* Windows takes \ as a separator too */
		if (*c == '\\')
			*c = '/';
	if (access(path, R_OK) != 0) {
		printf("HtmlHelp: no help file %s\n", path);
		fflush(stdout);
		return 0;
	}
	next_window++;
	printf("HtmlHelp: showing %s (command %u, data %d) in window 0x%lx\n", path, command, data, next_window);
	fflush(stdout);
	return (void *)next_window;
}

int DestroyWindow(void *hwnd)
{
	printf("DestroyWindow: 0x%lx\n", (long)hwnd);
	fflush(stdout);
	return 1;
}
