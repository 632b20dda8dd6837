/* Stand-in for kernel32's Beep (the PC speaker, a device this host lacks).
   It prints the sound it would make and reports success. */
#include <stdio.h>

int Beep(int freq, int duration)
{
    printf("Beep %d Hz, %d ms\n", freq, duration);
    fflush(stdout);
    return 1;
}
