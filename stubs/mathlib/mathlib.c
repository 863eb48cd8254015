/*
 * Stand-in for the native mathlib.dll behind BELVOVEX.Dsp.FFT.FHTHD, which is not available.
 * Built by the FFT project into libmathlib.so (BELVOVEX.Dsp.FFT.dll.config maps mathlib.dll to it).
 * A discrete Hartley transform in natural order, with a cas table kept per id:
 *   out[k] = s * sum_n in[n] * (cos(2*pi*n*k/N) + sin(2*pi*n*k/N)),  s = 1/N for scale_mode 1, else 1.
 */
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct fht_state {
    uint32_t id;
    int32_t size;
    double *cas;
    struct fht_state *next;
} fht_state;

static fht_state *states;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static fht_state *find(uint32_t id)
{
    fht_state *s;
    for (s = states; s; s = s->next)
        if (s->id == id)
            return s;
    return NULL;
}

void fht_init(uint32_t id, int32_t size)
{
    fht_state *s = calloc(1, sizeof *s);
    int32_t i;
    s->id = id;
    s->size = size;
    s->cas = malloc(sizeof(double) * size);
    for (i = 0; i < size; i++)
        s->cas[i] = cos(2 * M_PI * i / size) + sin(2 * M_PI * i / size);
    pthread_mutex_lock(&lock);
    s->next = states;
    states = s;
    pthread_mutex_unlock(&lock);
}

void fht_clear(uint32_t id, int32_t size)
{
    fht_state **p, *s = NULL;
    (void)size;
    pthread_mutex_lock(&lock);
    for (p = &states; *p; p = &(*p)->next)
        if ((*p)->id == id) {
            s = *p;
            *p = s->next;
            break;
        }
    pthread_mutex_unlock(&lock);
    if (s) {
        free(s->cas);
        free(s);
    }
}

void fht_transform(uint32_t id, double *in, double *out, int32_t size, int32_t scale_mode)
{
    fht_state *s;
    double *res, scale = scale_mode == 1 ? 1.0 / size : 1.0;
    int32_t k, n;
    pthread_mutex_lock(&lock);
    s = find(id);
    pthread_mutex_unlock(&lock);
    if (!s || s->size != size)
        return;
    res = malloc(sizeof(double) * size);
    for (k = 0; k < size; k++) {
        double sum = 0;
        for (n = 0; n < size; n++)
            sum += in[n] * s->cas[(int64_t)n * k % size];
        res[k] = sum * scale;
    }
    memcpy(out, res, sizeof(double) * size);
    free(res);
}
