/* Stand-in for MSVCR80.dll, the Visual C++ 2005 C runtime, for the members that the program's jobs
 * call. Memory lies below 2 GiB, since the program keeps pointers in 4-byte words. Bound by the
 * dllmap in src/App.config; clock comes from libc there. */
#define _GNU_SOURCE
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <sys/mman.h>
#include <sys/random.h>

/* new, delete, malloc, free: a mapping of its own for each block, with its length in the 16 bytes
 * before it. Mappings are asked for at a hint that moves up through the low 2 GiB, past what is
 * taken, and starts again at the bottom when it reaches the top. */
#define LOW_START 0x10000000UL
#define LOW_END 0x80000000UL
static uintptr_t next_hint = LOW_START;
static pthread_mutex_t hint_lock = PTHREAD_MUTEX_INITIALIZER;

void *op_new(size_t size)
{
    size_t length = (size + 16 + 4095) & ~(size_t)4095;
    char *base = NULL;
    pthread_mutex_lock(&hint_lock);
    for (uintptr_t tried = 0; base == NULL && tried < LOW_END - LOW_START; tried += length) {
        if (next_hint + length > LOW_END)
            next_hint = LOW_START;
        char *got = mmap((void *)next_hint, length, PROT_READ | PROT_WRITE,
                         MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0);
        if (got == (char *)next_hint)
            base = got;
        else if (got != MAP_FAILED)
            munmap(got, length);
        next_hint += length;
    }
    pthread_mutex_unlock(&hint_lock);
    if (base == NULL)
        return NULL;
    *(size_t *)base = length;
    return base + 16;
}

void op_delete(void *block)
{
    if (block != NULL)
        munmap((char *)block - 16, *(size_t *)((char *)block - 16));
}

/* Pointer encoding: XOR with a value drawn once per process. */
static uintptr_t pointer_key;

void *_encode_pointer(void *p)
{
    return (void *)((uintptr_t)p ^ pointer_key);
}

void *_decode_pointer(void *p)
{
    return (void *)((uintptr_t)p ^ pointer_key);
}

void *_encoded_null(void)
{
    return _encode_pointer(NULL);
}

/* The runtime's numbered locks, each a recursive mutex. */
#define LOCK_COUNT 36
static pthread_mutex_t locks[LOCK_COUNT];

__attribute__((constructor)) static void msvcr80_init(void)
{
    pthread_mutexattr_t recursive;
    pthread_mutexattr_init(&recursive);
    pthread_mutexattr_settype(&recursive, PTHREAD_MUTEX_RECURSIVE);
    for (int i = 0; i < LOCK_COUNT; i++)
        pthread_mutex_init(&locks[i], &recursive);
    getrandom(&pointer_key, sizeof pointer_key, 0);
}

void _lock(int number)
{
    pthread_mutex_lock(&locks[number]);
}

void _unlock(int number)
{
    pthread_mutex_unlock(&locks[number]);
}
