/*
 * Stand-in for the licence library CGO_INST_Rel.dll, which is not to be had here.
 * Built as libCGO_INST_Rel.so, where Mono's DllImport finds it. It cannot decode licence keys,
 * so it refuses every key: no key, setting or variable makes it accept one.
 */
#include <string.h>

static const char RefusalMessage[] = "License keys cannot be checked: this is a stand-in for the licence library.";

/* Returns 0 (failure) for every key and leaves the edition unset (0, Unknown). */
int CGO_INST_loadInfo(const char *key, int *edition)
{
    (void)key;
    *edition = 0;
    return 0;
}

/* Copies the reason for the last failure, cut to fit bufSize characters with its terminator. */
int CGO_INST_getLastErrorMsg(char *msg, int bufSize)
{
    size_t length = strlen(RefusalMessage);

    if (msg == NULL || bufSize <= 0)
    {
        return 0;
    }
    if (length >= (size_t)bufSize)
    {
        length = (size_t)bufSize - 1;
    }
    memcpy(msg, RefusalMessage, length);
    msg[length] = '\0';
    return (int)length;
}
