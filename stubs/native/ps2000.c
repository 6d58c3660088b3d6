/* Stands in for Pico Technology's ps2000 driver (ps2000.dll, loaded by Mono as libps2000.so from
 * the program's folder): the entry points PicoScopeDevice declares, with its argument types.
 * One virtual two-channel PicoScope 2000 is attached. Its built-in signal generator output is
 * wired to channel A; channel B is an open input (0 V). A block capture samples the inputs every
 * 10 ns x 2^timebase x oversample from the moment run_block is called, reading the generator's
 * waveform at that instant of its free-running cycle (it starts anew when it is set), scaled to
 * the channel's range: +-32767 is full scale, beyond it the sample clips and the channel's
 * overflow bit is set. AC coupling removes the generator's offset. Only one unit exists: while it
 * is open, open_unit finds no further unit and returns 0.
 * Calls that fail return 0; sweeps and triggering on a channel are not simulated and are refused. */
#include <math.h>
#include <stdint.h>
#include <string.h>
#include <time.h>

#define HANDLE 1
#define CHANNELS 2
#define MAX_VALUE 32767
#define MEMORY 8064          /* samples, shared by the enabled channels */
#define MAX_TIMEBASE 20
#define NONE_SOURCE 5        /* trigger source: none */
#define GEN_MAX_VOLTS 2.0    /* the generator's output stays within +-2 V */
#define GEN_MAX_HZ 100000.0

enum { SINE, SQUARE, TRIANGLE, RAMP_UP, RAMP_DOWN, DC_VOLTAGE, WAVE_TYPES };

static const double range_volts[] = { 0.01, 0.02, 0.05, 0.1, 0.2, 0.5, 1, 2, 5, 10, 20 };
#define RANGES (int)(sizeof range_volts / sizeof range_volts[0])

static const char *unit_info[] = {
    "2.1.5.23",     /* 0 driver version */
    "1.1",          /* 1 USB version */
    "1",            /* 2 hardware version */
    "2203",         /* 3 variant */
    "CMY27/104",    /* 4 batch and serial */
    "12Mar19",      /* 5 calibration date */
};
#define INFO_LINES (int)(sizeof unit_info / sizeof unit_info[0])

static struct {
    int open;
    struct { int enabled, dc, range; } channel[CHANNELS];
    double gen_offset, gen_pk_to_pk, gen_hz, gen_start;
    int gen_wave, gen_on;
    double block_start, interval_s;
    int block_samples, running, have_data;
} scope;

static double now_s(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec * 1e-9;
}

static int valid(int16_t handle)
{
    return scope.open && handle == HANDLE;
}

static int enabled_channels(void)
{
    int n = 0;
    for (int i = 0; i < CHANNELS; i++)
        n += scope.channel[i].enabled;
    return n > 0 ? n : 1;
}

/* Interval in seconds and memory per channel for a timebase, or 0 when not possible. */
static int timebase_ok(int16_t timebase, int32_t samples, int16_t oversample, double *interval, int32_t *max)
{
    if (timebase < 0 || timebase > MAX_TIMEBASE || oversample < 1)
        return 0;
    *interval = 10e-9 * (1 << timebase) * oversample;
    *max = MEMORY / enabled_channels() / oversample;
    return samples > 0 && samples <= *max;
}

/* The generator's output in volts at a moment (seconds on the monotonic clock). */
static double generator(double t)
{
    if (!scope.gen_on)
        return 0;
    double p = scope.gen_hz * (t - scope.gen_start);
    p -= floor(p);
    double w;
    switch (scope.gen_wave) {
    case SINE: w = sin(2 * M_PI * p); break;
    case SQUARE: w = p < 0.5 ? 1 : -1; break;
    case TRIANGLE: w = p < 0.5 ? 4 * p - 1 : 3 - 4 * p; break;
    case RAMP_UP: w = 2 * p - 1; break;
    case RAMP_DOWN: w = 1 - 2 * p; break;
    default: w = 0; break;
    }
    return scope.gen_offset + scope.gen_pk_to_pk / 2 * w;
}

void ps2000_apply_fix(int32_t fix_number, int16_t value)
{
    /* Fixes are for particular production units; this one needs none. */
    (void)fix_number;
    (void)value;
}

int16_t ps2000_open_unit(void)
{
    if (scope.open)
        return 0;
    memset(&scope, 0, sizeof scope);
    scope.open = 1;
    return HANDLE;
}

int16_t ps2000_close_unit(int16_t handle)
{
    if (!valid(handle))
        return 0;
    scope.open = 0;
    return 1;
}

/* Copies line `line` of the unit's information, cut to fit with its terminating NUL; gives the
 * number of characters copied. */
int16_t ps2000_get_unit_info(int16_t handle, int8_t *text, int16_t length, int16_t line)
{
    if (!valid(handle) || text == NULL || length < 1 || line < 0 || line >= INFO_LINES)
        return 0;
    int n = (int)strlen(unit_info[line]);
    if (n > length - 1)
        n = length - 1;
    memcpy(text, unit_info[line], n);
    text[n] = 0;
    return (int16_t)n;
}

int16_t ps2000_set_trigger(int16_t handle, int16_t source, int16_t threshold, int16_t direction,
                           int16_t delay, int16_t auto_trigger_ms)
{
    (void)threshold; (void)direction; (void)delay; (void)auto_trigger_ms;
    return valid(handle) && source == NONE_SOURCE;
}

int16_t ps2000_get_timebase(int16_t handle, int16_t timebase, int32_t no_of_samples, int32_t *time_interval,
                            int16_t *time_units, int16_t oversample, int32_t *max_samples)
{
    double interval;
    int32_t max;
    if (!valid(handle) || !timebase_ok(timebase, no_of_samples, oversample, &interval, &max))
        return 0;
    *time_interval = (int32_t)lround(interval * 1e9);
    *time_units = 2; /* ns */
    *max_samples = max;
    return 1;
}

int16_t ps2000_set_channel(int16_t handle, int16_t channel, int16_t enabled, int16_t dc, int16_t range)
{
    if (!valid(handle) || channel < 0 || channel >= CHANNELS || range < 0 || range >= RANGES)
        return 0;
    scope.channel[channel].enabled = enabled != 0;
    scope.channel[channel].dc = dc != 0;
    scope.channel[channel].range = range;
    return 1;
}

/* Offset and peak to peak in microvolts; frequencies in Hz. A sweep (different start and stop
 * with a step and a dwell time) is refused. */
int16_t ps2000_set_sig_gen_built_in(int16_t handle, int32_t offset_voltage, int32_t pk_to_pk, int32_t wave_type,
                                    float start_frequency, float stop_frequency, float increment,
                                    float dwell_time, int32_t sweep_type, int32_t sweeps)
{
    (void)sweep_type; (void)sweeps;
    double offset = offset_voltage * 1e-6, amplitude = pk_to_pk * 1e-6 / 2;
    if (!valid(handle) || wave_type < 0 || wave_type >= WAVE_TYPES || pk_to_pk < 0
        || fabs(offset) + amplitude > GEN_MAX_VOLTS || start_frequency <= 0 || start_frequency > GEN_MAX_HZ)
        return 0;
    if (stop_frequency != start_frequency && increment > 0 && dwell_time > 0)
        return 0;
    scope.gen_offset = offset;
    scope.gen_pk_to_pk = pk_to_pk * 1e-6;
    scope.gen_wave = wave_type;
    scope.gen_hz = start_frequency;
    scope.gen_start = now_s();
    scope.gen_on = 1;
    return 1;
}

int16_t ps2000_run_block(int16_t handle, int32_t no_of_samples, int16_t timebase, int16_t oversample,
                         int32_t *time_indisposed_ms)
{
    double interval;
    int32_t max;
    if (!valid(handle) || !timebase_ok(timebase, no_of_samples, oversample, &interval, &max))
        return 0;
    scope.block_start = now_s();
    scope.interval_s = interval;
    scope.block_samples = no_of_samples;
    scope.running = 1;
    scope.have_data = 0;
    *time_indisposed_ms = (int32_t)ceil(no_of_samples * interval * 1000);
    return 1;
}

static int block_done(void)
{
    return now_s() >= scope.block_start + scope.block_samples * scope.interval_s;
}

int16_t ps2000_ready(int16_t handle)
{
    if (!valid(handle) || !scope.running)
        return 0;
    if (block_done()) {
        scope.running = 0;
        scope.have_data = 1;
    }
    return scope.have_data;
}

/* Stopping a block before it is complete discards it. */
int16_t ps2000_stop(int16_t handle)
{
    if (!valid(handle))
        return 0;
    if (scope.running) {
        scope.have_data = block_done();
        scope.running = 0;
    }
    return 1;
}

/* Fills up to no_of_values samples of the last complete block into the buffers of the enabled
 * channels (the unit has no channels C and D) and the sample times, counted in time_units
 * (0 fs, 1 ps, 2 ns, 3 us, 4 ms, 5 s); gives the number of samples, 0 without a block. */
int16_t ps2000_get_times_and_values(int16_t handle, int32_t *times, int16_t *buffer_a, int16_t *buffer_b,
                                    int16_t *buffer_c, int16_t *buffer_d, int16_t *overflow,
                                    int16_t time_units, int32_t no_of_values)
{
    (void)buffer_c; (void)buffer_d;
    if (!valid(handle) || !scope.have_data || time_units < 0 || time_units > 5 || no_of_values < 1)
        return 0;
    int n = no_of_values < scope.block_samples ? no_of_values : scope.block_samples;
    double unit = pow(1000.0, time_units - 5);
    int16_t *buffers[CHANNELS] = { buffer_a, buffer_b };
    int16_t over = 0;
    for (int i = 0; i < n; i++) {
        double t = scope.block_start + i * scope.interval_s;
        if (times != NULL)
            times[i] = (int32_t)llround(i * scope.interval_s / unit);
        for (int c = 0; c < CHANNELS; c++) {
            if (!scope.channel[c].enabled || buffers[c] == NULL)
                continue;
            double volts = c == 0 ? generator(t) : 0;
            if (c == 0 && !scope.channel[c].dc && scope.gen_on)
                volts -= scope.gen_offset;
            double counts = round(volts / range_volts[scope.channel[c].range] * MAX_VALUE);
            if (fabs(counts) > MAX_VALUE) {
                counts = counts > 0 ? MAX_VALUE : -MAX_VALUE;
                over |= 1 << c;
            }
            buffers[c][i] = (int16_t)counts;
        }
    }
    if (overflow != NULL)
        *overflow = over;
    return (int16_t)n;
}
