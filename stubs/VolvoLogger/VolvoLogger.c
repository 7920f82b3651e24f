/*
 * Stand-in for the native logger library (VolvoLogger), which reads live values from the ECU
 * through a J2534 adapter. No adapter or ECU exists here, so the values are simulated: each
 * parameter sweeps from 0 upwards over eight seconds, scaled by its position in the file.
 * It exports the two functions that VolvoLoggerNative declares, with the same signatures (cdecl).
 * Each session owns its output file and sampling thread; StopLogger only marks the session as
 * stopped, and the thread closes the file and frees the session when it sees that.
 * Built on Linux by the test project: gcc -shared -fPIC VolvoLogger.c -o libVolvoLogger.so -lpthread
 * Built on Windows with MinGW-w64 as VolvoLogger.dll, as README's "Start (Windows)" shows.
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

typedef struct
{
    FILE *output_file;
    UIOutputFunction output_callback;
    int param_count;
    volatile int stopped;
} Session;

/* The running session, or NULL; only StartLoggerEx and StopLogger touch it. */
static Session *current = NULL;

static double now_seconds(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

static void *logger_loop(void *arg)
{
    Session *session = arg;
    double start = now_seconds();
    double values[MAX_PARAMS];

    while (!session->stopped)
    {
        double timestamp = now_seconds() - start;
        fprintf(session->output_file, "%.3f", timestamp);
        for (int i = 0; i < session->param_count; i++)
        {
            values[i] = fmod(timestamp, 8.0) * 12.5 * (i + 1);
            fprintf(session->output_file, ",%.3f", values[i]);
        }
        fputc('\n', session->output_file);
        session->output_callback(timestamp, values, session->param_count);
        usleep(100000);
    }
    fclose(session->output_file);
    free(session);
    return NULL;
}

/* Reads the parameter CSV (a header, then one parameter per row whose first column is its name),
 * creates the output CSV with a header of the names and starts sampling. */
void StartLoggerEx(unsigned int baudRate, const char *deviceLibrary, const char *paramsPath,
                   const char *outputPath, UIOutputFunction callback)
{
    char line[MAX_LINE];
    char names[MAX_PARAMS][64];
    int param_count = 0;
    FILE *params;
    FILE *output_file;
    Session *session;
    pthread_t thread;
    (void)baudRate;
    (void)deviceLibrary;

    if (current != NULL)
        return;

    params = fopen(paramsPath, "r");
    if (params == NULL)
    {
        fprintf(stderr, "VolvoLogger: cannot open %s\n", paramsPath);
        return;
    }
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

    session = calloc(1, sizeof *session);
    session->output_file = output_file;
    session->output_callback = callback;
    session->param_count = param_count;
    pthread_create(&thread, NULL, logger_loop, session);
    pthread_detach(thread);
    current = session;
}

/* Ends the session without waiting for its thread, which may be inside a callback. That sample
 * is the last one delivered; the thread then closes the output file itself. */
void StopLogger(void)
{
    if (current == NULL)
        return;
    current->stopped = 1;
    current = NULL;
}
