/* Stand-in for the Win32 functions that PelvevelBrueckeWindows P/Invokes and that have no library on Linux:
 *   kernel32  AttachConsole                       (plain stand-in: succeeds)
 *   user32    GetSystemMetrics, DestroyIcon       (no remote session; nothing to destroy)
 *   advapi32  CredWrite, CredRead, CredEnumerate, CredDelete, CredFree
 *             (a small working credential store kept in a file, see Datei())
 *   wintrust  WinVerifyTrust                      (no Authenticode here: TRUST_E_NOSIGNATURE)
 * Mapped under Mono with <dllmap dll="advapi32.dll" target="libpelvevelwin32.so" os="!windows"/> etc.
 * Build: gcc -shared -fPIC -O2 -o libpelvevelwin32.so win32stub.c
 *
 * Mono: Unicode-Strings kommen als NUL-terminiertes UTF-16 und werden nach dem Aufruf freigegeben (also kopieren);
 * SetLastError liest errno nach dem Aufruf. Die Ablage: eine Zeile je Eintrag,
 *   Type Persist TargetName Comment UserName Blob
 * Strings als Hex ihrer UTF-16-Bytes, jedes Feld mit ':' davor, "-" fuer NULL. */
#define _POSIX_C_SOURCE 200809L
#include <errno.h>
#include <fcntl.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;

#define ERROR_WRITE_FAULT 29 /* Ablage nicht schreibbar */
#define ERROR_NOT_FOUND 1168
#define TRUST_E_NOSIGNATURE 0x800B0100u

typedef struct { DWORD dwLowDateTime, dwHighDateTime; } FILETIME;

typedef struct {
    DWORD Flags, Type;
    WCHAR *TargetName, *Comment;
    FILETIME LastWritten;
    DWORD CredentialBlobSize;
    uint8_t *CredentialBlob;
    DWORD Persist, AttributeCount;
    void *Attributes;
    WCHAR *TargetAlias, *UserName;
} CREDENTIALW;

/* Muss zum C#-Struct passen (LayoutKind.Sequential, 64 Bit). */
typedef char credentialw_80_bytes[sizeof(void *) != 8 ||
    (sizeof(CREDENTIALW) == 80 && offsetof(CREDENTIALW, CredentialBlob) == 40 &&
     offsetof(CREDENTIALW, Persist) == 48 && offsetof(CREDENTIALW, UserName) == 72) ? 1 : -1];

/* ---- kernel32 / user32 / wintrust ---- */

BOOL AttachConsole(int32_t pid) { (void)pid; return 1; }

int32_t GetSystemMetrics(int32_t index) { (void)index; return 0; }

BOOL DestroyIcon(void *icon) { (void)icon; return 1; }

DWORD WinVerifyTrust(void *hwnd, const void *action, void *data)
{
    (void)hwnd; (void)action; (void)data;
    return TRUST_E_NOSIGNATURE;
}

/* ---- advapi32: Anmeldeinformationen in einer Datei ---- */

typedef struct {
    DWORD typ, persist, blobLaenge;
    WCHAR *ziel, *kommentar, *benutzer; /* NUL-terminiert, NULL wenn nicht gesetzt */
    uint8_t *blob;
} Eintrag;

static size_t WLaenge(const WCHAR *s) { size_t n = 0; while (s[n]) n++; return n; }

/* Bytes eines Strings samt NUL, 0 fuer NULL. */
static size_t WBytes(const WCHAR *s) { return s ? (WLaenge(s) + 1) * sizeof(WCHAR) : 0; }

static int WGleich(const WCHAR *a, const WCHAR *b, size_t n) /* n = (size_t)-1: ganzer String */
{
    for (size_t i = 0; i < n; i++) {
        if (a[i] != b[i]) return 0;
        if (!a[i]) return 1;
    }
    return 1;
}

static const char *Datei(void)
{
    static char pfad[4096];
    const char *d = getenv("PELVEVEL_CRED_DATEI"), *x = getenv("XDG_DATA_HOME");
    if (d && *d) snprintf(pfad, sizeof pfad, "%s", d);
    else if (x && *x) snprintf(pfad, sizeof pfad, "%s/pelvevel/credentials", x);
    else snprintf(pfad, sizeof pfad, "%s/.local/share/pelvevel/credentials", getenv("HOME") ? getenv("HOME") : ".");
    return pfad;
}

static void HexSchreiben(FILE *f, const void *p, size_t n)
{
    if (!p) { fputs(" -", f); return; }
    fputs(" :", f);
    for (size_t i = 0; i < n; i++) fprintf(f, "%02x", ((const uint8_t *)p)[i]);
}

/* Liest ein Feld; haengt zwei Nullbytes an, damit es auch als WCHAR-String taugt. */
static uint8_t *HexLesen(const char *s, DWORD *laenge)
{
    if (*s != ':') return NULL;
    size_t n = strlen(++s) / 2;
    uint8_t *p = calloc(n + 2, 1);
    for (size_t i = 0; i < n; i++) sscanf(s + 2 * i, "%2hhx", &p[i]);
    if (laenge) *laenge = (DWORD)n;
    return p;
}

static void Freigeben(Eintrag *e, size_t n)
{
    for (size_t i = 0; i < n; i++) {
        free(e[i].ziel); free(e[i].kommentar); free(e[i].benutzer); free(e[i].blob);
    }
    free(e);
}

/* Alle Eintraege; eine fehlende Datei ist ein leerer Speicher. */
static Eintrag *Laden(size_t *anzahl)
{
    Eintrag *liste = NULL;
    size_t n = 0, kapazitaet = 0;
    char *zeile = NULL;
    FILE *f = fopen(Datei(), "r");
    while (f && getline(&zeile, &kapazitaet, f) > 0) {
        char *feld[6];
        int k = 0;
        for (char *t = strtok(zeile, " \n"); t && k < 6; t = strtok(NULL, " \n")) feld[k++] = t;
        if (k < 6) continue;
        liste = realloc(liste, (n + 1) * sizeof *liste);
        Eintrag *e = &liste[n++];
        e->typ = (DWORD)strtoul(feld[0], NULL, 10);
        e->persist = (DWORD)strtoul(feld[1], NULL, 10);
        e->ziel = (WCHAR *)HexLesen(feld[2], NULL);
        e->kommentar = (WCHAR *)HexLesen(feld[3], NULL);
        e->benutzer = (WCHAR *)HexLesen(feld[4], NULL);
        e->blob = HexLesen(feld[5], &e->blobLaenge);
    }
    free(zeile);
    if (f) fclose(f);
    *anzahl = n;
    return liste;
}

/* Schreibt alle Eintraege in eine Temporaerdatei und benennt sie um; legt den Ordner bei Bedarf an. */
static int Speichern(const Eintrag *e, size_t n)
{
    char tmp[4200], ordner[4096];
    snprintf(ordner, sizeof ordner, "%s", Datei());
    for (char *s = strchr(ordner + 1, '/'); s; s = strchr(s + 1, '/')) {
        *s = 0;
        mkdir(ordner, 0700);
        *s = '/';
    }
    snprintf(tmp, sizeof tmp, "%s.%ld.tmp", Datei(), (long)getpid());
    int fd = open(tmp, O_WRONLY | O_CREAT | O_TRUNC, 0600);
    FILE *f = fd < 0 ? NULL : fdopen(fd, "w");
    if (!f) return 0;
    for (size_t i = 0; i < n; i++) {
        fprintf(f, "%u %u", (unsigned)e[i].typ, (unsigned)e[i].persist);
        HexSchreiben(f, e[i].ziel, e[i].ziel ? WLaenge(e[i].ziel) * sizeof(WCHAR) : 0);
        HexSchreiben(f, e[i].kommentar, e[i].kommentar ? WLaenge(e[i].kommentar) * sizeof(WCHAR) : 0);
        HexSchreiben(f, e[i].benutzer, e[i].benutzer ? WLaenge(e[i].benutzer) * sizeof(WCHAR) : 0);
        HexSchreiben(f, e[i].blob, e[i].blobLaenge);
        fputc('\n', f);
    }
    if (fclose(f) != 0 || rename(tmp, Datei()) != 0) { unlink(tmp); return 0; }
    return 1;
}

static ptrdiff_t Suchen(const Eintrag *e, size_t n, const WCHAR *ziel, DWORD typ)
{
    for (size_t i = 0; i < n; i++)
        if (e[i].typ == typ && WGleich(e[i].ziel, ziel, (size_t)-1)) return (ptrdiff_t)i;
    return -1;
}

static WCHAR *Ablegen(char **frei, const WCHAR *s)
{
    if (!s) return NULL;
    size_t n = WBytes(s);
    WCHAR *r = memcpy(*frei, s, n);
    *frei += n;
    return r;
}

/* Ein malloc-Block: [Zeigerfeld,] CREDENTIALWs, dann Strings und Blobs — CredFree gibt alles frei. */
static void *Block(Eintrag *const *wahl, size_t n, int mitZeigern)
{
    size_t kopf = mitZeigern ? n * sizeof(CREDENTIALW *) : 0, groesse = kopf + n * sizeof(CREDENTIALW);
    for (size_t i = 0; i < n; i++)
        groesse += WBytes(wahl[i]->ziel) + WBytes(wahl[i]->kommentar) + WBytes(wahl[i]->benutzer)
                   + ((wahl[i]->blobLaenge + 1) & ~1u);
    char *p = calloc(1, groesse);
    CREDENTIALW *c = (CREDENTIALW *)(p + kopf);
    char *frei = (char *)(c + n);
    for (size_t i = 0; i < n; i++) {
        if (mitZeigern) ((CREDENTIALW **)p)[i] = &c[i];
        c[i].Type = wahl[i]->typ;
        c[i].Persist = wahl[i]->persist;
        c[i].TargetName = Ablegen(&frei, wahl[i]->ziel);
        c[i].Comment = Ablegen(&frei, wahl[i]->kommentar);
        c[i].UserName = Ablegen(&frei, wahl[i]->benutzer);
        c[i].CredentialBlobSize = wahl[i]->blobLaenge;
        c[i].CredentialBlob = memcpy(frei, wahl[i]->blob, wahl[i]->blobLaenge);
        frei += (wahl[i]->blobLaenge + 1) & ~1u;
    }
    return p;
}

static WCHAR *WKopie(const WCHAR *s) { return s ? memcpy(malloc(WBytes(s)), s, WBytes(s)) : NULL; }

BOOL CredWrite(const CREDENTIALW *c, DWORD flags)
{
    (void)flags;
    size_t n;
    Eintrag *e = Laden(&n);
    ptrdiff_t i = Suchen(e, n, c->TargetName, c->Type);
    if (i < 0) {
        e = realloc(e, (n + 1) * sizeof *e);
        i = (ptrdiff_t)n++;
    } else {
        free(e[i].ziel); free(e[i].kommentar); free(e[i].benutzer); free(e[i].blob);
    }
    e[i] = (Eintrag){ c->Type, c->Persist, c->CredentialBlobSize, WKopie(c->TargetName), WKopie(c->Comment),
                      WKopie(c->UserName), malloc(c->CredentialBlobSize + 1) };
    if (c->CredentialBlobSize) memcpy(e[i].blob, c->CredentialBlob, c->CredentialBlobSize);
    int ok = Speichern(e, n);
    Freigeben(e, n);
    errno = ok ? 0 : ERROR_WRITE_FAULT;
    return ok;
}

BOOL CredRead(const WCHAR *ziel, DWORD typ, DWORD flags, CREDENTIALW **cred)
{
    (void)flags;
    size_t n;
    Eintrag *e = Laden(&n);
    ptrdiff_t i = Suchen(e, n, ziel, typ);
    Eintrag *treffer = i < 0 ? NULL : &e[i];
    *cred = treffer ? Block(&treffer, 1, 0) : NULL;
    Freigeben(e, n);
    errno = treffer ? 0 : ERROR_NOT_FOUND;
    return treffer != NULL;
}

/* filter NULL: alle; mit '*' am Ende: Praefix; sonst genau dieser Name. */
BOOL CredEnumerate(const WCHAR *filter, DWORD flags, DWORD *anzahl, CREDENTIALW ***creds)
{
    (void)flags;
    size_t n, k = 0, laenge = filter ? WLaenge(filter) : 0;
    if (laenge && filter[laenge - 1] == '*') laenge--;
    else laenge = (size_t)-1;
    Eintrag *e = Laden(&n);
    Eintrag **wahl = malloc((n + 1) * sizeof *wahl);
    for (size_t i = 0; i < n; i++)
        if (!filter || WGleich(e[i].ziel, filter, laenge)) wahl[k++] = &e[i];
    *anzahl = (DWORD)k;
    *creds = k ? Block(wahl, k, 1) : NULL;
    free(wahl);
    Freigeben(e, n);
    errno = k ? 0 : ERROR_NOT_FOUND;
    return k != 0;
}

BOOL CredDelete(const WCHAR *ziel, DWORD typ, DWORD flags)
{
    (void)flags;
    size_t n;
    Eintrag *e = Laden(&n);
    ptrdiff_t i = Suchen(e, n, ziel, typ);
    int ok = 0;
    if (i >= 0) {
        Eintrag weg = e[i];
        memmove(&e[i], &e[i + 1], (n - (size_t)i - 1) * sizeof *e);
        ok = Speichern(e, n - 1);
        e[n - 1] = weg; /* ans Ende, damit Freigeben ihn mit freigibt */
    }
    Freigeben(e, n);
    errno = ok ? 0 : i < 0 ? ERROR_NOT_FOUND : ERROR_WRITE_FAULT;
    return ok;
}

void CredFree(void *p) { free(p); }
