/* Stand-in for the three kernel32.dll calls that the launcher's download and
   play paths make outside a try (RunPriorityScope, StackService's launch exe),
   so that those paths run on Linux. The test project builds it with gcc into
   its output as kernel32.dll, where DllImport("kernel32.dll") finds it. */
#include <stddef.h>
#include <stdint.h>
#include <unistd.h>

static unsigned int execution_state = 0x80000000u;

/* Returns the previous state, as Windows does. */
unsigned int SetThreadExecutionState(unsigned int flags)
{
    unsigned int previous = execution_state;
    execution_state = flags;
    return previous;
}

int SetProcessInformation(void *process, int information_class, void *information, int size)
{
    return 1;
}

/* UTF-16 (with surrogate pairs) to UTF-8; 0 when it does not fit. */
static int to_utf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    while (*in) {
        uint32_t c = *in++;
        if (c >= 0xD800 && c < 0xDC00 && *in >= 0xDC00 && *in < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*in++ - 0xDC00);
        if (n + 5 > size)
            return 0;
        if (c < 0x80) {
            out[n++] = (char)c;
        } else if (c < 0x800) {
            out[n++] = (char)(0xC0 | c >> 6);
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[n++] = (char)(0xE0 | c >> 12);
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xF0 | c >> 18);
            out[n++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
    return 1;
}

/* Links fileName to existingFileName; nonzero on success. */
int CreateHardLink(const uint16_t *file_name, const uint16_t *existing_file_name, void *security_attributes)
{
    char to[4096], from[4096];
    return to_utf8(file_name, to, sizeof to) && to_utf8(existing_file_name, from, sizeof from)
        && link(from, to) == 0;
}
