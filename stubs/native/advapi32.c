/* Stand-in for the Windows credential store (advapi32 CredWriteW, CredReadW, CredFree): each generic
 * entry is kept in a file ~/.credentials/<target name in hex> holding the user name and the blob. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef uint16_t wchar;

typedef struct
{
	uint32_t Flags, Type;
	wchar *TargetName, *Comment;
	uint32_t LastWritten[2];
	uint32_t CredentialBlobSize;
	uint8_t *CredentialBlob;
	uint32_t Persist, AttributeCount;
	void *Attributes;
	wchar *TargetAlias, *UserName;
} CREDENTIAL;

static size_t wlen(const wchar *s)
{
	size_t n = 0;
	while (s && s[n]) n++;
	return n;
}

static void entry_path(const wchar *target, char *path, size_t size)
{
	const char *home = getenv("HOME");
	int n = snprintf(path, size, "%s/.credentials", home ? home : ".");
	mkdir(path, 0700);
	n += snprintf(path + n, size - n, "/");
	for (size_t i = 0; i < wlen(target) && n + 5 < (int)size; i++) n += snprintf(path + n, size - n, "%04x", target[i]);
}

int CredWriteW(const CREDENTIAL *credential, uint32_t flags)
{
	char path[4096];
	entry_path(credential->TargetName, path, sizeof path);
	FILE *f = fopen(path, "wb");
	if (!f) return 0;
	uint32_t user_len = wlen(credential->UserName);
	fwrite(&user_len, 4, 1, f);
	fwrite(credential->UserName, 2, user_len, f);
	fwrite(&credential->CredentialBlobSize, 4, 1, f);
	fwrite(credential->CredentialBlob, 1, credential->CredentialBlobSize, f);
	return fclose(f) == 0;
}

int CredReadW(const wchar *target, uint32_t type, int flags, CREDENTIAL **credential)
{
	char path[4096];
	uint32_t user_len, blob_size;
	entry_path(target, path, sizeof path);
	FILE *f = fopen(path, "rb");
	if (!f) return 0;
	if (fread(&user_len, 4, 1, f) != 1 || user_len > 65536)
	{
		fclose(f);
		return 0;
	}
	size_t target_len = wlen(target);
	CREDENTIAL *c = calloc(1, sizeof *c + 2 * (target_len + 1 + user_len + 1) + 65536);
	c->Type = type;
	c->TargetName = (wchar *)(c + 1);
	memcpy(c->TargetName, target, 2 * target_len);
	c->UserName = c->TargetName + target_len + 1;
	int ok = fread(c->UserName, 2, user_len, f) == user_len && fread(&blob_size, 4, 1, f) == 1 && blob_size <= 65536;
	c->CredentialBlob = (uint8_t *)(c->UserName + user_len + 1);
	ok = ok && fread(c->CredentialBlob, 1, blob_size, f) == blob_size;
	fclose(f);
	if (!ok)
	{
		free(c);
		return 0;
	}
	c->CredentialBlobSize = blob_size;
	*credential = c;
	return 1;
}

void CredFree(void *buffer) { free(buffer); }
