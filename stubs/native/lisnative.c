/*
 * Native stand-in for the Windows calls that the two programs make, for Linux and Mono:
 *  - kernel32's GetPrivateProfileString and WritePrivateProfileString (IniFile). Mono looks
 *    kernel32.dll up in the running program, so this library is loaded with LD_PRELOAD.
 *  - the modem-line ioctls (TIOCMGET, TIOCMSET, TIOCMBIS, TIOCMBIC) that Mono's SerialPort makes
 *    and a pseudo-terminal standing in for COM1 refuses: they are answered for a tty that lacks
 *    them, as the stand-in for the modem lines.
 *  - the executable of another process (not this one's), read by Mono from /proc/<pid>/exe to name the process
 *    (Process.GetProcessesByName): for a Mono program it is the program's assembly, as Windows
 *    names the process, instead of the mono runtime.
 *  - msi.dll's MsiEnumRelatedProducts (LISPMS_Setup), found by Mono as libmsi.so beside the exe:
 *    the installed products are the lines "<UpgradeCode> <ProductCode> <folder>" of the file
 *    that MSI_REGISTRY names (default /var/lib/msi-standin/products), written by the msiexec
 *    stand-in.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/ioctl.h>
#include <unistd.h>

/* ---- INI files ---- */

static char *unix_path(const char *path)
{
    char *p = strdup(path), *c;
    for (c = p; *c; c++)
        if (*c == '\\') *c = '/';
    return p;
}

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s)) s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1])) *--end = '\0';
    return s;
}

/* Returns the section name if the line is a section header, else NULL; the line is changed. */
static char *section_of(char *line)
{
    char *s = trim(line), *close;
    if (*s != '[' || !(close = strchr(s, ']'))) return NULL;
    *close = '\0';
    return trim(s + 1);
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *ret, int size, const char *file)
{
    char line[4096], *path = unix_path(file), *value = NULL;
    int in_section = 0;
    FILE *f = (section && key) ? fopen(path, "r") : NULL;
    free(path);
    if (f) {
        while (!value && fgets(line, sizeof line, f)) {
            char *name = section_of(line), *eq;
            if (name) { in_section = strcasecmp(name, section) == 0; continue; }
            if (!in_section || !(eq = strchr(line, '='))) continue;
            *eq = '\0';
            if (strcasecmp(trim(line), key) == 0) value = strdup(trim(eq + 1));
        }
        fclose(f);
    }
    const char *result = value ? value : (def ? def : "");
    int n = 0;
    if (size > 0) {
        n = (int)strlen(result);
        if (n > size - 1) n = size - 1;
        memcpy(ret, result, n);
        ret[n] = '\0';
    }
    free(value);
    return n;
}

long WritePrivateProfileString(const char *section, const char *key, const char *value, const char *file)
{
    char *path = unix_path(file), line[4096], copy[4096];
    char *out = NULL;
    size_t out_len = 0;
    FILE *mem = open_memstream(&out, &out_len), *f = fopen(path, "r");
    int in_section = 0, seen_section = 0, written = 0;
    if (f) {
        while (fgets(line, sizeof line, f)) {
            char *name, *eq;
            strcpy(copy, line);
            if ((name = section_of(copy))) {
                if (in_section && !written) { fprintf(mem, "%s=%s\n", key, value); written = 1; }
                in_section = strcasecmp(name, section) == 0;
                seen_section |= in_section;
            } else if (in_section && !written && (eq = strchr(copy, '='))) {
                *eq = '\0';
                if (strcasecmp(trim(copy), key) == 0) { fprintf(mem, "%s=%s\n", key, value); written = 1; continue; }
            }
            fputs(line, mem);
            if (line[strlen(line) - 1] != '\n') fputc('\n', mem);
        }
        fclose(f);
    }
    if (!written) {
        if (!seen_section) fprintf(mem, "[%s]\n", section);
        fprintf(mem, "%s=%s\n", key, value);
    }
    fclose(mem);
    f = fopen(path, "w");
    free(path);
    if (!f) { free(out); return 0; }
    fwrite(out, 1, out_len, f);
    fclose(f);
    free(out);
    return 1;
}

/* ---- Modem lines of a pseudo-terminal ---- */

static int modem_lines = TIOCM_DSR | TIOCM_CTS | TIOCM_CAR;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int result;
    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl) real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == 0 || (errno != ENOTTY && errno != EINVAL) || !isatty(fd)) return result;
    switch (request) {
    case TIOCMGET: *(int *)arg = modem_lines; return 0;
    case TIOCMSET: modem_lines = *(int *)arg; return 0;
    case TIOCMBIS: modem_lines |= *(int *)arg; return 0;
    case TIOCMBIC: modem_lines &= ~*(int *)arg; return 0;
    }
    errno = ENOTTY;
    return result;
}

/* ---- Process names ---- */

ssize_t readlink(const char *path, char *buf, size_t size)
{
    static ssize_t (*real_readlink)(const char *, char *, size_t);
    char name[64], cmdline[4096], end;
    const char *arg, *base;
    ssize_t n, len;
    int pid, fd;
    if (!real_readlink) real_readlink = (ssize_t (*)(const char *, char *, size_t))dlsym(RTLD_NEXT, "readlink");
    n = real_readlink(path, buf, size);
    if (n <= 0 || sscanf(path, "/proc/%d/ex%c", &pid, &end) != 2 || end != 'e' || path[strlen(path) - 1] != 'e' || pid == getpid()) return n;
    base = memrchr(buf, '/', n);
    base = base ? base + 1 : buf;
    if (n - (base - buf) < 4 || strncmp(base, "mono", 4) != 0) return n;
    snprintf(name, sizeof name, "/proc/%d/cmdline", pid);
    if ((fd = open(name, O_RDONLY)) < 0) return n;
    len = read(fd, cmdline, sizeof cmdline - 1);
    close(fd);
    if (len <= 0) return n;
    cmdline[len] = '\0';
    /* The first argument after the runtime that is not an option is the assembly. */
    for (arg = cmdline + strlen(cmdline) + 1; arg < cmdline + len; arg += strlen(arg) + 1) {
        if (*arg == '-') continue;
        len = (ssize_t)strlen(arg);
        if ((size_t)len > size) len = (ssize_t)size;
        memcpy(buf, arg, len);
        return len;
    }
    return n;
}

/* ---- msi.dll ---- */

#define ERROR_SUCCESS 0
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INVALID_PARAMETER 87

uint32_t MsiEnumRelatedProducts(const uint16_t *upgrade_code, uint32_t reserved, uint32_t index, uint16_t *product)
{
    char code[64], line[4096], upgrade[64], found[64];
    const char *registry = getenv("MSI_REGISTRY");
    uint32_t n = 0;
    size_t i;
    FILE *f;
    if (!upgrade_code || reserved != 0) return ERROR_INVALID_PARAMETER;
    for (i = 0; upgrade_code[i] && i < sizeof code - 1; i++) code[i] = (char)upgrade_code[i];
    code[i] = '\0';
    f = fopen(registry && *registry ? registry : "/var/lib/msi-standin/products", "r");
    if (!f) return ERROR_NO_MORE_ITEMS;
    while (fgets(line, sizeof line, f)) {
        if (sscanf(line, "%63s %63s", upgrade, found) != 2 || strcasecmp(upgrade, code) != 0) continue;
        if (n++ == index) {
            fclose(f);
            for (i = 0; found[i] && i < 38; i++) product[i] = (uint16_t)found[i];
            product[i] = 0;
            return ERROR_SUCCESS;
        }
    }
    fclose(f);
    return ERROR_NO_MORE_ITEMS;
}
