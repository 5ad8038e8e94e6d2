/*
 * Stand-in for the Win32 serial calls that Mono lacks on Linux: the kernel32 functions
 * FrameCodec uses (CreateFile, GetCommState, SetCommState, SetCommTimeouts, ReadFile,
 * WriteFile, ClearCommError, CloseHandle, GetLastError, SetLastError) and user32
 * LockWindowUpdate. Sms.exe.config maps them here with dllentry (os="!windows").
 *
 * A "COMn" name is opened as a path relative to the working folder (a leading "\\.\" is
 * dropped), so a pty linked as COM3 there acts as the port. A handle is the descriptor + 1.
 * Errors are Win32 codes (2 no such file, 5 access denied/busy, 31 device not working),
 * kept per thread for GetLastError and also left in errno, where Mono reads them for
 * Marshal.GetLastWin32Error.
 */
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <stdint.h>
#include <string.h>
#include <sys/file.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

#define MAX_FD 1024
#define MAXDWORD_ 0xFFFFFFFFu

typedef struct
{
	int32_t ReadIntervalTimeout;
	int32_t ReadTotalTimeoutMultiplier;
	int32_t ReadTotalTimeoutConstant;
	int32_t WriteTotalTimeoutMultiplier;
	int32_t WriteTotalTimeoutConstant;
} COMMTIMEOUTS_;

/* Same layout as NativeMethods.DeviceControlBlock (28 bytes, like the Win32 DCB). */
typedef struct
{
	int32_t DcbLength;
	int32_t BaudRate;
	int32_t Flags;
	int16_t ReservedWord;
	int16_t XonLimit;
	int16_t XoffLimit;
	uint8_t ByteSize;
	uint8_t Parity;
	uint8_t StopBits;
	uint8_t XonChar;
	uint8_t XoffChar;
	uint8_t ErrorChar;
	uint8_t EofChar;
	uint8_t EvtChar;
	int16_t Reserved;
} DCB_;

typedef struct
{
	int32_t StatusFlags;
	int32_t InputQueueSize;
	int32_t OutputQueueSize;
} COMSTAT_;

static __thread int last_error;
static COMMTIMEOUTS_ timeouts[MAX_FD];
static int32_t baud_rates[MAX_FD];

static int fail(int code)
{
	last_error = code;
	errno = code;
	return 0;
}

static int win32_error(int e)
{
	switch (e)
	{
	case ENOENT:
	case ENOTDIR:
		return 2;
	case EACCES:
	case EBUSY:
	case EWOULDBLOCK:
		return 5;
	default:
		return 31;
	}
}

/* The descriptor of a handle, or -1 after setting ERROR_INVALID_HANDLE (6). */
static int fd_of(intptr_t handle)
{
	intptr_t fd = handle - 1;
	if (fd < 0 || fd >= MAX_FD)
	{
		fail(6);
		return -1;
	}
	return (int)fd;
}

static int64_t now_ms(void)
{
	struct timespec ts;
	clock_gettime(CLOCK_MONOTONIC, &ts);
	return (int64_t)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

static speed_t speed_of(int32_t rate)
{
	switch (rate)
	{
	case 9600: return B9600;
	case 19200: return B19200;
	case 38400: return B38400;
	case 57600: return B57600;
	case 115200: return B115200;
	case 230400: return B230400;
	default: return 0;
	}
}

intptr_t CreateFile(const char *name, int32_t access, int32_t share, int32_t security, int32_t disposition, int32_t flags, int32_t templ)
{
	if (strncmp(name, "\\\\.\\", 4) == 0)
		name += 4;
	int fd = open(name, O_RDWR | O_NOCTTY);
	if (fd < 0)
	{
		fail(win32_error(errno));
		return -1;
	}
	/* A port is opened by one handle at a time, as on Windows. */
	if (fd >= MAX_FD || flock(fd, LOCK_EX | LOCK_NB) != 0)
	{
		close(fd);
		fail(5);
		return -1;
	}
	struct termios tio;
	if (tcgetattr(fd, &tio) == 0)
	{
		cfmakeraw(&tio);
		tcsetattr(fd, TCSANOW, &tio);
	}
	memset(&timeouts[fd], 0, sizeof(COMMTIMEOUTS_));
	baud_rates[fd] = 9600;
	return (intptr_t)fd + 1;
}

int32_t CloseHandle(intptr_t handle)
{
	int fd = fd_of(handle);
	if (fd < 0)
		return 0;
	if (close(fd) != 0)
		return fail(win32_error(errno));
	return 1;
}

int32_t GetCommState(intptr_t handle, DCB_ *dcb)
{
	int fd = fd_of(handle);
	if (fd < 0)
		return 0;
	memset(dcb, 0, sizeof(DCB_));
	dcb->DcbLength = sizeof(DCB_);
	dcb->BaudRate = baud_rates[fd];
	dcb->Flags = 1;
	dcb->ByteSize = 8;
	return 1;
}

/* Only the baud rate is applied; a pty refusing it is not an error. */
int32_t SetCommState(intptr_t handle, DCB_ *dcb)
{
	int fd = fd_of(handle);
	if (fd < 0)
		return 0;
	speed_t speed = speed_of(dcb->BaudRate);
	if (speed == 0)
		return fail(87);
	struct termios tio;
	if (tcgetattr(fd, &tio) == 0)
	{
		cfmakeraw(&tio);
		cfsetspeed(&tio, speed);
		tcsetattr(fd, TCSANOW, &tio);
	}
	baud_rates[fd] = dcb->BaudRate;
	return 1;
}

int32_t SetCommTimeouts(intptr_t handle, COMMTIMEOUTS_ *value)
{
	int fd = fd_of(handle);
	if (fd < 0)
		return 0;
	timeouts[fd] = *value;
	return 1;
}

/*
 * Reads until count bytes came, the total timeout (constant + multiplier * count) ran out,
 * or, after the first byte, the interval timeout passed between two bytes. Zero timeouts
 * wait without end; an interval of MAXDWORD with zero totals returns what is queued.
 */
int32_t ReadFile(intptr_t handle, uint8_t *buffer, int32_t count, int32_t *read_count, int32_t overlapped)
{
	*read_count = 0;
	int fd = fd_of(handle);
	if (fd < 0)
		return 0;
	COMMTIMEOUTS_ t = timeouts[fd];
	uint32_t interval = (uint32_t)t.ReadIntervalTimeout;
	int64_t total = (int64_t)(uint32_t)t.ReadTotalTimeoutConstant + (int64_t)(uint32_t)t.ReadTotalTimeoutMultiplier * count;
	int64_t start = now_ms();
	int got = 0;
	while (got < count)
	{
		int64_t wait = -1;
		if (interval == MAXDWORD_ && total == 0)
			wait = 0;
		else
		{
			if (total > 0)
			{
				wait = start + total - now_ms();
				if (wait < 0)
					wait = 0;
			}
			if (got > 0 && interval > 0 && interval != MAXDWORD_ && (wait < 0 || interval < wait))
				wait = interval;
		}
		struct pollfd p = { fd, POLLIN, 0 };
		int r = poll(&p, 1, (int)wait);
		if (r < 0)
		{
			if (errno == EINTR)
				continue;
			return fail(win32_error(errno));
		}
		if (r == 0)
			break;
		ssize_t n = read(fd, buffer + got, count - got);
		if (n < 0)
		{
			if (errno == EINTR || errno == EAGAIN)
				continue;
			*read_count = got;
			return fail(win32_error(errno));
		}
		if (n == 0)
			break;
		got += (int)n;
	}
	*read_count = got;
	return 1;
}

int32_t WriteFile(intptr_t handle, const uint8_t *buffer, int32_t count, int32_t *written, int32_t overlapped)
{
	*written = 0;
	int fd = fd_of(handle);
	if (fd < 0)
		return 0;
	int done = 0;
	while (done < count)
	{
		ssize_t n = write(fd, buffer + done, count - done);
		if (n < 0)
		{
			if (errno == EINTR || errno == EAGAIN)
				continue;
			*written = done;
			return fail(win32_error(errno));
		}
		done += (int)n;
	}
	*written = done;
	return 1;
}

/* Reports the bytes waiting in each direction; there is no error mask to clear. */
int32_t ClearCommError(intptr_t handle, int32_t errors, COMSTAT_ *status)
{
	int fd = fd_of(handle);
	if (fd < 0)
		return 0;
	int in = 0, out = 0;
	if (ioctl(fd, FIONREAD, &in) != 0)
		return fail(win32_error(errno));
	ioctl(fd, TIOCOUTQ, &out);
	status->StatusFlags = 0;
	status->InputQueueSize = in;
	status->OutputQueueSize = out;
	return 1;
}

int32_t GetLastError(void)
{
	return last_error;
}

void SetLastError(int32_t code)
{
	last_error = code;
	errno = code;
}

int32_t LockWindowUpdate(intptr_t window)
{
	return 1;
}
