/* Stand-in for PowerPoint's process (POWERPNT.EXE), started by the stand-in Application so that PPTControl
   finds a process named POWERPNT. It does nothing but run until it is ended or its starter is gone. */
#include <stdio.h>

int main(void)
{
    while (getchar() != EOF)
    {
    }
    return 0;
}
