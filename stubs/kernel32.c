/* Substitut de kernel32.dll i d'una unitat de CD fora de Windows: CreateFile,
   DeviceIoControl i SetErrorMode tal com els crida XDisc.cs. No és un lector
   de veritat: la unitat X existeix quan la variable d'entorn UNITAT_X nomena
   una imatge de disc, un .iso (dades, sectors de 2048 bytes) o un .cue amb un
   FILE "x.bin" BINARY de sectors de 2352 bytes. La bandeja oberta és el
   fitxer IMATGE.oberta al costat de la imatge. Es compila amb
   gcc -shared -fPIC com a kernel32.dll.so, el nom que .NET busca a Linux. */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>

#define TEXT 128

struct unitat {
    int iso, disc, text, npistes;
    int64_t mida;                   /* bytes de la imatge en obrir-la */
    int num[100], audio[100], lba[100];
    char titol[100][TEXT], artista[100][TEXT];   /* 0 = àlbum, 1..n = pistes */
    char bin[4096], oberta[4200];
};
static struct unitat u[26];
static char lletra[4096];          /* unitat de cada descriptor obert */
static uint32_t errmode;

static int falla(int e) { errno = e; return 0; }

/* Copia el text entre cometes de la línia s a dst. */
static void cometes(const char *s, char *dst, int max) {
    const char *a = strchr(s, '"'), *b = strrchr(s, '"');
    int n = 0;
    if (a && b > a) { n = b - a - 1; if (n > max - 1) n = max - 1; memcpy(dst, a + 1, n); }
    dst[n] = 0;
}

/* Llegeix el .cue: el .bin (relatiu al .cue), les pistes i el CD-TEXT. */
static void llegeix_cue(struct unitat *d, const char *cue) {
    FILE *f = fopen(cue, "rb");
    const char *barra = strrchr(cue, '/');
    char l[1024], *s;
    int k, m, sec, fr, n = barra ? barra - cue + 1 : 0;
    if (!f) return;
    while (fgets(l, sizeof l, f)) {
        for (s = l; *s == ' ' || *s == '\t'; s++) ;
        k = d->npistes;        /* abans del primer TRACK, l'àlbum */
        if (!strncmp(s, "FILE ", 5)) {
            memcpy(d->bin, cue, n);
            cometes(s, d->bin + n, sizeof d->bin - n);
        } else if (!strncmp(s, "TRACK ", 6) && k < 99) {
            d->num[k] = atoi(s + 6);
            d->audio[k] = strstr(s, "AUDIO") != NULL;
            d->npistes++;
        } else if (!strncmp(s, "INDEX 01 ", 9) && k > 0) {
            if (sscanf(s + 9, "%d:%d:%d", &m, &sec, &fr) == 3)
                d->lba[k - 1] = (m * 60 + sec) * 75 + fr;
        } else if (!strncmp(s, "TITLE ", 6)) {
            cometes(s, d->titol[k], TEXT); d->text = 1;
        } else if (!strncmp(s, "PERFORMER ", 10)) {
            cometes(s, d->artista[k], TEXT); d->text = 1;
        }
    }
    fclose(f);
}

/* Obre \\.\X: (UTF-16). Amb la bandeja oberta o sense la imatge, la unitat
   s'obre igualment (sobre /dev/null) però no té disc. */
intptr_t CreateFile(const uint16_t *nom, uint32_t acces, uint32_t comp,
                    void *sa, uint32_t disp, uint32_t flags, void *tpl) {
    char var[] = "UNITAT_X";
    const char *img;
    struct unitat *d;
    struct stat st;
    int fd = -1, c = nom[4], n;
    if (c < 'A' || c > 'Z' || !(var[7] = c, img = getenv(var))) { errno = 2; return -1; }
    d = &u[c - 'A'];
    memset(d, 0, sizeof *d);
    snprintf(d->oberta, sizeof d->oberta, "%s.oberta", img);
    n = strlen(img);
    d->iso = n > 4 && !strcasecmp(img + n - 4, ".iso");
    if (d->iso) {                  /* una pista de dades, la 1, al LBA 0 */
        snprintf(d->bin, sizeof d->bin, "%s", img);
        d->npistes = 1; d->num[0] = 1;
    } else
        llegeix_cue(d, img);
    if (d->npistes && access(d->oberta, F_OK) != 0) fd = open(d->bin, O_RDONLY);
    d->disc = fd >= 0;
    if (d->disc && fstat(fd, &st) == 0) d->mida = st.st_size;
    if (fd < 0) fd = open("/dev/null", O_RDONLY);
    if (fd >= 0 && fd < (int)sizeof lletra) lletra[fd] = c;
    return fd;
}

/* Posa el minut, el segon i el frame del LBA (+150) a p[0..2]. */
static void msf(uint8_t *p, int lba) {
    lba += 150;
    p[0] = lba / 4500; p[1] = lba / 75 % 60; p[2] = lba % 75;
}

int DeviceIoControl(intptr_t h, uint32_t codi, uint8_t *in, int nin,
                    uint8_t *out, int nout, int *ret, void *ov) {
    struct unitat *d;
    char b[100 * TEXT + 100];
    const char *s;
    uint8_t *p;
    int64_t off;
    uint32_t cnt;
    int i, t, m, n = 0;
    *ret = 0;
    if (h < 0 || h >= (intptr_t)sizeof lletra || !lletra[h]) return falla(6);
    d = &u[lletra[h] - 'A'];
    if (codi == 0x002D4808) {                  /* EJECT_MEDIA: obre la bandeja */
        close(open(d->oberta, O_WRONLY | O_CREAT, 0644));
        return 1;
    }
    if (codi == 0x002D480C) {                  /* LOAD_MEDIA: la tanca */
        unlink(d->oberta);
        return 1;
    }
    if (!d->disc) return falla(21);            /* no preparada: sense disc */
    switch (codi) {
    case 0x00024000:                           /* READ_TOC */
        n = 4 + (d->npistes + 1) * 8;
        if (n > nout) return falla(122);
        memset(out, 0, n);
        out[0] = (n - 2) >> 8; out[1] = (n - 2) & 255;
        out[2] = d->num[0]; out[3] = d->num[d->npistes - 1];
        for (i = 0; i <= d->npistes; i++) {
            p = out + 4 + i * 8;
            p[1] = 0x10 | (i < d->npistes && !d->audio[i] ? 4 : 0);
            p[2] = i < d->npistes ? d->num[i] : 0xAA;
            msf(p + 5, i < d->npistes ? d->lba[i] : d->mida / (d->iso ? 2048 : 2352));
        }
        break;
    case 0x00024054:                           /* READ_TOC_EX: CD-TEXT */
        if (nin < 1 || in[0] != 5 || !d->text) return falla(1);
        n = 4;
        for (t = 0; t < 2; t++) {
            for (m = 0, i = 0; i <= d->npistes; i++) {
                s = t ? d->artista[i] : d->titol[i];
                strcpy(b + m, s); m += strlen(s) + 1;
            }
            for (i = 0; i < m; i += 12, n += 18) {
                if (n + 18 > nout) return falla(122);
                memset(out + n, 0, 18);
                out[n] = 0x80 + t;
                memcpy(out + n + 4, b + i, m - i < 12 ? m - i : 12);
            }
        }
        out[0] = (n - 2) >> 8; out[1] = (n - 2) & 255; out[2] = out[3] = 0;
        break;
    case 0x0002403E:                           /* RAW_READ: sectors d'àudio */
        if (nin < 16) return falla(87);
        memcpy(&off, in, 8); memcpy(&cnt, in + 8, 4);
        n = cnt * 2352;
        if (d->iso || n > nout || pread(h, out, n, off / 2048 * 2352) != n) return falla(23);
        break;
    case 0x00024058:                           /* GET_CONFIGURATION: CD-ROM */
        if (nout < 8) return falla(122);
        n = 8; memset(out, 0, 8); out[7] = 0x08;
        break;
    case 0x0007405C:                           /* DISK_GET_LENGTH_INFO */
        if (nout < 8) return falla(122);
        n = 8; memcpy(out, &d->mida, 8);
        break;
    default:
        return falla(1);
    }
    *ret = n;
    return 1;
}

uint32_t SetErrorMode(uint32_t mode) {
    uint32_t abans = errmode;
    errmode = mode;
    return abans;
}
