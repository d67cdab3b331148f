/* Stand-in for the packet-redirect driver interface pridenor_api_new_net: no driver runs here, so
 * every call is recorded, one line each, to the file named by SRN_LOG (else stderr). srn_init and
 * srn_enable succeed unless SRN_FAIL names them. */
#include <stdio.h>
#include <stdlib.h>
#include <stdarg.h>
#include <string.h>

static void record(const char *format, ...)
{
    const char *path = getenv("SRN_LOG");
    FILE *out = path && *path ? fopen(path, "a") : stderr;
    if (!out) return;
    va_list args;
    va_start(args, format);
    vfprintf(out, format, args);
    va_end(args);
    fputc('\n', out);
    if (out != stderr) fclose(out);
}

static int fails(const char *name)
{
    const char *fail = getenv("SRN_FAIL");
    return fail && strstr(fail, name) != NULL;
}

int srn_init(void)
{
    record("srn_init");
    return !fails("srn_init");
}

int srn_addOption(int type, const char *value)
{
    record("srn_addOption %d %s", type, value ? value : "");
    return 1;
}

void srn_startRule(void) { record("srn_startRule"); }
void srn_endRule(void) { record("srn_endRule"); }

int srn_enable(int start)
{
    record("srn_enable %d", start);
    return !fails("srn_enable");
}

int srn_replaceRulesMode(int start)
{
    record("srn_replaceRulesMode %d", start);
    return 1;
}
