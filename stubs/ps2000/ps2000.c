/*
 * Stand-in for the PicoScope 2000 series driver library ps2000 (ps2000.dll) that 061
 * (MelviRix.Osci.PICO2000Comm) calls. Written from that caller only: it holds exactly the
 * functions PICO2000Comm imports, with the vendor's signatures and return conventions.
 *
 * It simulates one two-input unit (inputs A and B). The signal at each input, in volts, at the
 * time t (seconds since ps2000_run_streaming):
 *    A:  0.5 + 1.0 * sin(2 pi 50 Hz t)
 *    B: -1.0 + 4.0 * sin(2 pi 10 Hz t)
 * AC coupling removes the constant part. A sample is the voltage in counts of the input's range
 * (+-32767 = +-range), rounded; beyond the range it is clipped to +-32767 and the input's
 * overflow bit (bit 0 = A, bit 1 = B) is set. Range codes 0..10 are 10 mV .. 20 V.
 *
 * Streaming takes one sample every sample_interval_ms by the monotonic clock; the driver keeps at
 * most max_samples per input (older ones are dropped). ps2000_get_values gives the samples taken
 * since its last call (windowed 0) or the latest no_of_values (windowed 1); a disabled input's
 * buffer is left untouched.
 *
 * The unit keeps its channel setting while the process runs, as the instrument keeps its setup,
 * so a setting sent through one open holds for the next; it starts with both inputs enabled, AC,
 * 10 V (the inputs PICO2000Comm reports before it has sent a setting). Only one handle may have the unit open at a time (ps2000_open_unit gives 0 otherwise).
 */
#define _GNU_SOURCE
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <time.h>

#define CHANNELS  2
#define MAX_VALUE 32767
#define RANGES    11

static const double range_volts[RANGES] = { 0.01, 0.02, 0.05, 0.1, 0.2, 0.5, 1, 2, 5, 10, 20 };
static const double offset_volts[CHANNELS] = { 0.5, -1.0 };
static const double amplitude_volts[CHANNELS] = { 1.0, 4.0 };
static const double frequency_hz[CHANNELS] = { 50, 10 };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int16_t open_handle;         /* 0: the unit is not open */
static int16_t last_handle;
static int16_t enabled[CHANNELS] = { 1, 1 };
static int16_t dc[CHANNELS] = { 0, 0 };
static int16_t range[CHANNELS] = { 9, 9 };
static int streaming;
static int16_t interval_ms;
static int32_t max_samples;
static int16_t windowed;
static struct timespec start;
static int64_t next_sample;         /* first sample not yet returned (not windowed) */

static int valid(int16_t handle)
{
    return handle > 0 && handle == open_handle;
}

static int64_t samples_taken(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    int64_t ms = (int64_t)(now.tv_sec - start.tv_sec) * 1000 + (now.tv_nsec - start.tv_nsec) / 1000000;
    return ms / interval_ms + 1;    /* sample 0 is taken at the start */
}

static int16_t sample(int ch, int64_t no, int16_t *overflow)
{
    double t = (double)no * interval_ms / 1000.0;
    double v = amplitude_volts[ch] * sin(2 * M_PI * frequency_hz[ch] * t);
    if (dc[ch])
        v += offset_volts[ch];
    double counts = round(v / range_volts[range[ch]] * MAX_VALUE);
    if (counts > MAX_VALUE || counts < -MAX_VALUE) {
        *overflow |= (int16_t)(1 << ch);
        counts = counts > 0 ? MAX_VALUE : -MAX_VALUE;
    }
    return (int16_t)counts;
}

int16_t ps2000_open_unit(void)
{
    int16_t handle = 0;
    pthread_mutex_lock(&lock);
    if (open_handle == 0) {
        last_handle = last_handle >= 32767 ? 1 : last_handle + 1;
        open_handle = handle = last_handle;
        streaming = 0;
    }
    pthread_mutex_unlock(&lock);
    return handle;
}

int16_t ps2000_close_unit(int16_t handle)
{
    pthread_mutex_lock(&lock);
    int ok = valid(handle);
    if (ok) {
        open_handle = 0;
        streaming = 0;
    }
    pthread_mutex_unlock(&lock);
    return (int16_t)ok;
}

/* Lines: 0 driver version, 1 USB version, 2 hardware version, 3 variant, 4 batch and serial,
   5 calibration date, 6 error code. Gives the length written, 0 for a bad handle or line. */
int16_t ps2000_get_unit_info(int16_t handle, char *str, int16_t length, int16_t line)
{
    static const char *const info[] = { "stand-in 1.0", "2.0", "1", "2202", "STANDIN/0001", "01Jan00", "0" };
    pthread_mutex_lock(&lock);
    int ok = valid(handle) && str != NULL && length > 0 && line >= 0 && line < (int16_t)(sizeof info / sizeof info[0]);
    int16_t n = 0;
    if (ok) {
        snprintf(str, (size_t)length, "%s", info[line]);
        n = (int16_t)strlen(str);
    }
    pthread_mutex_unlock(&lock);
    return n;
}

int16_t ps2000_set_channel(int16_t handle, int16_t channel, int16_t enable, int16_t dc_coupled, int16_t range_code)
{
    pthread_mutex_lock(&lock);
    int ok = valid(handle) && channel >= 0 && channel < CHANNELS && range_code >= 0 && range_code < RANGES;
    if (ok) {
        enabled[channel] = enable != 0;
        dc[channel] = dc_coupled != 0;
        range[channel] = range_code;
    }
    pthread_mutex_unlock(&lock);
    return (int16_t)ok;
}

int16_t ps2000_run_streaming(int16_t handle, int16_t sample_interval_ms, int32_t max, int16_t window)
{
    pthread_mutex_lock(&lock);
    int ok = valid(handle) && sample_interval_ms > 0 && max > 0;
    if (ok) {
        interval_ms = sample_interval_ms;
        max_samples = max;
        windowed = window != 0;
        next_sample = 0;
        clock_gettime(CLOCK_MONOTONIC, &start);
        streaming = 1;
    }
    pthread_mutex_unlock(&lock);
    return (int16_t)ok;
}

/* Gives the number of samples written to each enabled input's buffer, 0 when not streaming. */
int32_t ps2000_get_values(int16_t handle, int16_t *buffer_a, int16_t *buffer_b, int16_t *buffer_c,
                          int16_t *buffer_d, int16_t *overflow, int32_t no_of_values)
{
    int16_t *buffers[CHANNELS] = { buffer_a, buffer_b };
    int16_t flags = 0;
    int32_t n = 0;
    (void)buffer_c;
    (void)buffer_d;
    pthread_mutex_lock(&lock);
    if (valid(handle) && streaming && no_of_values > 0) {
        int64_t taken = samples_taken();
        int64_t first = windowed ? taken - no_of_values : next_sample;
        if (first < taken - max_samples)
            first = taken - max_samples;
        if (first < 0)
            first = 0;
        int64_t end = first + no_of_values < taken ? first + no_of_values : taken;
        n = (int32_t)(end - first);
        for (int ch = 0; ch < CHANNELS; ch++) {
            if (!enabled[ch] || buffers[ch] == NULL)
                continue;
            for (int32_t i = 0; i < n; i++)
                buffers[ch][i] = sample(ch, first + i, &flags);
        }
        if (!windowed)
            next_sample = end;
    }
    pthread_mutex_unlock(&lock);
    if (overflow != NULL)
        *overflow = flags;
    return n;
}

int16_t ps2000_stop(int16_t handle)
{
    pthread_mutex_lock(&lock);
    int ok = valid(handle);
    if (ok)
        streaming = 0;
    pthread_mutex_unlock(&lock);
    return (int16_t)ok;
}
