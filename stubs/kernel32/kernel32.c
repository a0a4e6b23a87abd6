/*
 * Stand-in for the one kernel32.dll function the launcher core calls on Linux/Mono:
 * SetThreadExecutionState, which asks Windows to keep the machine awake while an installation
 * runs (IstaLauncherCore's NativeMethods). There is no such request to make here; it keeps the
 * requested state and returns the previous one, as the caller expects. Built with gcc into
 * libkernel32.so (stubs/stubs.targets), which writes the dllmap beside the core's assembly.
 */
#define ES_CONTINUOUS 0x80000000u

static unsigned int state = ES_CONTINUOUS;

unsigned int SetThreadExecutionState(unsigned int flags)
{
    unsigned int previous = state;
    state = flags;
    return previous;
}
