/* Stand-in for the JPKI card: the folder named by JPKI_CARD_DIR holds cert.der, key.pem and pin.
   Without that folder there is no card in the reader. Shared by the native stand-ins. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* Reads one file of the card into a new buffer; NULL when there is no card or no such file. */
static unsigned char *card_read(const char *name, unsigned int *len)
{
    const char *dir = getenv("JPKI_CARD_DIR");
    char path[4096];
    unsigned char *data;
    long size;
    FILE *f;

    if (dir == NULL || *dir == '\0')
        return NULL;
    snprintf(path, sizeof(path), "%s/%s", dir, name);
    if ((f = fopen(path, "rb")) == NULL)
        return NULL;
    fseek(f, 0, SEEK_END);
    size = ftell(f);
    rewind(f);
    data = malloc(size + 1);
    if (data != NULL && fread(data, 1, size, f) == (size_t)size) {
        data[size] = '\0';
        *len = (unsigned int)size;
    } else {
        free(data);
        data = NULL;
    }
    fclose(f);
    return data;
}
