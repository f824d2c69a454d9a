/*
 * Stand-in for the two Windows kernel32 calls that StopWatch imports, for Mono off Windows.
 * The counter is the monotonic clock in nanoseconds, so the frequency is 1,000,000,000.
 * The library's build compiles it to libkernel32.so; kernel32.dll.config maps it for Mono.
 */
#include <stdint.h>
#include <time.h>

int QueryPerformanceCounter(int64_t *count)
{
	struct timespec ts;
	if (clock_gettime(CLOCK_MONOTONIC, &ts) != 0)
		return 0;
	*count = (int64_t)ts.tv_sec * 1000000000 + ts.tv_nsec;
	return 1;
}

int QueryPerformanceFrequency(int64_t *frequency)
{
	*frequency = 1000000000;
	return 1;
}
