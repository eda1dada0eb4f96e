/*
 * Stand-in for VCECLB.dll, the library of the Imperx FrameLink Express Camera Link frame grabber,
 * with a Bobcat camera on its serial link. Not the vendor's SDK: only the functions that
 * src/FlexDll/FlexDll/FlexPy.cs calls, written from those callers, so that FlexDll runs without the device.
 *
 * What the camera sees: VCECLB_CAMERA lists binary PGM files (P5) of one size, separated by ':';
 * maxval 255, 1023 or 4095 makes an 8-, 10- or 12-bit camera. Each frame, snapped or grabbed, is the
 * next image of the list, going round. Without VCECLB_CAMERA no camera answers on the serial link.
 * Built by the project (stubs/Stubs.targets) into libVCECLB.so, which Mono loads for "VCECLB.dll".
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/time.h>
#include <unistd.h>

enum { Err_Success = 0, Err_badArgument = 5, Err_notPrepared = 6, Err_UART_Timeout = 11,
       Err_DeviceBusy = 13, Err_notSupported = 254 };
enum { ACK = 6, NAK = 21 };

typedef struct {
    uint8_t channels, channelOrder, channelOutput;
    char channelDirection[2];
    uint8_t taps, tapOutput;
    char tapDirection[4];
} VCECLB_TapConfig;

typedef struct {
    uint32_t WidthPreValid, Width, WidthPostValid, HeightPreValid, Height, HeightPostValid, BitDepth, Packed;
    VCECLB_TapConfig TapConfig;
    uint32_t SwapTaps, IgnoreDVAL, InvertDVAL, InvertLVAL, InvertFVAL, LineScan;
} VCECLB_CameraDataEx;

typedef struct {
    void *_unused0;
    VCECLB_CameraDataEx cameraData;
    uint8_t BayerPattern, BayerStart;
    int8_t RedOffset, GreenOffset, BlueOffset;
    double RedGain, GreenGain, BlueGain;
    void *LookupTableLevels, *LookupTableValues;
} VCECLB_RawPixelInfoEx;

typedef struct {
    uint32_t number, timestamp;
    void *lpRawBuffer;
    uint32_t bufferSize, dma_status;
} VCECLB_FrameInfoEx;

typedef void (*GrabHandler)(void *lpUserData, VCECLB_FrameInfoEx *frameInfo);

/* the camera: its images as raw frames (1 byte a pixel up to 8 bits, 2 bytes little-endian above) */
static uint8_t **images;
static int imageCount, nextImage;
static uint32_t camWidth, camHeight, camDepth;
/* the grabber */
static int handle;
static uint8_t answer[5];
static uint32_t answerLength;
static uint32_t prepWidth, prepHeight, prepDepth;
static pthread_t grabThread;
static volatile int grabbing;
static GrabHandler grabHandler;
static void *grabUserData;

static size_t frameSize(uint32_t width, uint32_t height, uint32_t depth)
{
    return (size_t)width * height * (depth > 8 ? 2 : 1);
}

static int pgmNumber(FILE *f)
{
    int c, n = 0;
    while ((c = fgetc(f)) == '#' || c == ' ' || c == '\t' || c == '\r' || c == '\n')
        if (c == '#')
            while ((c = fgetc(f)) != '\n' && c != EOF) {}
    if (c < '0' || c > '9')
        return -1;
    for (; c >= '0' && c <= '9'; c = fgetc(f))
        n = n * 10 + (c - '0');
    return n;
}

/* reads one P5 file into a raw frame; the first file sets the camera's size and depth */
static uint8_t *loadPgm(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f)
        return NULL;
    uint8_t *raw = NULL;
    int width = -1, height = -1, maxval = -1;
    if (fgetc(f) == 'P' && fgetc(f) == '5') {
        width = pgmNumber(f);
        height = pgmNumber(f);
        maxval = pgmNumber(f);
    }
    uint32_t depth = maxval == 255 ? 8 : maxval == 1023 ? 10 : maxval == 4095 ? 12 : 0;
    if (width > 0 && height > 0 && depth && (imageCount == 0 ||
            ((uint32_t)width == camWidth && (uint32_t)height == camHeight && depth == camDepth))) {
        camWidth = width, camHeight = height, camDepth = depth;
        size_t pixels = (size_t)width * height, bytes = depth > 8 ? 2 : 1;
        raw = malloc(pixels * bytes);
        for (size_t i = 0; i < pixels * bytes; i += bytes) {
            int hi = fgetc(f), lo = bytes == 2 ? fgetc(f) : hi;
            if (lo == EOF) {
                free(raw);
                raw = NULL;
                break;
            }
            raw[i] = lo;
            if (bytes == 2)
                raw[i + 1] = hi;
        }
    }
    fclose(f);
    return raw;
}

static void loadCamera(void)
{
    for (int i = 0; i < imageCount; i++)
        free(images[i]);
    free(images);
    images = NULL;
    imageCount = nextImage = 0;
    const char *list = getenv("VCECLB_CAMERA");
    if (!list || !*list)
        return;
    char *paths = strdup(list), *save = NULL;
    for (char *path = strtok_r(paths, ":", &save); path; path = strtok_r(NULL, ":", &save)) {
        uint8_t *raw = loadPgm(path);
        if (!raw) {
            fprintf(stderr, "VCECLB stand-in: %s is not a P5 image of the camera's size\n", path);
            continue;
        }
        images = realloc(images, (imageCount + 1) * sizeof *images);
        images[imageCount++] = raw;
    }
    free(paths);
}

static void nextFrame(void *buffer)
{
    memcpy(buffer, images[nextImage], frameSize(camWidth, camHeight, camDepth));
    nextImage = (nextImage + 1) % imageCount;
}

void *VCECLB_Init(void)
{
    loadCamera();
    return &handle;
}

int VCECLB_UART_SetBREx(void *h, uint8_t port, uint32_t baudRate) { return Err_Success; }
int VCECLB_GetDMAAccessEx(void *h, uint8_t port) { return Err_Success; }
int VCECLB_ReleaseDMAAccessEx(void *h, uint8_t port) { return Err_Success; }
int VCECLB_UART_InitEx(void *h, uint8_t port) { return Err_Success; }
int VCECLB_UART_DoneEx(void *h, uint8_t port) { return Err_Success; }

/* the camera reads 'R', address high, address low and answers ACK and the register, MSB first */
int VCECLB_UART_WriteEx(void *h, uint8_t port, const uint8_t *buffer, uint32_t *bufferSize, uint32_t timeout)
{
    answerLength = 0;
    if (imageCount == 0)
        return Err_Success;
    uint32_t value = 0;
    int known = *bufferSize >= 3 && buffer[0] == 'R';
    int address = known ? buffer[1] << 8 | buffer[2] : -1;
    if (address == 0x60B0)
        value = camHeight << 16 | camWidth;
    else if (address == 0x0108)
        value = 0; /* 1 tap */
    else if (address == 0x0100)
        value = (camDepth - 8) / 2;
    else
        known = 0;
    answer[0] = known ? ACK : NAK;
    for (int i = 0; i < 4; i++)
        answer[1 + i] = value >> (24 - 8 * i);
    answerLength = known ? 5 : 1;
    return Err_Success;
}

int VCECLB_UART_ReadEx(void *h, uint8_t port, uint8_t *buffer, uint32_t *bufferSize, uint32_t timeout)
{
    uint32_t n = answerLength < *bufferSize ? answerLength : *bufferSize;
    memcpy(buffer, answer, n);
    *bufferSize = n;
    answerLength = 0;
    return n ? Err_Success : Err_UART_Timeout;
}

void VCECLB_GetPredefinedTapConfig(int predefined, VCECLB_TapConfig *config)
{
    /* 1TapLR, 1TapRL, 2TapInterLR, 2TapInterRL: taps, output (0 segmented, 2 interleaved), direction */
    static const VCECLB_TapConfig table[] = {
        { 1, 0, 0, { 0 }, 1, 0, { 0 } }, { 1, 0, 0, { 0 }, 1, 0, { 1 } },
        { 1, 0, 0, { 0 }, 2, 2, { 0, 0 } }, { 1, 0, 0, { 0 }, 2, 2, { 1, 1 } },
    };
    memset(config, 0, sizeof *config);
    if (predefined >= 1 && predefined <= 4)
        *config = table[predefined - 1];
}

int VCECLB_PrepareEx(void *h, uint8_t port, VCECLB_CameraDataEx *cameraData)
{
    if (cameraData->Width == 0 || cameraData->Height == 0 || cameraData->BitDepth == 0)
        return Err_badArgument;
    prepWidth = cameraData->Width, prepHeight = cameraData->Height, prepDepth = cameraData->BitDepth;
    return Err_Success;
}

int VCECLB_SnapEx(void *h, uint8_t port, void *lpBuffer, uint32_t dwBufferSize, void *lpTSBuf, uint32_t dwTSBufSize,
                  void *pdwSnappedFrames, size_t *pdwAlignedFrameSize)
{
    *pdwAlignedFrameSize = 0;
    if (prepWidth == 0 || imageCount == 0)
        return Err_notPrepared;
    size_t size = frameSize(prepWidth, prepHeight, prepDepth);
    *pdwAlignedFrameSize = size;
    if (!lpBuffer)
        return Err_Success;
    if (dwBufferSize < size)
        return Err_badArgument;
    nextFrame(lpBuffer);
    return Err_Success;
}

/* brings each raw sample to 8 bits and writes Height lines, *pStrideSize bytes apart */
int VCECLB_UnpackRawPixelsEx(VCECLB_RawPixelInfoEx *info, const uint8_t *raw, uint8_t *pixels, intptr_t *pStrideSize,
                             int outputFormat, uint32_t *pOutputBitDepth)
{
    *pOutputBitDepth = (outputFormat & 1) ? 16 : 8;
    if (!pixels)
        return Err_Success;
    if (outputFormat & 1)
        return Err_notSupported;
    const VCECLB_CameraDataEx *cam = &info->cameraData;
    for (uint32_t y = 0; y < cam->Height; y++)
        for (uint32_t x = 0; x < cam->Width; x++) {
            size_t i = (size_t)y * cam->Width + x;
            uint32_t sample = cam->BitDepth > 8 ? (raw[2 * i] | raw[2 * i + 1] << 8) >> (cam->BitDepth - 8) : raw[i];
            pixels[y * *pStrideSize + x] = sample;
        }
    return Err_Success;
}

static void *grabLoop(void *unused)
{
    VCECLB_FrameInfoEx info = { 0 };
    struct timeval start, now;
    info.bufferSize = frameSize(prepWidth, prepHeight, prepDepth);
    info.lpRawBuffer = malloc(info.bufferSize);
    gettimeofday(&start, NULL);
    while (grabbing) {
        usleep(33333);
        if (!grabbing)
            break;
        nextFrame(info.lpRawBuffer);
        gettimeofday(&now, NULL);
        info.timestamp = (now.tv_sec - start.tv_sec) * 1000000 + (now.tv_usec - start.tv_usec);
        info.number++;
        grabHandler(grabUserData, &info);
    }
    free(info.lpRawBuffer);
    return NULL;
}

int VCECLB_StartGrabEx(void *h, uint8_t port, int queueMode, GrabHandler callback, void *lpUserData)
{
    if (prepWidth == 0 || imageCount == 0)
        return Err_notPrepared;
    if (grabbing)
        return Err_DeviceBusy;
    grabHandler = callback, grabUserData = lpUserData, grabbing = 1;
    pthread_create(&grabThread, NULL, grabLoop, NULL);
    return Err_Success;
}

int VCECLB_StopGrabEx(void *h, uint8_t port)
{
    if (grabbing) {
        grabbing = 0;
        pthread_join(grabThread, NULL);
    }
    return Err_Success;
}
