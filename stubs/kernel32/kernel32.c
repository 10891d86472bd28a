/* Stand-in for Windows' kernel32.dll on Linux (libkernel32.so): only CopyFileEx, in the form
   mMain.cs declares it. Mono passes its VBByRefStr paths as UTF-8 buffers; '\' separates
   folders as on Windows. It returns non-zero when the file is copied, 0 when it is not, and
   then leaves Windows' error code in errno, which Mono hands on as the last error. */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define CALLBACK_CHUNK_FINISHED 0
#define CALLBACK_STREAM_SWITCH 1

typedef int64_t (*progress_routine)(int64_t total_file_size, int64_t total_bytes_transferred,
                                    int64_t stream_size, int64_t stream_bytes_transferred,
                                    int32_t stream_number, int32_t callback_reason,
                                    int32_t source_file, int32_t destination_file, int32_t data);

static int open_path(const char *path, int flags)
{
    char *unix_path = strdup(path);
    for (char *c = unix_path; *c; c++)
        if (*c == '\\')
            *c = '/';
    int fd = open(unix_path, flags, 0666);
    free(unix_path);
    return fd;
}

/* Tells the routine how far the copy is; a non-zero answer stops it. */
static int report(progress_routine progress, int64_t size, int64_t done, int32_t reason,
                  int source, int destination, int data)
{
    return !progress || !progress(size, done, size, done, 1, reason, source, destination, data);
}

int CopyFileEx(char *existing_file_name, char *new_file_name, progress_routine progress,
               int data, int cancel, int copy_flags)
{
    static char buffer[65536];
    struct stat info, destination_info;
    int64_t done = 0;
    ssize_t n = 0;
    int ok = 0;
    int source = open_path(existing_file_name, O_RDONLY);
    int destination = source < 0 || fstat(source, &info) != 0
        ? -1 : open_path(new_file_name, O_WRONLY | O_CREAT);
    /* A file is not copied over itself: Windows refuses it as a sharing violation. */
    int same = destination >= 0 && fstat(destination, &destination_info) == 0
        && destination_info.st_dev == info.st_dev && destination_info.st_ino == info.st_ino;

    if (destination >= 0 && !same && ftruncate(destination, 0) == 0) {
        ok = report(progress, info.st_size, 0, CALLBACK_STREAM_SWITCH, source, destination, data);
        while (ok && (n = read(source, buffer, sizeof buffer)) > 0) {
            ok = write(destination, buffer, n) == n;
            done += n;
            ok = ok && report(progress, info.st_size, done, CALLBACK_CHUNK_FINISHED, source, destination, data);
        }
        ok = ok && n == 0;
    }
    if (destination >= 0)
        ok = close(destination) == 0 && ok;
    if (source >= 0)
        close(source);
    if (!ok)
        errno = same ? 32 : errno == EACCES || errno == EPERM || errno == EROFS ? 5 : errno;
    return ok;
}
