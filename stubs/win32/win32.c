// Stand-in for the Windows API functions that Microsoft.Win32.NativeMethods and SafeNativeMethods
// declare, so that the program runs under Mono on Linux. It is built into libshlwapi.so,
// libkernel32.so, libshell32.so and libuser32.so (src/EvteToSupport.csproj), where Mono looks for
// shlwapi.dll, kernel32.dll, shell32.dll and user32.dll. Strings are UTF-16, as CharSet.Unicode
// marshals them. On Windows none of this is used.
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>

typedef uint16_t WCHAR;

// shlwapi: the size in kilobytes, rounded up, with thousands separators: "1,234 KB".
WCHAR *StrFormatKBSizeW(long long size, WCHAR *buffer, unsigned int length)
{
    char digits[32];
    int count = 0, i, j = 0;
    unsigned long long kb = size <= 0 ? 0 : ((unsigned long long)size + 1023) / 1024;
    do {
        digits[count++] = (char)('0' + kb % 10);
        kb /= 10;
    } while (kb > 0);
    if ((unsigned int)(count + (count - 1) / 3 + 4) > length) {
        return NULL;
    }
    for (i = count - 1; i >= 0; i--) {
        buffer[j++] = (WCHAR)digits[i];
        if (i > 0 && i % 3 == 0) {
            buffer[j++] = ',';
        }
    }
    buffer[j++] = ' ';
    buffer[j++] = 'K';
    buffer[j++] = 'B';
    buffer[j] = 0;
    return buffer;
}

// kernel32: LMEM_ZEROINIT (0x40) asks for zeroed memory.
void *LocalAlloc(unsigned int flags, size_t bytes)
{
    return (flags & 0x40) ? calloc(1, bytes ? bytes : 1) : malloc(bytes ? bytes : 1);
}

void *LocalFree(void *memory)
{
    free(memory);
    return NULL;
}

// shell32: a blank 16x16 icon, as a libgdiplus bitmap that Mono's Icon.FromHandle accepts.
void *ExtractAssociatedIconW(void *instance, const WCHAR *path, uint16_t *index)
{
    typedef int (*create_bitmap)(int, int, int, int, void *, void **);
    void *gdiplus = dlopen("libgdiplus.so.0", RTLD_LAZY);
    create_bitmap create = gdiplus ? (create_bitmap)dlsym(gdiplus, "GdipCreateBitmapFromScan0") : NULL;
    void *bitmap = NULL;
    (void)instance;
    (void)path;
    (void)index;
    // 0x26200A is PixelFormat32bppARGB.
    if (create == NULL || create(16, 16, 0, 0x26200A, NULL, &bitmap) != 0) {
        return NULL;
    }
    return bitmap;
}

// user32: Mono's X11 windows take no Windows messages and have no system menu, so these change
// nothing: messages are answered with 0 and there is no system menu to add to.
intptr_t SendMessageW(void *window, unsigned int message, void *wparam, void *lparam)
{
    (void)window;
    (void)message;
    (void)wparam;
    (void)lparam;
    return 0;
}

void *GetSystemMenu(void *window, int revert)
{
    (void)window;
    (void)revert;
    return NULL;
}

int AppendMenuW(void *menu, unsigned int flags, uintptr_t id, const WCHAR *text)
{
    (void)menu;
    (void)flags;
    (void)id;
    (void)text;
    return 0;
}
