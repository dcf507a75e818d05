/*
 * Stand-in for VanMail.dll, the native mail library that FeedBackToCBS calls: its six functions, sending
 * through libcurl's SMTP. Built as libVanMail.so next to DiskFeedBack.exe, where Mono looks for
 * DllImport("VanMail.dll"). Strings arrive as BStr: a pointer to NUL-terminated UTF-16.
 */
#include <curl/curl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static char *server, *user, *password, *sender, *recipient, *subject, *body;
static int port;
static char **affixes;
static int affixCount;

/* The UTF-8 form of a UTF-16 string. */
static char *utf8(const uint16_t *text)
{
    size_t length = 0;
    while (text != NULL && text[length] != 0)
    {
        ++length;
    }
    char *result = malloc(length * 3 + 1), *out = result;
    for (size_t i = 0; i < length; ++i)
    {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        }
        if (c < 0x80)
        {
            *out++ = c;
        }
        else if (c < 0x800)
        {
            *out++ = 0xC0 | c >> 6;
            *out++ = 0x80 | (c & 0x3F);
        }
        else if (c < 0x10000)
        {
            *out++ = 0xE0 | c >> 12;
            *out++ = 0x80 | (c >> 6 & 0x3F);
            *out++ = 0x80 | (c & 0x3F);
        }
        else
        {
            *out++ = 0xF0 | c >> 18;
            *out++ = 0x80 | (c >> 12 & 0x3F);
            *out++ = 0x80 | (c >> 6 & 0x3F);
            *out++ = 0x80 | (c & 0x3F);
        }
    }
    *out = '\0';
    return result;
}

static void keep(char **field, const uint16_t *text)
{
    free(*field);
    *field = utf8(text);
}

/* A session with the server, logged in with the user and password. */
static CURL *session(void)
{
    char url[600];
    CURL *curl = curl_easy_init();
    snprintf(url, sizeof url, "smtp://%s:%d", server, port);
    curl_easy_setopt(curl, CURLOPT_URL, url);
    curl_easy_setopt(curl, CURLOPT_USERNAME, user);
    curl_easy_setopt(curl, CURLOPT_PASSWORD, password);
    return curl;
}

static struct curl_slist *header(struct curl_slist *headers, const char *name, const char *value)
{
    char *line = malloc(strlen(name) + strlen(value) + 3);
    sprintf(line, "%s: %s", name, value);
    headers = curl_slist_append(headers, line);
    free(line);
    return headers;
}

int Login(const uint16_t *mailServer, const uint16_t *userName, const uint16_t *pass, int nPort)
{
    keep(&server, mailServer);
    keep(&user, userName);
    keep(&password, pass);
    port = nPort;
    CURL *curl = session();
    curl_easy_setopt(curl, CURLOPT_CONNECT_ONLY, 1L);
    CURLcode result = curl_easy_perform(curl);
    curl_easy_cleanup(curl);
    return result == CURLE_OK ? 0 : -1;
}

void SetAddress(const uint16_t *userMail, const uint16_t *cbsMail)
{
    keep(&sender, userMail);
    keep(&recipient, cbsMail);
}

void RemoveAllAffix(void)
{
    while (affixCount > 0)
    {
        free(affixes[--affixCount]);
    }
}

int AddAffixPath(const uint16_t *affixPath)
{
    char *path = utf8(affixPath);
    FILE *file = fopen(path, "rb");
    if (file == NULL)
    {
        free(path);
        return 0;
    }
    fclose(file);
    affixes = realloc(affixes, (affixCount + 1) * sizeof *affixes);
    affixes[affixCount++] = path;
    return 1;
}

void SetMail(const uint16_t *mailSubject, const uint16_t *content)
{
    keep(&subject, mailSubject);
    keep(&body, content);
}

int Send(void)
{
    CURL *curl = session();
    curl_mime *mime = curl_mime_init(curl);
    curl_mimepart *part = curl_mime_addpart(mime);
    struct curl_slist *recipients = curl_slist_append(NULL, recipient);
    struct curl_slist *headers = header(header(header(NULL, "Subject", subject), "From", sender), "To", recipient);
    curl_mime_data(part, body, CURL_ZERO_TERMINATED);
    curl_mime_type(part, "text/plain; charset=utf-8");
    curl_mime_encoder(part, "quoted-printable");
    for (int i = 0; i < affixCount; ++i)
    {
        part = curl_mime_addpart(mime);
        curl_mime_filedata(part, affixes[i]);
        curl_mime_encoder(part, "base64");
    }
    curl_easy_setopt(curl, CURLOPT_MAIL_FROM, sender);
    curl_easy_setopt(curl, CURLOPT_MAIL_RCPT, recipients);
    curl_easy_setopt(curl, CURLOPT_HTTPHEADER, headers);
    curl_easy_setopt(curl, CURLOPT_MIMEPOST, mime);
    CURLcode result = curl_easy_perform(curl);
    curl_easy_cleanup(curl);
    curl_mime_free(mime);
    curl_slist_free_all(recipients);
    curl_slist_free_all(headers);
    return result == CURLE_OK ? 0 : -1;
}
