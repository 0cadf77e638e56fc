/* Stand-in for Resources/remsig.dll, the signing server's client: a context, and the person's default
 * certificate (DER) fetched from <endpoint>/certificates/<person_id> with the seed sent as X-Secret-Token. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <curl/curl.h>

typedef struct
{
	unsigned char *value;
	intptr_t len, index, disabled, id;
} RemsigCertificate;

typedef struct
{
	unsigned char *data;
	size_t len;
} Buffer;

static size_t collect(char *data, size_t size, size_t count, void *user)
{
	Buffer *b = user;
	unsigned char *grown = realloc(b->data, b->len + size * count);
	if (!grown) return 0;
	memcpy(grown + b->len, data, size * count);
	b->data = grown;
	b->len += size * count;
	return size * count;
}

int remsig_init_context(void **context)
{
	*context = curl_easy_init();
	return *context == NULL;
}

void remsig_free_context(void *context) { curl_easy_cleanup(context); }

int remsig_get_default_certificate(void *context, const char *endpoint, const char *person_id, const char *seed, RemsigCertificate *cert)
{
	CURL *curl = context;
	Buffer body = { NULL, 0 };
	char *id = curl_easy_escape(curl, person_id, 0);
	char *url = malloc(strlen(endpoint) + strlen(id) + 16);
	char *header = malloc(strlen(seed) + 20);
	strcpy(url, endpoint);
	strcat(strcat(url, "/certificates/"), id);
	strcat(strcpy(header, "X-Secret-Token: "), seed);
	struct curl_slist *headers = curl_slist_append(NULL, header);
	curl_easy_setopt(curl, CURLOPT_URL, url);
	curl_easy_setopt(curl, CURLOPT_HTTPHEADER, headers);
	curl_easy_setopt(curl, CURLOPT_FAILONERROR, 1L);
	curl_easy_setopt(curl, CURLOPT_WRITEFUNCTION, collect);
	curl_easy_setopt(curl, CURLOPT_WRITEDATA, &body);
	CURLcode rc = curl_easy_perform(curl);
	curl_slist_free_all(headers);
	curl_free(id);
	free(url);
	free(header);
	if (rc != CURLE_OK || body.len == 0)
	{
		free(body.data);
		return 1;
	}
	memset(cert, 0, sizeof *cert);
	cert->value = body.data;
	cert->len = body.len;
	return 0;
}

void remsig_free_cert_content(void *context, RemsigCertificate *cert)
{
	free(cert->value);
	cert->value = NULL;
	cert->len = 0;
}
