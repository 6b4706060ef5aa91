/*
 * Stand-in for the two kernel32 functions that TortaNor calls, for Linux under Mono
 * (Windows itself is the host these machines lack). stubs/run loads it with LD_PRELOAD;
 * Mono then finds the functions in its own process.
 */
#include <unistd.h>

/* Program.Out: a Linux process already writes to the shell's terminal; nothing to attach. */
int AttachConsole(int pid)
{
    (void)pid;
    return 0;
}

/* Collector: 2 = UEFI where the kernel shows EFI firmware, else 1 = legacy BIOS. */
int GetFirmwareType(unsigned int *firmwareType)
{
    *firmwareType = access("/sys/firmware/efi", F_OK) == 0 ? 2 : 1;
    return 1;
}
