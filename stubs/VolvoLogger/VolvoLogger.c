/*
 * Stand-in for the native logger library (VolvoLogger), which reads live values from the ECU
 * through a J2534 adapter. No adapter or ECU exists here, so the values are simulated: each
 * parameter sweeps from 0 upwards over eight seconds, scaled by its position in the file.
 * It exports the two functions that VolvoLoggerNative declares, with the same signatures (cdecl).
 * Built on Linux by the test project: gcc -shared -fPIC VolvoLogger.c -o libVolvoLogger.so -lpthread
 */
#include <math.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef void (*UIOutputFunction)(double timestamp, const double *values, int count);

#define MAX_PARAMS 256
#define MAX_LINE 1024

static pthread_t logger_thread;
static volatile int running = 0;
static FILE *output_file = NULL;
static UIOutputFunction output_callback = NULL;
static int param_count = 0;

static double now_seconds(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

static void *logger_loop(void *arg)
{
    double start = now_seconds();
    double values[MAX_PARAMS];
    (void)arg;

    while (running)
    {
        double timestamp = now_seconds() - start;
        fprintf(output_file, "%.3f", timestamp);
        for (int i = 0; i < param_count; i++)
        {
            values[i] = fmod(timestamp, 8.0) * 12.5 * (i + 1);
            fprintf(output_file, ",%.3f", values[i]);
        }
        fputc('\n', output_file);
        output_callback(timestamp, values, param_count);
        usleep(100000);
    }
    return NULL;
}

/* Reads the parameter CSV (a header, then one parameter per row whose first column is its name),
 * creates the output CSV with a header of the names and starts sampling. */
void StartLoggerEx(unsigned int baudRate, const char *deviceLibrary, const char *paramsPath,
                   const char *outputPath, UIOutputFunction callback)
{
    char line[MAX_LINE];
    char names[MAX_PARAMS][64];
    FILE *params;
    (void)baudRate;
    (void)deviceLibrary;

    if (running)
        return;

    params = fopen(paramsPath, "r");
    if (params == NULL)
    {
        fprintf(stderr, "VolvoLogger: cannot open %s\n", paramsPath);
        return;
    }
    param_count = 0;
    fgets(line, sizeof line, params);
    while (param_count < MAX_PARAMS && fgets(line, sizeof line, params) != NULL)
    {
        line[strcspn(line, ",\r\n")] = '\0';
        if (line[0] == '\0')
            continue;
        snprintf(names[param_count++], sizeof names[0], "%s", line);
    }
    fclose(params);

    output_file = fopen(outputPath, "w");
    if (output_file == NULL)
    {
        fprintf(stderr, "VolvoLogger: cannot create %s\n", outputPath);
        return;
    }
    fputs("Time", output_file);
    for (int i = 0; i < param_count; i++)
        fprintf(output_file, ",%s", names[i]);
    fputc('\n', output_file);

    output_callback = callback;
    running = 1;
    pthread_create(&logger_thread, NULL, logger_loop, NULL);
}

/* Stops sampling; no callback runs after this returns. */
void StopLogger(void)
{
    if (!running)
        return;
    running = 0;
    pthread_join(logger_thread, NULL);
    fclose(output_file);
    output_file = NULL;
}
