/*
 * Stand-in for the Windows .NET runtime's mscoree.dll, which Mono does not have: it exports the one
 * function that the plugin library imports, StrongNameSignatureVerificationEx, and does the real check
 * by handing on to Mono's sn tool: `sn -q -vf FILE` when verification is forced, `sn -q -v FILE`
 * otherwise, run without a shell. Built by src/PluginManager.csproj as libmscoree.so.
 */
#include <spawn.h>
#include <stdint.h>
#include <stdlib.h>
#include <errno.h>
#include <sys/wait.h>

typedef int BOOL;

extern char **environ;

/* Converts a NUL-terminated UTF-16 string to a new NUL-terminated UTF-8 string. */
static char *utf16_to_utf8(const uint16_t *text)
{
	size_t length = 0;
	while (text[length])
		length++;

	char *result = malloc(length * 3 + 1);
	char *out = result;
	if (result == NULL)
		return NULL;

	for (size_t i = 0; i < length; i++)
	{
		uint32_t c = text[i];
		if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);

		if (c < 0x80)
			*out++ = (char)c;
		else if (c < 0x800)
		{
			*out++ = (char)(0xC0 | (c >> 6));
			*out++ = (char)(0x80 | (c & 0x3F));
		}
		else if (c < 0x10000)
		{
			*out++ = (char)(0xE0 | (c >> 12));
			*out++ = (char)(0x80 | ((c >> 6) & 0x3F));
			*out++ = (char)(0x80 | (c & 0x3F));
		}
		else
		{
			*out++ = (char)(0xF0 | (c >> 18));
			*out++ = (char)(0x80 | ((c >> 12) & 0x3F));
			*out++ = (char)(0x80 | ((c >> 6) & 0x3F));
			*out++ = (char)(0x80 | (c & 0x3F));
		}
	}
	*out = '\0';
	return result;
}

/* Answers TRUE when the file's strong-name signature verifies; sets *pfWasVerified when the check ran. */
BOOL StrongNameSignatureVerificationEx(const uint16_t *wszFilePath, BOOL fForceVerification, BOOL *pfWasVerified)
{
	char *path = utf16_to_utf8(wszFilePath);
	char *argv[] = { "sn", "-q", fForceVerification ? "-vf" : "-v", path, NULL };
	pid_t pid;
	int status = 0;
	int ran = path != NULL && posix_spawnp(&pid, "sn", NULL, NULL, argv, environ) == 0;

	free(path);
	if (ran)
	{
		while (waitpid(pid, &status, 0) < 0)
		{
			if (errno != EINTR)
			{
				ran = 0;
				break;
			}
		}
	}
	ran = ran && WIFEXITED(status);

	if (pfWasVerified != NULL)
		*pfWasVerified = ran;
	return ran && WEXITSTATUS(status) == 0;
}
