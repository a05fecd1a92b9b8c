/*
 * STAND-IN (off Windows only): the Win32 calls EvleBex.Core makes, answered from the fake Windows
 * state instead of Windows. derle.sh builds this one file into stubs/lib/lib{advapi32,kernel32,
 * netapi32,wtsapi32}.dll.so, which .NET and Mono find for [DllImport("advapi32.dll")] etc. through
 * LD_LIBRARY_PATH.
 *
 *   advapi32  LogonUserW                        checks a line of  $EVLEBEX_WINDOWS/hesaplar
 *   kernel32  CloseHandle                       (name:password:group1,group2)
 *   netapi32  NetUserEnum, NetLocalGroupEnum, NetUserGetLocalGroups, NetApiBufferFree
 *             (local groups = groups named in hesaplar + lines of the optional file gruplar)
 *   wtsapi32  WTSEnumerateSessionsW, WTSQuerySessionInformationW, WTSLogoffSession, WTSFreeMemory
 *             from $EVLEBEX_WINDOWS/oturumlar (id|user|state|logon|disconnect|lastinput, Unix
 *             seconds, 0 = none); WTSLogoffSession removes the session's line.
 *
 * $EVLEBEX_WINDOWS defaults to /tmp/evlebex-windows. Strings are UTF-16, structures have the Windows
 * (x64) layouts, times are FILETIME ticks (100 ns since 1601).
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef int BOOL;
typedef uint32_t DWORD;

#define ERROR_LOGON_FAILURE 1326
#define ERROR_NOT_FOUND 1168
#define NERR_UserNotFound 2221
#define HATA(kod) (errno = (kod), 0)

/* ---- helpers: files, UTF-8 <-> UTF-16 ---- */

static const char *yol(const char *ad, char *tampon, size_t boy)
{
    const char *kok = getenv("EVLEBEX_WINDOWS");
    snprintf(tampon, boy, "%s/%s", kok && *kok ? kok : "/tmp/evlebex-windows", ad);
    return tampon;
}

/* Reads a state file into lines (without line ends); returns the line count, lines in *satirlar. */
static int oku(const char *ad, char ***satirlar)
{
    char p[4096];
    FILE *f = fopen(yol(ad, p, sizeof p), "r");
    int n = 0, kap = 16;
    *satirlar = malloc(kap * sizeof(char *));
    if (!f) return 0;
    char *satir = NULL;
    size_t boy = 0;
    while (getline(&satir, &boy, f) >= 0) {
        satir[strcspn(satir, "\r\n")] = 0;
        if (!*satir) continue;
        if (n == kap) *satirlar = realloc(*satirlar, (kap *= 2) * sizeof(char *));
        (*satirlar)[n++] = strdup(satir);
    }
    free(satir);
    fclose(f);
    return n;
}

static void birak(char **satirlar, int n)
{
    for (int i = 0; i < n; i++) free(satirlar[i]);
    free(satirlar);
}

static size_t w_boy(const WCHAR *s)
{
    size_t n = 0;
    while (s && s[n]) n++;
    return n;
}

/* UTF-16 -> newly allocated UTF-8 ("" for NULL). */
static char *u8(const WCHAR *s)
{
    size_t n = w_boy(s);
    char *c = malloc(n * 3 + 1), *q = c;
    for (size_t i = 0; i < n; i++) {
        uint32_t k = s[i];
        if (k >= 0xD800 && k < 0xDC00 && i + 1 < n)
            k = 0x10000 + ((k - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (k < 0x80) *q++ = k;
        else if (k < 0x800) { *q++ = 0xC0 | k >> 6; *q++ = 0x80 | (k & 63); }
        else if (k < 0x10000) { *q++ = 0xE0 | k >> 12; *q++ = 0x80 | (k >> 6 & 63); *q++ = 0x80 | (k & 63); }
        else { *q++ = 0xF0 | k >> 18; *q++ = 0x80 | (k >> 12 & 63); *q++ = 0x80 | (k >> 6 & 63); *q++ = 0x80 | (k & 63); }
    }
    *q = 0;
    return c;
}

/* UTF-8 -> UTF-16 into w (room for at most yer units, 0-terminated); returns units written. */
static size_t u16(const char *s, WCHAR *w, size_t yer)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t n = 0;
    while (*p && n + 1 < yer) {
        uint32_t k = *p++;
        int ek = k >= 0xF0 ? 3 : k >= 0xE0 ? 2 : k >= 0xC0 ? 1 : 0;
        k &= ek == 3 ? 7 : ek == 2 ? 15 : ek == 1 ? 31 : 127;
        while (ek-- && (*p & 0xC0) == 0x80) k = k << 6 | (*p++ & 63);
        if (k >= 0x10000 && n + 2 < yer) { w[n++] = 0xD800 + ((k - 0x10000) >> 10); w[n++] = 0xDC00 + (k & 0x3FF); }
        else if (k < 0x10000) w[n++] = k;
    }
    w[n] = 0;
    return n;
}

/*
 * Builds a level-0 NetApi buffer: an array of `adet` LPWSTR followed by the UTF-16 copies of
 * metinler[i] (never more units than UTF-8 bytes). One block, so NetApiBufferFree is a free().
 */
static unsigned char *dizi(int adet, char **metinler)
{
    size_t toplam = adet * sizeof(WCHAR *);
    for (int i = 0; i < adet; i++) toplam += (strlen(metinler[i]) + 1) * sizeof(WCHAR);
    WCHAR **tampon = calloc(1, toplam + 8), *bos = (WCHAR *)(tampon + adet);
    for (int i = 0; i < adet; i++) {
        tampon[i] = bos;
        bos += u16(metinler[i], bos, strlen(metinler[i]) + 1) + 1;
    }
    return (unsigned char *)tampon;
}

/* ---- accounts ---- */

/* Splits "name:password:groups" in place; returns 0 for a malformed line. */
static int hesap(char *satir, char **ad, char **parola, char **gruplar)
{
    char *a = strchr(satir, ':'), *b = strrchr(satir, ':');
    if (!a) return 0;
    *a = 0;
    *ad = satir;
    *parola = a + 1;
    *gruplar = "";
    if (b != a) { *b = 0; *gruplar = b + 1; }
    return 1;
}

/* Domain prefix ("FIRMA\ali") is dropped; names compare without case like Windows. */
static const char *sade(const char *ad)
{
    const char *t = strrchr(ad, '\\');
    return t ? t + 1 : ad;
}

BOOL LogonUserW(const WCHAR *kullanici, const WCHAR *alan, const WCHAR *parola, DWORD tur,
                DWORD saglayici, void **belirtec)
{
    (void)alan; (void)tur; (void)saglayici;
    char **s, *ad = u8(kullanici), *gizli = u8(parola), *a, *p, *g;
    int n = oku("hesaplar", &s), tamam = 0;
    for (int i = 0; i < n && !tamam; i++)
        tamam = hesap(s[i], &a, &p, &g) && *ad && !strcasecmp(a, ad) && !strcmp(p, gizli);
    birak(s, n);
    free(ad);
    free(gizli);
    if (!tamam) return HATA(ERROR_LOGON_FAILURE);
    *belirtec = malloc(1);
    return 1;
}

BOOL CloseHandle(void *tutamac)
{
    free(tutamac);
    return 1;
}

/* Adds ad to liste (n entries) unless already there (case ignored). */
static void ekle(char **liste, int *n, char *ad)
{
    for (int i = 0; i < *n; i++)
        if (!strcasecmp(liste[i], ad)) return;
    liste[(*n)++] = ad;
}

/* Local groups: of one user (kim != NULL) or all of them. Returns a NetApi buffer. */
static int gruplar(const char *kim, unsigned char **tampon, int *bulundu)
{
    char **s, **e, *a, *p, *g, *liste[4096];
    int n = oku("hesaplar", &s), m = 0, adet = 0;
    *bulundu = kim == NULL;
    for (int i = 0; i < n; i++) {
        if (!hesap(s[i], &a, &p, &g)) continue;
        if (kim && strcasecmp(a, kim)) continue;
        *bulundu = 1;
        for (char *t = strtok(g, ","); t && adet < 4096; t = strtok(NULL, ","))
            if (*t) ekle(liste, &adet, t);
    }
    if (!kim) m = oku("gruplar", &e);
    for (int i = 0; i < m && adet < 4096; i++) ekle(liste, &adet, e[i]);
    *tampon = dizi(adet, liste);
    birak(s, n);
    if (!kim) birak(e, m);
    return adet;
}

/* Level 0 only: USER_INFO_0 { LPWSTR usri0_name; }. */
DWORD NetUserEnum(const WCHAR *sunucu, DWORD duzey, DWORD suzgec, unsigned char **tampon,
                  DWORD azami, DWORD *okunan, DWORD *toplam, DWORD *devam)
{
    (void)sunucu; (void)duzey; (void)suzgec; (void)azami;
    char **s, *a, *p, *g, *adlar[4096];
    int n = oku("hesaplar", &s), adet = 0;
    for (int i = 0; i < n && adet < 4096; i++)
        if (hesap(s[i], &a, &p, &g)) adlar[adet++] = a;
    *tampon = dizi(adet, adlar);
    *okunan = *toplam = adet;
    if (devam) *devam = 0;
    birak(s, n);
    return 0;
}

/* Level 0 only: LOCALGROUP_INFO_0 { LPWSTR lgrpi0_name; }. */
DWORD NetLocalGroupEnum(const WCHAR *sunucu, DWORD duzey, unsigned char **tampon, DWORD azami,
                        DWORD *okunan, DWORD *toplam, void *devam)
{
    (void)sunucu; (void)duzey; (void)azami;
    int var;
    *okunan = *toplam = gruplar(NULL, tampon, &var);
    if (devam) *(uintptr_t *)devam = 0;
    return 0;
}

/* Level 0 only: LOCALGROUP_USERS_INFO_0 { LPWSTR lgrui0_name; }; the flag (indirect) changes nothing. */
DWORD NetUserGetLocalGroups(const WCHAR *sunucu, const WCHAR *kullanici, DWORD duzey, DWORD bayrak,
                            unsigned char **tampon, DWORD azami, DWORD *okunan, DWORD *toplam)
{
    (void)sunucu; (void)duzey; (void)bayrak; (void)azami;
    char *ad = u8(kullanici);
    int var, adet = gruplar(sade(ad), tampon, &var);
    free(ad);
    if (!var) {
        free(*tampon);
        *tampon = NULL;
        *okunan = *toplam = 0;
        return NERR_UserNotFound;
    }
    *okunan = *toplam = adet;
    return 0;
}

DWORD NetApiBufferFree(void *tampon)
{
    free(tampon);
    return 0;
}

/* ---- sessions ---- */

enum { WTSActive = 0, WTSDisconnected = 4 };
enum { WTSUserName = 5, WTSSessionInfo = 24 };

typedef struct {
    DWORD SessionId;
    WCHAR *pWinStationName;
    int State;
} WTS_SESSION_INFOW;

typedef struct {
    int State;
    DWORD SessionId, IncomingBytes, OutgoingBytes, IncomingFrames, OutgoingFrames,
        IncomingCompressedBytes, OutgoingCompressedBytes;
    WCHAR WinStationName[32], Domain[17], UserName[21];
    int64_t ConnectTime, DisconnectTime, LastInputTime, LogonTime, CurrentTime;
} WTSINFOW;

typedef struct {
    DWORD id;
    char kullanici[256];
    int durum;
    int64_t giris, kopus, son;
} Oturum;

static int oturum(const char *satir, Oturum *o)
{
    char durum[32];
    long long g, k, s;
    if (sscanf(satir, "%u|%255[^|]|%31[^|]|%lld|%lld|%lld", &o->id, o->kullanici, durum, &g, &k, &s) != 6)
        return 0;
    o->durum = strcasecmp(durum, "Active") ? WTSDisconnected : WTSActive;
    o->giris = g;
    o->kopus = k;
    o->son = s;
    return 1;
}

static int oturum_bul(DWORD id, Oturum *o)
{
    char **s;
    int n = oku("oturumlar", &s), var = 0;
    for (int i = 0; i < n && !var; i++) var = oturum(s[i], o) && o->id == id;
    birak(s, n);
    return var;
}

/* Unix seconds -> FILETIME ticks; 0 stays 0. */
static int64_t dosya_zamani(int64_t saniye)
{
    return saniye ? (saniye + 11644473600LL) * 10000000LL : 0;
}

BOOL WTSEnumerateSessionsW(void *sunucu, DWORD ayrik, DWORD surum, WTS_SESSION_INFOW **tampon,
                           DWORD *adet)
{
    (void)sunucu; (void)ayrik; (void)surum;
    char **s;
    int n = oku("oturumlar", &s), m = 0;
    Oturum o;
    *tampon = calloc(n + 1, sizeof(WTS_SESSION_INFOW));
    for (int i = 0; i < n; i++) {
        if (!oturum(s[i], &o)) continue;
        (*tampon)[m].SessionId = o.id;
        (*tampon)[m++].State = o.durum;
    }
    *adet = m;
    birak(s, n);
    return 1;
}

BOOL WTSQuerySessionInformationW(void *sunucu, DWORD kimlik, int sinif, void **tampon, DWORD *boy)
{
    (void)sunucu;
    Oturum o;
    if (!oturum_bul(kimlik, &o)) return HATA(ERROR_NOT_FOUND);
    if (sinif == WTSUserName) {
        size_t yer = strlen(o.kullanici) + 1;
        *tampon = malloc(yer * sizeof(WCHAR));
        *boy = (u16(o.kullanici, *tampon, yer) + 1) * sizeof(WCHAR);
    } else if (sinif == WTSSessionInfo) {
        WTSINFOW *b = calloc(1, sizeof(WTSINFOW));
        b->State = o.durum;
        b->SessionId = o.id;
        u16(o.kullanici, b->UserName, 21);
        b->ConnectTime = b->LogonTime = dosya_zamani(o.giris);
        b->DisconnectTime = dosya_zamani(o.kopus);
        b->LastInputTime = dosya_zamani(o.son);
        b->CurrentTime = dosya_zamani(time(NULL));
        *tampon = b;
        *boy = sizeof *b;
    } else {
        return HATA(87); /* ERROR_INVALID_PARAMETER */
    }
    return 1;
}

BOOL WTSLogoffSession(void *sunucu, DWORD kimlik, BOOL bekle)
{
    (void)sunucu; (void)bekle;
    char **s, p[4096], gecici[4200];
    Oturum o;
    int n = oku("oturumlar", &s), var = 0;
    snprintf(gecici, sizeof gecici, "%s.%d", yol("oturumlar", p, sizeof p), (int)getpid());
    FILE *f = fopen(gecici, "w");
    if (!f) { birak(s, n); return HATA(5); }
    for (int i = 0; i < n; i++) {
        if (oturum(s[i], &o) && o.id == kimlik) var = 1;
        else fprintf(f, "%s\n", s[i]);
    }
    fclose(f);
    birak(s, n);
    if (!var) { unlink(gecici); return HATA(ERROR_NOT_FOUND); }
    rename(gecici, p);
    return 1;
}

void WTSFreeMemory(void *tampon)
{
    free(tampon);
}
