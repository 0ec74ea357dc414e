/* Stand-in for YourDll.dll, the TensorRT engine wrapper that TrtWrapper (004 src/TrtWrapper.cs) imports.
 * Written from SuperResolutionV2's use of it: CreateEngine opens the engine file named by the model path
 * (NULL when it cannot be read), Infer runs one 1x3x1024x1024 float RGB image to an output of the same size,
 * DestroyEngine frees the engine. No TensorRT here: the engine is an identity model (output = input). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define IO_FLOATS (3 * 1024 * 1024)

typedef struct { long engineBytes; } Engine;

void *CreateEngine(const char *enginePath)
{
    FILE *f = enginePath && *enginePath ? fopen(enginePath, "rb") : NULL;
    if (!f) return NULL;
    Engine *e = calloc(1, sizeof *e);
    fseek(f, 0, SEEK_END); e->engineBytes = ftell(f);
    fclose(f);
    return e;
}

int Infer(void *instance, const float *input, float *output)
{
    if (!instance || !input || !output) return 0;
    memcpy(output, input, IO_FLOATS * sizeof(float));
    return 1;
}

void DestroyEngine(void *instance) { free(instance); }
