/* Înlocuitor nativ pentru API-urile Windows din kernel32.dll și wintrust.dll, folosit sub
 * Mono pe Linux prin <dllmap> din ComprimaPDF.exe.config. Conține doar punctele de intrare
 * pe care le apelează programul; handle-urile sunt descriptori de fișier obișnuiți.
 * Construire: gcc -shared -fPIC -O2 -o libwinapi.so stubs/winapi.c */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/types.h>
#include <sys/wait.h>
#include <unistd.h>

#define TRUST_E_NOSIGNATURE  ((int32_t)0x800B0100)
#define TRUST_E_BAD_DIGEST   ((int32_t)0x80096010)
#define CERT_E_UNTRUSTEDROOT ((int32_t)0x800B0109)
#define WTD_STATEACTION_CLOSE 2

/* Convertește n unități UTF-16 în UTF-8; `ies` are loc pentru 3*n octeți.
 * Surogatele fără pereche devin U+FFFD. Întoarce numărul de octeți scriși. */
static size_t utf16_la_utf8(const uint16_t *s, size_t n, char *ies)
{
    char *p = ies;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c <= 0xDBFF && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] <= 0xDFFF)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        else if (c >= 0xD800 && c <= 0xDFFF)
            c = 0xFFFD;
        if (c < 0x80) {
            *p++ = (char)c;
        } else if (c < 0x800) {
            *p++ = (char)(0xC0 | (c >> 6));
            *p++ = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            *p++ = (char)(0xE0 | (c >> 12));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        } else {
            *p++ = (char)(0xF0 | (c >> 18));
            *p++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
    }
    return (size_t)(p - ies);
}

/* ---- kernel32.dll ---------------------------------------------------- */

intptr_t GetStdHandle(int n)
{
    switch (n) {
    case -10: return 0;   /* STD_INPUT_HANDLE */
    case -11: return 1;   /* STD_OUTPUT_HANDLE */
    case -12: return 2;   /* STD_ERROR_HANDLE */
    default:  return -1;  /* INVALID_HANDLE_VALUE */
    }
}

int GetFileType(intptr_t h)
{
    struct stat st;
    if (h < 0 || h > INT32_MAX || fstat((int)h, &st) != 0)
        return 0;                                   /* FILE_TYPE_UNKNOWN */
    if (isatty((int)h))
        return 2;                                   /* FILE_TYPE_CHAR */
    if (S_ISFIFO(st.st_mode) || S_ISSOCK(st.st_mode))
        return 3;                                   /* FILE_TYPE_PIPE */
    if (S_ISREG(st.st_mode))
        return 1;                                   /* FILE_TYPE_DISK */
    return 0;
}

/* Nu există consolă Windows de atașat; e „reușit” doar dacă stdout e deschis. */
int AttachConsole(int pid)
{
    (void)pid;
    return fcntl(1, F_GETFD) != -1;
}

int WriteConsoleW(intptr_t h, const uint16_t *text, int lungime, int *scris, void *rezervat)
{
    (void)rezervat;
    if (scris) *scris = 0;
    if (h < 0 || h > INT32_MAX || lungime < 0 || (lungime > 0 && !text))
        return 0;
    char *buf = malloc(3 * (size_t)lungime + 1);
    if (!buf)
        return 0;
    size_t total = utf16_la_utf8(text, (size_t)lungime, buf), dus = 0;
    while (dus < total) {                           /* scrierile parțiale continuă */
        ssize_t k = write((int)h, buf + dus, total - dus);
        if (k < 0 && errno == EINTR)
            continue;
        if (k <= 0) {
            free(buf);
            return 0;
        }
        dus += (size_t)k;
    }
    free(buf);
    if (scris) *scris = lungime;
    return 1;
}

/* ---- wintrust.dll ---------------------------------------------------- */

/* Același layout ca structurile marshal-ate de .NET (Sequential, 64 de biți). */
typedef struct {
    uint32_t cbStruct;
    const uint16_t *pcwszFilePath;                  /* UTF-16, terminat cu 0 */
    void *hFile;
    void *pgKnownSubject;
} WINTRUST_FILE_INFO;

typedef struct {
    uint32_t cbStruct;
    void *pPolicyCallbackData;
    void *pSIPClientData;
    uint32_t dwUIChoice;
    uint32_t fdwRevocationChecks;
    uint32_t dwUnionChoice;
    WINTRUST_FILE_INFO *pFile;
    uint32_t dwStateAction;
    void *hWVTStateData;
    void *pwszURLReference;
    uint32_t dwProvFlags;
    uint32_t dwUIContext;
    void *pSignatureSettings;
} WINTRUST_DATA;

/* Verificarea Authenticode o face osslsigncode, cu CA-ul din CPDF_CA_WINTRUST. */
int32_t WinVerifyTrust(void *hwnd, void *actiune, void *date)
{
    WINTRUST_DATA *d = date;
    (void)hwnd; (void)actiune;
    if (d && d->dwStateAction == WTD_STATEACTION_CLOSE)
        return 0;
    const char *ca = getenv("CPDF_CA_WINTRUST");
    if (!ca || !*ca || !d || !d->pFile || !d->pFile->pcwszFilePath)
        return CERT_E_UNTRUSTEDROOT;

    const uint16_t *w = d->pFile->pcwszFilePath;
    size_t n = 0;
    while (w[n]) n++;
    char *cale = malloc(3 * n + 1);
    if (!cale)
        return CERT_E_UNTRUSTEDROOT;
    cale[utf16_la_utf8(w, n, cale)] = '\0';

    char *argv[] = { "osslsigncode", "verify", "-CAfile", (char *)ca,
                     "-ignore-cdp", "-ignore-crl", "-in", cale, NULL };
    int tub[2];
    if (pipe2(tub, O_CLOEXEC) != 0) {
        free(cale);
        return CERT_E_UNTRUSTEDROOT;
    }
    pid_t pid = fork();
    if (pid == 0) {                                 /* copilul: stdout+stderr în tub */
        dup2(tub[1], 1);
        dup2(tub[1], 2);
        execvp(argv[0], argv);
        _exit(127);                                 /* osslsigncode lipsește */
    }
    close(tub[1]);
    free(cale);
    if (pid < 0) {
        close(tub[0]);
        return CERT_E_UNTRUSTEDROOT;
    }

    /* Se citește toată ieșirea, altfel copilul s-ar putea bloca la scriere. */
    char *ies = NULL, bucata[4096];
    size_t len = 0;
    ssize_t k;
    while ((k = read(tub[0], bucata, sizeof bucata)) != 0) {
        if (k < 0) {
            if (errno == EINTR) continue;
            break;
        }
        char *nou = realloc(ies, len + (size_t)k + 1);
        if (!nou)
            continue;                               /* fără memorie: doar golește tubul */
        memcpy(nou + len, bucata, (size_t)k);
        ies = nou;
        len += (size_t)k;
        ies[len] = '\0';
    }
    close(tub[0]);
    int stare = -1;
    while (waitpid(pid, &stare, 0) < 0 && errno == EINTR)
        ;
    if (!ies)
        return CERT_E_UNTRUSTEDROOT;

    int32_t rez;
    if (stare != -1 && WIFEXITED(stare) && WEXITSTATUS(stare) == 0 && strstr(ies, "Succeeded"))
        rez = 0;
    else if (strstr(ies, "No signature found") || strstr(ies, "unsupported input file type"))
        rez = TRUST_E_NOSIGNATURE;                  /* fișier nesemnat sau nu e PE/CAB/MSI */
    else if (strstr(ies, "MISMATCH"))
        rez = TRUST_E_BAD_DIGEST;                   /* conținut schimbat după semnare */
    else
        rez = CERT_E_UNTRUSTEDROOT;
    free(ies);
    return rez;
}
