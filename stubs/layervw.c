/*
 * Stand-in for the LayerVw capture driver, as RLA's LayerViewDriver reaches it through kernel32.dll
 * (RLA.exe.config maps kernel32.dll to this library under Mono). It answers only the calls that
 * LayerViewDriver makes: CreateFile on the driver's device name while the driver is installed (the
 * installer stand-in's state file exists), DeviceIoControl to list this machine's network
 * interfaces and to open one, ReadFile to read the frames that arrived on it, and CloseHandle.
 * Frames are captured with a Linux packet socket, which needs root.
 */
#include <arpa/inet.h>
#include <errno.h>
#include <linux/if_packet.h>
#include <net/ethernet.h>
#include <net/if.h>
#include <net/if_arp.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/socket.h>
#include <unistd.h>

#define IOCTL_LAYERVW_QUERY_BINDING 0x120004
#define IOCTL_LAYERVW_OPEN_DEVICE 0x120008
#define NDIS_PACKET_TYPE_PROMISCUOUS 0x20
#define ERROR_INSUFFICIENT_BUFFER 122
#define INVALID_HANDLE_VALUE ((intptr_t) -1)
#define MAX_HANDLES 64
#define MAX_FRAME 0x20000
#define READ_WAIT_MS 200

/* One open handle: its packet socket once a device is open, and a frame read but not yet handed on */
struct handle {
	int used;
	int fd;
	unsigned char frame[MAX_FRAME];
	int frame_len;
};

static struct handle *handles[MAX_HANDLES];

/* The installer stand-in's state file: $LAYERVW_STATE, else layervw.installed in the temp folder */
static int driver_installed(void)
{
	char path[4096];
	const char *state = getenv("LAYERVW_STATE");
	const char *tmp = getenv("TMPDIR");
	if (!state) {
		snprintf(path, sizeof path, "%s/layervw.installed", tmp && *tmp ? tmp : "/tmp");
		state = path;
	}
	return access(state, F_OK) == 0;
}

static struct handle *get_handle(intptr_t h)
{
	if (h < 1 || h > MAX_HANDLES || !handles[h - 1] || !handles[h - 1]->used) {
		errno = EBADF;
		return NULL;
	}
	return handles[h - 1];
}

/* The index'th entry of the machine's interfaces, in if_nameindex order; 0 past the last */
static unsigned get_interface(int index, char *name)
{
	struct if_nameindex *ifs = if_nameindex(), *it;
	unsigned ifindex = 0;
	int i = 0;
	if (!ifs)
		return 0;
	for (it = ifs; it->if_index != 0; ++it, ++i) {
		if (i == index) {
			ifindex = it->if_index;
			strncpy(name, it->if_name, IF_NAMESIZE);
			break;
		}
	}
	if_freenameindex(ifs);
	return ifindex;
}

intptr_t CreateFile(const char *name, uint32_t access_mode, uint32_t share, void *security,
	uint32_t disposition, uint32_t flags, void *template_file)
{
	int i;
	if (strcmp(name, "\\\\.\\\\LayerVw") != 0 || !driver_installed()) {
		errno = ENOENT;
		return INVALID_HANDLE_VALUE;
	}
	for (i = 0; i < MAX_HANDLES; ++i) {
		if (!handles[i] && !(handles[i] = calloc(1, sizeof(struct handle)))) {
			errno = ENOMEM;
			return INVALID_HANDLE_VALUE;
		}
		if (!handles[i]->used) {
			handles[i]->used = 1;
			handles[i]->fd = -1;
			handles[i]->frame_len = 0;
			return i + 1;
		}
	}
	errno = EMFILE;
	return INVALID_HANDLE_VALUE;
}

/* Query binding: input the interface index; output its 6 byte MAC, then its UTF-16LE name and a 2 byte NUL.
 * Open device: input the interface index and packet filter; a packet socket is bound to that interface. */
int DeviceIoControl(intptr_t h, uint32_t code, void *in, uint32_t in_size, void *out, uint32_t out_size,
	uint32_t *returned, void *overlapped)
{
	struct handle *hd = get_handle(h);
	char name[IF_NAMESIZE + 1] = { 0 };
	unsigned ifindex;
	if (!hd)
		return 0;
	if (in_size < 4 || !(ifindex = get_interface(*(int32_t *) in, name))) {
		errno = ENODEV;
		return 0;
	}

	if (code == IOCTL_LAYERVW_QUERY_BINDING) {
		unsigned char *by = out;
		size_t n = strlen(name), i;
		struct ifreq ifr;
		int fd;
		if (out_size < 8 + 2 * n) {
			errno = ERROR_INSUFFICIENT_BUFFER;
			return 0;
		}
		fd = socket(AF_INET, SOCK_DGRAM, 0);
		memset(by, 0, 8 + 2 * n);
		memset(&ifr, 0, sizeof ifr);
		strncpy(ifr.ifr_name, name, IF_NAMESIZE - 1);
		if (fd >= 0 && ioctl(fd, SIOCGIFHWADDR, &ifr) == 0)
			memcpy(by, ifr.ifr_hwaddr.sa_data, 6);
		if (fd >= 0)
			close(fd);
		for (i = 0; i < n; ++i)
			by[6 + 2 * i] = (unsigned char) name[i];
		*returned = 8 + 2 * n;
		return 1;
	}

	if (code == IOCTL_LAYERVW_OPEN_DEVICE && in_size >= 8) {
		uint32_t filter = ((uint32_t *) in)[1];
		struct sockaddr_ll sll;
		int fd = socket(AF_PACKET, SOCK_RAW, htons(ETH_P_ALL));
		if (fd < 0)
			return 0;
		memset(&sll, 0, sizeof sll);
		sll.sll_family = AF_PACKET;
		sll.sll_protocol = htons(ETH_P_ALL);
		sll.sll_ifindex = ifindex;
		if (bind(fd, (struct sockaddr *) &sll, sizeof sll) != 0) {
			int e = errno;
			close(fd);
			errno = e;
			return 0;
		}
		if (filter & NDIS_PACKET_TYPE_PROMISCUOUS) {
			struct packet_mreq mr;
			memset(&mr, 0, sizeof mr);
			mr.mr_ifindex = ifindex;
			mr.mr_type = PACKET_MR_PROMISC;
			setsockopt(fd, SOL_PACKET, PACKET_ADD_MEMBERSHIP, &mr, sizeof mr);
		}
		if (hd->fd >= 0)
			close(hd->fd);
		hd->fd = fd;
		hd->frame_len = 0;
		*returned = 0;
		return 1;
	}

	errno = EINVAL;
	return 0;
}

/* Fills the buffer with the frames that arrived, each as a 4 byte little-endian length and the frame.
 * Waits up to READ_WAIT_MS for the first; fails with ERROR_INSUFFICIENT_BUFFER when it doesn't fit. */
int ReadFile(intptr_t h, void *buffer, uint32_t size, uint32_t *read, void *overlapped)
{
	struct handle *hd = get_handle(h);
	unsigned char *by = buffer;
	uint32_t pos = 0;
	struct pollfd pfd;
	if (!hd)
		return 0;
	if (hd->fd < 0) {
		errno = ENODEV;
		return 0;
	}
	pfd.fd = hd->fd;
	pfd.events = POLLIN;
	if (hd->frame_len == 0)
		poll(&pfd, 1, READ_WAIT_MS);

	for (;;) {
		if (hd->frame_len == 0) {
			struct sockaddr_ll sll;
			socklen_t len = sizeof sll;
			ssize_t n = recvfrom(hd->fd, hd->frame, MAX_FRAME, MSG_DONTWAIT, (struct sockaddr *) &sll, &len);
			if (n <= 0)
				break;
			/* Loopback shows each frame twice; its outgoing twin is passed over */
			if (sll.sll_pkttype == PACKET_OUTGOING && sll.sll_hatype == ARPHRD_LOOPBACK)
				continue;
			hd->frame_len = (int) n;
		}
		if (pos + 4 + hd->frame_len > size) {
			if (pos == 0) {
				errno = ERROR_INSUFFICIENT_BUFFER;
				return 0;
			}
			break;
		}
		by[pos] = hd->frame_len & 0xFF;
		by[pos + 1] = (hd->frame_len >> 8) & 0xFF;
		by[pos + 2] = (hd->frame_len >> 16) & 0xFF;
		by[pos + 3] = (hd->frame_len >> 24) & 0xFF;
		memcpy(by + pos + 4, hd->frame, hd->frame_len);
		pos += 4 + hd->frame_len;
		hd->frame_len = 0;
	}
	*read = pos;
	return 1;
}

int CloseHandle(intptr_t h)
{
	struct handle *hd = get_handle(h);
	if (!hd)
		return 0;
	if (hd->fd >= 0)
		close(hd->fd);
	hd->fd = -1;
	hd->used = 0;
	return 1;
}
