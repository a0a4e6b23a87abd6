/*
 * Stand-in for the Windows Installer library (msi.dll) on Linux/Mono: the five functions that
 * the service's MsiInstallation (src/BelviVex/IstaLauncherService/Impl/Msi) and the Updater.exe
 * stand-in call. Built with gcc into libmsi.so (stubs/stubs.targets); the dllmap that
 * stubs/msi/dllmap.xslt writes into the calling exe's .config maps "Msi" and "msi.dll" to it.
 *
 * It installs nothing: MsiInstallProduct and MsiApplyPatch check that the package file exists,
 * report the steps through the external UI handler set by MsiSetExternalUI (and to the file
 * named by MsiEnableLog), and return ERROR_SUCCESS, or ERROR_INSTALL_PACKAGE_OPEN_FAILED when
 * the package is missing. Strings: CharSet.Unicode arguments arrive as UTF-16, the others and
 * the UI handler's message as UTF-8 (Mono's Ansi).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

#define ERROR_SUCCESS 0u
#define ERROR_INVALID_PARAMETER 87u
#define ERROR_INSTALL_PACKAGE_OPEN_FAILED 1619u

/* INSTALLMESSAGE types, in the top byte of the message type. */
#define MESSAGE_ERROR 0x01000000u
#define MESSAGE_ACTIONSTART 0x08000000u
#define MESSAGE_PROGRESS 0x0A000000u
#define MESSAGE_INSTALLEND 0x1B000000u

typedef int (*ui_handler)(void *context, unsigned int message_type, const char *message);

static ui_handler handler;
static unsigned int handler_filter;
static void *handler_context;
static int ui_level = 1; /* INSTALLUILEVEL_DEFAULT */
static char *log_file;

static char *utf8_from_utf16(const uint16_t *text)
{
    size_t length = 0, out = 0;
    char *result;
    if (!text)
        return NULL;
    while (text[length])
        length++;
    result = malloc(length * 3 + 1);
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) {
            result[out++] = (char)c;
        } else if (c < 0x800) {
            result[out++] = (char)(0xC0 | c >> 6);
            result[out++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            result[out++] = (char)(0xE0 | c >> 12);
            result[out++] = (char)(0x80 | (c >> 6 & 0x3F));
            result[out++] = (char)(0x80 | (c & 0x3F));
        } else {
            result[out++] = (char)(0xF0 | c >> 18);
            result[out++] = (char)(0x80 | (c >> 12 & 0x3F));
            result[out++] = (char)(0x80 | (c >> 6 & 0x3F));
            result[out++] = (char)(0x80 | (c & 0x3F));
        }
    }
    result[out] = '\0';
    return result;
}

/* Every message goes to the log file; the UI handler gets those its filter bit (1 << type) asks for. */
static void report(unsigned int message_type, const char *message)
{
    if (log_file) {
        FILE *log = fopen(log_file, "a");
        if (log) {
            fprintf(log, "%s\n", message);
            fclose(log);
        }
    }
    if (handler && (handler_filter & (1u << (message_type >> 24))))
        handler(handler_context, message_type, message);
}

static unsigned int run(const char *action, const char *package, const char *command_line)
{
    char message[4096], now[16];
    struct stat status;
    time_t seconds = time(NULL);

    if (!package || !*package)
        return ERROR_INVALID_PARAMETER;
    if (stat(package, &status) != 0 || !S_ISREG(status.st_mode)) {
        snprintf(message, sizeof message, "This installation package could not be opened: %s", package);
        report(MESSAGE_ERROR, message);
        return ERROR_INSTALL_PACKAGE_OPEN_FAILED;
    }
    strftime(now, sizeof now, "%H:%M:%S", localtime(&seconds));
    report(MESSAGE_PROGRESS, "1: 0 2: 1 3: 0 4: 0");
    snprintf(message, sizeof message, "Action %s: %s. %s", now, action, command_line && *command_line ? command_line : "no properties");
    report(MESSAGE_ACTIONSTART, message);
    report(MESSAGE_PROGRESS, "1: 2 2: 1 3: 0 4: 0");
    snprintf(message, sizeof message, "%s of %s completed: 0", action, package);
    report(MESSAGE_INSTALLEND, message);
    return ERROR_SUCCESS;
}

unsigned int MsiInstallProduct(const uint16_t *package_path, const uint16_t *command_line)
{
    char *package = utf8_from_utf16(package_path), *properties = utf8_from_utf16(command_line);
    unsigned int result = run("InstallProduct", package, properties);
    free(package);
    free(properties);
    return result;
}

unsigned int MsiApplyPatch(const char *patch_package, const char *install_package, int install_type, const char *command_line)
{
    (void)install_package;
    (void)install_type;
    return run("ApplyPatch", patch_package, command_line);
}

/* A null file name ends logging; without INSTALLLOGATTRIBUTES_APPEND (1) the log starts empty. */
unsigned int MsiEnableLog(unsigned int log_mode, const uint16_t *log_file_path, unsigned int log_attributes)
{
    (void)log_mode;
    free(log_file);
    log_file = utf8_from_utf16(log_file_path);
    if (log_file && !(log_attributes & 1u)) {
        FILE *log = fopen(log_file, "w");
        if (log)
            fclose(log);
    }
    return ERROR_SUCCESS;
}

int MsiSetInternalUI(int level, void **window)
{
    int previous = ui_level;
    (void)window;
    if (level != 0) /* INSTALLUILEVEL_NOCHANGE */
        ui_level = level;
    return previous;
}

ui_handler MsiSetExternalUI(ui_handler new_handler, unsigned int message_filter, void *context)
{
    ui_handler previous = handler;
    handler = new_handler;
    handler_filter = message_filter;
    handler_context = context;
    return previous;
}
