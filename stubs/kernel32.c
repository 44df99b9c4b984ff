/*
 * Stand-in for Windows' kernel32.dll, built as libkernel32.so for Mono (see src/App.config).
 * It holds only the two calls HiResTimer makes: a performance counter of 10,000,000 counts a
 * second, as Windows' own, read from the monotonic clock in 100 ns units.
 */
#include <time.h>

int QueryPerformanceFrequency(long long *frequency)
{
	*frequency = 10000000;
	return 1;
}

int QueryPerformanceCounter(long long *count)
{
	struct timespec	now;

	if (clock_gettime(CLOCK_MONOTONIC, &now) != 0)	return 0;
	*count = (long long)now.tv_sec * 10000000 + now.tv_nsec / 100;
	return 1;
}
